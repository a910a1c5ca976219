/*
 * Describes one stored consent. Create checks the hash format and sets the acceptance time to UTC.
 * ToUtf8Json writes the record as indented UTF-8 JSON whose property names and formats match what
 * TermsConsentStore's parser requires, so a saved record can be read back and compared as equal.
 */
using System.Globalization;
using System.Text.Json;

namespace MailAnalyzer.Core.Terms;

public sealed record TermsConsentRecord(
    int SchemaVersion,
    bool TermsAccepted,
    TermsVersion TermsVersion,
    string TermsSha256,
    DateTimeOffset AcceptedAtUtc)
{
    public const int CurrentSchemaVersion = 1;

    public static TermsConsentRecord Create(
        TermsVersion termsVersion,
        string termsSha256,
        DateTimeOffset acceptedAt)
    {
        // An invalid hash throws here. Inside the gate's save loop, that exception leaves Run
        // instead of becoming a save failure.
        if (TermsDocument.IsValidSha256(termsSha256) is false)
        {
            throw new ArgumentException("ハッシュは小文字16進64桁で指定してください。", nameof(termsSha256));
        }

        return new TermsConsentRecord(
            CurrentSchemaVersion,
            true,
            termsVersion,
            termsSha256,
            acceptedAt.ToUniversalTime());
    }

    public byte[] ToUtf8Json()
    {
        using var stream = new MemoryStream();
        // The inner block disposes the writer, which flushes its buffered output to the stream
        // before ToArray copies the bytes.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", SchemaVersion);
            writer.WriteBoolean("termsAccepted", TermsAccepted);
            writer.WriteString("termsVersion", TermsVersion.ToString());
            writer.WriteString("termsSha256", TermsSha256);
            // The round-trip "O" format of a UTC DateTime ends in Z and keeps full tick precision,
            // which both the parser's Z check and the post-save equality check need.
            writer.WriteString("acceptedAtUtc", AcceptedAtUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteEndObject();
        }

        return stream.ToArray();
    }
}
