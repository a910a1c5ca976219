/*
 * Validates and reads the bundled text documents for the viewer. Read walks the given names under
 * a base directory and refuses invalid names, missing items, links (reparse points) at any level,
 * paths that leave the base, empty or oversized files, and bytes that are not UTF-8. It reports
 * each of these as a TermsViewerContent status. The name and link checks are public so the catalog
 * can filter its file list with the same rules, and successful text passes through ToDisplayText
 * before it is returned.
 */
using MailAnalyzer.Core.Terms;

namespace MailAnalyzer.App.WinForms.Terms;

/// <summary>
/// 文書表示窓が読む、利用条件・権利表示・ライセンス文書の読み込み。
/// </summary>
/// <remarks>
/// <para>
/// 失敗は例外で知らせず、<see cref="TermsViewerContent"/> に載せて返す。
/// </para>
/// </remarks>
public static class TermsDocumentReader
{
    /// <summary>
    /// 読み込む文書の上限(512KB)。超える文書は「大きすぎる」と知らせる。
    /// </summary>
    public const int MaxFileBytes = 524_288;

    /// <summary>
    /// Upper bound on a single name segment, checked by IsValidName.
    /// </summary>
    public const int MaxNameLength = 200;

    /// <summary>
    /// 文書の名前として通る文字列か。
    /// </summary>
    public static bool IsValidName(string? name)
    {
        // Null, empty and whitespace-only names fail here, so the later checks always see a real
        // string.
        if (string.IsNullOrWhiteSpace(name) || name.Length > MaxNameLength)
        {
            return false;
        }

        if (name is "." or "..")
        {
            return false;
        }

        // 末尾の空白・ドットは解釈系でずれる。
        if (name.EndsWith('.') || name.EndsWith(' '))
        {
            return false;
        }

        // GetInvalidFileNameChars includes '/' (and '\' on Windows), so each accepted name is a
        // single path segment; "licenses/MIT.txt" fails.
        return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    /// <summary>
    /// 文書の本文を表示欄へ渡す形にする。
    /// </summary>
    /// <remarks>
    /// <see cref="TermsDocument.NormalizedText"/> は <c>\n</c> 改行で揃えている。表示欄(読取り専用テキスト欄)は <c>\n</c> を行として折り返さないので、そのまま渡すと全体が1行になる。
    /// </remarks>
    public static string ToDisplayText(string? text)
    {
        // Example: "a\nb" becomes "a\r\nb", which the read-only text box shows as two lines.
        return TermsDocument.Normalize(text).Replace("\n", "\r\n");
    }

    /// <summary>
    /// そのディレクトリが、リンクではない実体か。
    /// </summary>
    public static bool IsPlainDirectory(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);
            // False when the directory is missing, is a reparse point, or its attributes cannot be
            // read; the catch turns path and access errors into false instead of an exception.
            return info.Exists && (info.Attributes & FileAttributes.ReparsePoint) == 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Same test as IsPlainDirectory, applied to a file.
    /// </summary>
    public static bool IsPlainFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists && (info.Attributes & FileAttributes.ReparsePoint) == 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <param name="baseDirectory">文書のあるディレクトリ(アプリケーションのディレクトリ)。</param>
    /// <param name="relativeNames">基準ディレクトリからの名前の並び。ライセンス原文は <c>licenses</c> と1ファイル名。</param>
    public static TermsViewerContent Read(string baseDirectory, params string[] relativeNames)
    {
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            return TermsViewerContent.Fail(TermsViewerContentStatus.NotFound, "文書のフォルダが指定されていません。");
        }

        // Every segment, including the final file name, must pass IsValidName before the file
        // system is touched.
        if (relativeNames is null || relativeNames.Length == 0 || relativeNames.Any(n => !IsValidName(n)))
        {
            return TermsViewerContent.Fail(TermsViewerContentStatus.UnsafePath, "文書の名前が正しくありません。");
        }

        try
        {
            var root = Path.GetFullPath(baseDirectory);
            if (!Directory.Exists(root))
            {
                return TermsViewerContent.Fail(TermsViewerContentStatus.NotFound, "文書のフォルダが見つかりません。");
            }

            // 途中のディレクトリがリンクのときも読まない。
            var directory = root;
            // Every name except the last is a directory, and each is checked in turn, so a link
            // anywhere on the way stops the read, not only a link at the final file.
            for (var i = 0; i < relativeNames.Length - 1; i++)
            {
                directory = Path.Combine(directory, relativeNames[i]);
                if (!Directory.Exists(directory))
                {
                    return TermsViewerContent.Fail(TermsViewerContentStatus.NotFound, $"フォルダ「{relativeNames[i]}」が見つかりません。");
                }

                if ((new DirectoryInfo(directory).Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return TermsViewerContent.Fail(TermsViewerContentStatus.UnsafePath, $"フォルダ「{relativeNames[i]}」がリンクのため、読み込みません。");
                }
            }

            var fileName = relativeNames[^1];
            var path = Path.GetFullPath(Path.Combine(directory, fileName));

            // 基準ディレクトリの内側に収まっていること。結合済みの場所が外へ出る経路はここで弾く。
            // 既に区切りで終わる基準(ドライブ直下)には区切りを足さない。
            var boundary = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
            // Example: root C:\App gives boundary C:\App\, so C:\App\licenses\x.txt passes while
            // C:\AppOld\x.txt, which shares the plain text prefix, does not.
            if (!path.StartsWith(boundary, StringComparison.OrdinalIgnoreCase))
            {
                return TermsViewerContent.Fail(TermsViewerContentStatus.UnsafePath, "文書の場所が正しくありません。");
            }

            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return TermsViewerContent.Fail(TermsViewerContentStatus.NotFound, $"ファイル「{fileName}」が見つかりません。");
            }

            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return TermsViewerContent.Fail(TermsViewerContentStatus.UnsafePath, $"ファイル「{fileName}」がリンクのため、読み込みません。");
            }

            // A zero-length file is reported as Unreadable, not NotFound.
            if (info.Length == 0)
            {
                return TermsViewerContent.Fail(TermsViewerContentStatus.Unreadable, $"ファイル「{fileName}」が空です。");
            }

            // 直前に情報を取ってから開くまでに差し替えられても、下の読み取りで上限を守る。
            if (info.Length > MaxFileBytes)
            {
                return TermsViewerContent.Fail(TermsViewerContentStatus.TooLarge, $"ファイル「{fileName}」が大きすぎるため、表示できません(上限 {MaxFileBytes / 1024}KB)。");
            }

            // 共有して開くので、差し替え中の文書も既に開いている窓も引き止めない。
            byte[] bytes;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The extra byte lets the loop tell a file at the limit from one over it. A file
                // that grew to 600,000 bytes after the length check stops at 524,289 bytes read
                // and is reported TooLarge.
                var buffer = new byte[MaxFileBytes + 1];
                var total = 0;
                int read;
                // Read may return fewer bytes than requested, so the loop continues until the
                // buffer is full or Read returns 0 at the end of the stream.
                while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
                {
                    total += read;
                }

                if (total == 0)
                {
                    return TermsViewerContent.Fail(TermsViewerContentStatus.Unreadable, $"ファイル「{fileName}」が空です。");
                }

                // 1バイトでも超えたら上限到達と同じ折り方。読み取った部分だけで判定しない。
                if (total > MaxFileBytes)
                {
                    return TermsViewerContent.Fail(TermsViewerContentStatus.TooLarge, $"ファイル「{fileName}」が大きすぎるため、表示できません(上限 {MaxFileBytes / 1024}KB)。");
                }

                // Copies only the bytes actually read, so the decoder never sees the unused tail
                // of the buffer.
                bytes = buffer.AsSpan(0, total).ToArray();
            }

            // 不正なバイト列をすり抜けさせない。黙って置き換えた文書を読ませない。
            string text;
            try
            {
                // With throwOnInvalidBytes set, a malformed sequence raises
                // DecoderFallbackException instead of turning into replacement characters.
                text = new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
            }
            catch (System.Text.DecoderFallbackException)
            {
                return TermsViewerContent.Fail(TermsViewerContentStatus.InvalidEncoding, $"ファイル「{fileName}」をUTF-8として読み込めません。");
            }

            return TermsViewerContent.Ok(ToDisplayText(text));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            // Exceptions outside this list are not converted and reach the caller.
            return TermsViewerContent.Fail(TermsViewerContentStatus.Unreadable, $"文書を読み込めません({ex.GetType().Name})。");
        }
    }
}
