/*
 * Builds the viewer's menu. Build always starts with the terms entry and the third-party notices
 * entry, then adds one entry per license file found in the licenses folder, or a single "not
 * found" entry when there are none. The file list is taken once, when Build runs. Each entry holds
 * a loader that reads its text through TermsDocumentReader only when the entry is opened. IndexOf
 * relies on the terms entry being first.
 */
using MailAnalyzer.Core.Terms;

namespace MailAnalyzer.App.WinForms.Terms;

/// <summary>
/// 表示窓が開く文書と、操作メニューが出す入口の一覧。
/// </summary>
public sealed class TermsViewerCatalog
{
    /// <summary>
    /// ビルド出力ディレクトリに置いて読む権利表示。
    /// </summary>
    public const string ThirdPartyNoticesFileName = "THIRD-PARTY-NOTICES.txt";

    /// <summary>
    /// ライセンス原文を置いて読むディレクトリ。ビルド出力ディレクトリ直下。
    /// </summary>
    public const string LicensesDirectoryName = "licenses";

    /// <summary>
    /// メニューを埋め尽くさないための上限。超えた分は出さない。
    /// </summary>
    public const int MaxLicenseEntries = 100;

    private TermsViewerCatalog(IReadOnlyList<TermsViewerEntry> entries)
    {
        Entries = entries;
    }

    public IReadOnlyList<TermsViewerEntry> Entries { get; }

    /// <summary>
    /// 指定した種類の案内がある位置。利用条件の入口は常に先頭に出すので、見つからないときは先頭を指す。
    /// </summary>
    public int IndexOf(TermsViewerEntryKind kind)
    {
        for (var i = 0; i < Entries.Count; i++)
        {
            if (Entries[i].Kind == kind)
            {
                return i;
            }
        }

        // Falls back to 0, which is the terms entry in any catalog made by Build.
        return 0;
    }

    public static TermsViewerCatalog Build(string baseDirectory, TermsDocument? terms)
    {
        // The terms text comes from the already loaded document rather than from disk; a null
        // document yields a NotAvailable failure when the entry is opened.
        var entries = new List<TermsViewerEntry>
        {
            new(TermsViewerEntryKind.Terms, "利用条件", () =>
                terms is null
                    ? TermsViewerContent.Fail(TermsViewerContentStatus.NotAvailable, "利用条件の本文を表示できません。")
                    : TermsViewerContent.Ok(TermsDocumentReader.ToDisplayText(terms.NormalizedText))),
            new(TermsViewerEntryKind.ThirdPartyNotices, "第三者ソフトウェアの権利表示 (THIRD-PARTY-NOTICES.txt)",
                () => TermsDocumentReader.Read(baseDirectory, ThirdPartyNoticesFileName)),
        };

        var licenses = ListLicenseFiles(baseDirectory);
        if (licenses.Count == 0)
        {
            // 無い場所を読みにいかず、無いと確かめた結果を文にして出す。
            entries.Add(new TermsViewerEntry(TermsViewerEntryKind.License, $"ライセンス原文 ({LicensesDirectoryName} フォルダ)",
                () => TermsViewerContent.Fail(TermsViewerContentStatus.NotFound, $"{LicensesDirectoryName} フォルダの中に、ライセンス文書が見つかりません。")));
        }

        foreach (var licenseFile in licenses)
        {
            // Each lambda captures its own file name, and Read checks the name and any links again
            // at display time.
            var fileName = licenseFile;
            entries.Add(new TermsViewerEntry(TermsViewerEntryKind.License, $"ライセンス原文: {fileName}",
                () => TermsDocumentReader.Read(baseDirectory, LicensesDirectoryName, fileName)));
        }

        return new TermsViewerCatalog(entries);
    }

    private static List<string> ListLicenseFiles(string baseDirectory)
    {
        var names = new List<string>();
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            return names;
        }

        try
        {
            var root = Path.GetFullPath(baseDirectory);
            var directory = Path.Combine(root, LicensesDirectoryName);
            // A missing licenses folder, or one that is a link, gives an empty list, which Build
            // turns into the single placeholder entry.
            if (!TermsDocumentReader.IsPlainDirectory(directory))
            {
                return names;
            }

            // Only files directly inside the folder are listed; subfolders are not searched.
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                var name = Path.GetFileName(file);
                var extension = Path.GetExtension(name);

                // ライセンス原文の体裁。他のものを混ぜない。
                if (!extension.Equals(".txt", StringComparison.OrdinalIgnoreCase)
                 && !extension.Equals(".md", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Applies the same name and link rules that Read uses later, so no listed file is
                // rejected by name when opened.
                if (!TermsDocumentReader.IsValidName(name) || !TermsDocumentReader.IsPlainFile(file))
                {
                    continue;
                }

                names.Add(name);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            // 並びを取り損なったら出さない。
            names.Clear();
        }

        // Sorting before the cut keeps the selection stable: with 130 matching files, the first
        // 100 in case-insensitive order are listed and the rest are dropped.
        names.Sort(StringComparer.OrdinalIgnoreCase);
        return names.Count <= MaxLicenseEntries ? names : names.GetRange(0, MaxLicenseEntries);
    }
}
