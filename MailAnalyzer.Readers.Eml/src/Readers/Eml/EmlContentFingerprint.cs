using System.Security.Cryptography;
using MailAnalyzer.Core;
using MailAnalyzer.Core.Models;
using MimeKit;

namespace MailAnalyzer.Readers.Eml;

/// <summary>Fingerprint: the mail's content fingerprint, null when it could not be computed. PartSha256: each
/// hashed part's SHA-256 over its decoded content, or over the written message of a message part (lower-case hex).</summary>
internal sealed record EmlContentFingerprintResult(
    ContentFingerprint? Fingerprint,
    IReadOnlyDictionary<MimeEntity, string> PartSha256);

/// <summary>
/// 本文・添付のデコード後の内容(転送されたメールの部品はそのメールを書き出した内容)から ContentFingerprint を求める。
/// 転送エンコーディングが違っても内容が同じなら同じハッシュになる。MailParsingLimits の上限を超えた部分は算出しない
/// (その面は null、部品数の上限や MIME 深さの上限に達した場合は全体が null)。
/// </summary>
internal static class EmlContentFingerprint
{
    /// <param name="maxPartBytes">1部品あたりの上限。null は MailParsingLimits.MaxFingerprintPartBytes。</param>
    /// <param name="mimeDepthLimitReached">MIME 深さの上限に達したか(構造を歩き切れないため算出しない)。</param>
    public static EmlContentFingerprintResult Compute(MimeMessage message, long? maxPartBytes, bool mimeDepthLimitReached)
    {
        var partSha256 = new Dictionary<MimeEntity, string>();
        if (mimeDepthLimitReached)
        {
            return new EmlContentFingerprintResult(null, partSha256);
        }

        var limit = maxPartBytes ?? MailParsingLimits.MaxFingerprintPartBytes;
        var parts = message.BodyParts.Where(p => p is MimePart or MessagePart).ToList();
        if (parts.Count > MailParsingLimits.MaxFingerprintParts)
        {
            return new EmlContentFingerprintResult(null, partSha256);
        }

        var plain = new List<string>();
        var html = new List<string>();
        var attachments = new List<string>();
        var bodyComplete = true;
        var attachmentsComplete = true;
        foreach (var part in parts)
        {
            var text = part.IsAttachment ? null : part as TextPart;
            var isBody = text is not null && (text.IsPlain || text.IsHtml);
            var hash = HashContent(part, limit);
            if (hash is null)
            {
                bodyComplete &= !isBody;
                attachmentsComplete &= isBody;
                continue;
            }

            partSha256[part] = hash;
            (isBody ? (text!.IsPlain ? plain : html) : attachments).Add(hash);
        }

        var body = bodyComplete
            ? new BodyFingerprint(Combine(plain), Combine(html), plain.Count, html.Count)
            : null;
        var attachmentsFingerprint = attachmentsComplete
            ? new AttachmentsFingerprint(Combine(attachments) ?? Sha256Hex([]), attachments.Count)
            : null;
        return new EmlContentFingerprintResult(
            new ContentFingerprint(ContentFingerprint.CurrentVersion, body!, attachmentsFingerprint!),
            partSha256);
    }

    /// <summary>Null when the part has no content or its decoded size exceeds the limit.</summary>
    private static string? HashContent(MimeEntity part, long limit)
    {
        if (part is MimePart { Content: null } or MessagePart { Message: null })
        {
            return null;
        }

        var counter = new CountingStream();
        using var sha = SHA256.Create();
        using (var hashing = new CryptoStream(counter, sha, CryptoStreamMode.Write))
        {
            if (part is MessagePart messagePart)
            {
                messagePart.Message.WriteTo(hashing);
            }
            else
            {
                ((MimePart)part).Content.DecodeTo(hashing);
            }
        }

        return counter.BytesWritten > limit ? null : ToHex(sha.Hash);
    }

    /// <summary>Parts of one kind in message order; null when there are none.</summary>
    private static string? Combine(List<string> hashes) =>
        hashes.Count == 0 ? null : Sha256Hex(System.Text.Encoding.ASCII.GetBytes(string.Join("\n", hashes)));

    private static string Sha256Hex(byte[] bytes) => ToHex(SHA256.HashData(bytes));

    private static string ToHex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();
}
