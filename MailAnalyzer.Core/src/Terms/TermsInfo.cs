/*
 * Embeds the expected file name, hash and current version, and loads the terms file from a given
 * directory by passing these to TermsDocument.Load.
 */
namespace MailAnalyzer.Core.Terms;

/// <summary>埋め込み定数。実行時に外部設定へ依存してはならない。</summary>
public static class TermsInfo
{
    /// <summary>期待するファイル名。</summary>
    public const string FileName = "利用条件.txt";

    /// <summary>
    /// 利用条件ファイル本体のハッシュ(小文字16進SHA-256 64桁)。条件ファイルを更新したときは、
    /// あわせて更新すること。
    /// </summary>
    public const string ExpectedSha256 = "73fdf6b3d902cc36f81fea367e340b544364f86d6b7c16c4b9cee1fa7616de20";

    /// <summary>現在の規約バージョン。</summary>
    public static readonly TermsVersion CurrentVersion = new(1, 0);

    /// <summary>指定したディレクトリから現在の条件ファイルを読む。</summary>
    public static TermsDocumentLoadResult Load(string documentsDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentsDirectory);
        // When the file's content changes, ExpectedSha256 must be recomputed with ComputeSha256
        // over the normalized text, or Load returns HashMismatch.
        return TermsDocument.Load(Path.Combine(documentsDirectory, FileName), CurrentVersion, ExpectedSha256);
    }
}
