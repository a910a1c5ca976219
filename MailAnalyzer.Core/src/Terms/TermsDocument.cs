/*
 * Loads a terms file from disk and accepts it only after a fixed sequence of checks. The file must
 * exist, must not be a reparse point, must hold between 1 and MaxFileBytes bytes, and must be
 * strict UTF-8 with no NUL character. It must also have exactly one valid version line near the
 * top, a version equal to the expected one, and a SHA-256 of its normalized text equal to the
 * expected hash. Normalize and ComputeSha256 are public so that expected hashes can be produced
 * over the same BOM-free, LF-only text. A bad argument throws, while each file or content problem
 * comes back as a TermsDocumentLoadResult failure.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MailAnalyzer.Core.Terms;

/// <summary>利用条件ファイルの内部表現。</summary>
public sealed record TermsDocument(TermsVersion Version, string NormalizedText, string Sha256)
{
    /// <summary>最大ファイルサイズ(バイト)。</summary>
    public const int MaxFileBytes = 131072;

    /// <summary>規約バージョン行の探索対象行数。</summary>
    public const int VersionLineSearchLimit = 20;

    /// <summary>規約バージョン行の接頭辞。</summary>
    public const string VersionLinePrefix = "規約バージョン: ";

    /// <summary>
    /// Only lowercase hex matches, which agrees with the ToLowerInvariant output of ComputeSha256,
    /// so an uppercase expected hash is rejected.
    /// </summary>
    private static readonly Regex Sha256Pattern = new("^[0-9a-f]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>改行を LF に正規化し、UTF-8 BOM を除去する。</summary>
    public static string Normalize(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Only a single leading U+FEFF is removed. GetString keeps a BOM from the raw bytes as
        // this character, so it is stripped here.
        if (text.Length > 0 && text[0] == '\uFEFF')
        {
            text = text[1..];
        }

        // CRLF must be replaced before lone CR, or each CRLF would become two LFs. For example,
        // "a\r\nb\rc" becomes "a\nb\nc".
        return text.Replace("\r\n", "\n").Replace('\r', '\n');
    }

    /// <summary>正規化済みテキストに対する SHA-256(小文字16進64桁)を計算する。</summary>
    public static string ComputeSha256(string normalizedText)
    {
        ArgumentNullException.ThrowIfNull(normalizedText);
        byte[] data = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(normalizedText);
        // The hash covers the UTF-8 bytes of the normalized text, so the same content saved with
        // CRLF line endings or a BOM hashes the same after Normalize.
        return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    }

    public static bool IsValidSha256(string? value) => value is not null && Sha256Pattern.IsMatch(value);

    /// <summary>ファイルを読み、UTF-8・サイズ・版数・ハッシュを検証する。</summary>
    public static TermsDocumentLoadResult Load(string path, TermsVersion expectedVersion, string expectedSha256)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // The expected hash is checked before any file access, and a bad one throws instead of
        // returning a failure.
        if (!IsValidSha256(expectedSha256))
        {
            throw new ArgumentException("期待するハッシュは小文字16進64桁で指定してください。", nameof(expectedSha256));
        }

        byte[] raw;
        try
        {
            // These FileInfo checks only screen the file early, because its length can change
            // before the read below.
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return TermsDocumentLoadResult.Failure(TermsDocumentError.NotFound, "規約ファイルが見つかりません。");
            }

            // シンボリックリンク/ジャンクション経由のファイルを採用しない。
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return TermsDocumentLoadResult.Failure(TermsDocumentError.Unreadable, "規約ファイルがリンクです。");
            }

            if (info.Length == 0)
            {
                return TermsDocumentLoadResult.Failure(TermsDocumentError.Unreadable, "規約ファイルが空です。");
            }

            if (info.Length > MaxFileBytes)
            {
                return TermsDocumentLoadResult.Failure(TermsDocumentError.TooLarge, "規約ファイルが大きすぎます。");
            }

            // 読み終わりにサイズを再確認するため、最大+1バイトまで読む。
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The extra byte lets a file that grew after the length check be caught: total then
            // reaches 131073 and the file is rejected as TooLarge.
            var buffer = new byte[MaxFileBytes + 1];
            int total = 0;
            int read;
            // The loop stops when the buffer is full or Read returns 0 at the end of the stream.
            while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
            {
                total += read;
            }

            if (total == 0)
            {
                return TermsDocumentLoadResult.Failure(TermsDocumentError.Unreadable, "規約ファイルが空です。");
            }

            if (total > MaxFileBytes)
            {
                return TermsDocumentLoadResult.Failure(TermsDocumentError.TooLarge, "規約ファイルが大きすぎます。");
            }

            // Only the bytes actually read are copied, so any unused tail of the buffer is not
            // decoded.
            raw = buffer.AsSpan(0, total).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return TermsDocumentLoadResult.Failure(TermsDocumentError.Unreadable, $"規約ファイルを読み込めません({ex.GetType().Name})。");
        }

        string text;
        try
        {
            // throwOnInvalidBytes makes malformed byte sequences throw instead of silently
            // becoming replacement characters.
            text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(raw);
        }
        catch (DecoderFallbackException)
        {
            return TermsDocumentLoadResult.Failure(TermsDocumentError.InvalidEncoding, "規約ファイルがUTF-8として正しくありません。");
        }

        string normalized = Normalize(text);
        // Valid UTF-8 can still encode U+0000, so NUL is checked separately after decoding.
        if (normalized.Contains('\0'))
        {
            return TermsDocumentLoadResult.Failure(TermsDocumentError.InvalidEncoding, "規約ファイルに不正な文字が含まれています。");
        }

        var versionSearch = FindVersion(normalized);
        if (versionSearch.Error != TermsDocumentError.None)
        {
            return TermsDocumentLoadResult.Failure(versionSearch.Error, versionSearch.Message);
        }

        // The version is compared before the hash, so a wrong version reports VersionMismatch even
        // when the content also differs.
        if (versionSearch.Version != expectedVersion)
        {
            return TermsDocumentLoadResult.Failure(TermsDocumentError.VersionMismatch, "規約ファイルの規約バージョンが、想定と一致しません。");
        }

        string hash = ComputeSha256(normalized);
        if (!string.Equals(hash, expectedSha256, StringComparison.Ordinal))
        {
            return TermsDocumentLoadResult.Failure(TermsDocumentError.HashMismatch, "規約ファイルの内容が、想定と一致しません。");
        }

        // The stored hash is the computed one, which at this point equals the expected hash.
        return TermsDocumentLoadResult.Success(new TermsDocument(versionSearch.Version, normalized, hash));
    }

    private readonly record struct VersionSearch(TermsVersion Version, TermsDocumentError Error, string? Message);

    private static VersionSearch FindVersion(string normalized)
    {
        // Splitting on LF alone is enough because the text is already normalized.
        string[] lines = normalized.Split('\n');
        TermsVersion? found = null;
        int limit = Math.Min(lines.Length, VersionLineSearchLimit);
        for (int i = 0; i < limit; i++)
        {
            if (!lines[i].StartsWith(VersionLinePrefix, StringComparison.Ordinal))
            {
                continue;
            }

            // A second prefixed line fails with the VersionMissing code and a duplicate message,
            // even when the first line parsed.
            if (found is not null)
            {
                return new VersionSearch(default, TermsDocumentError.VersionMissing, "規約バージョンの表記が複数あります。");
            }

            // The rest of the line after the prefix must be exactly the wire form, so trailing
            // spaces make it VersionInvalid.
            if (!TermsVersion.TryParse(lines[i][VersionLinePrefix.Length..], out TermsVersion version))
            {
                return new VersionSearch(default, TermsDocumentError.VersionInvalid, "規約バージョンの表記が正しくありません。");
            }

            found = version;
        }

        return found is { } v
            ? new VersionSearch(v, TermsDocumentError.None, null)
            : new VersionSearch(default, TermsDocumentError.VersionMissing, "規約バージョンの表記がありません。");
    }
}
