/*
 * Turns a MailAnalysisOutcome into an AnalysisResultViewModel of Japanese labels and
 * System.Drawing colors, reading the analysis result without changing it. Present maps the status
 * first. It then fills findings, mail details and parse warnings whenever a result exists, but
 * replaces the attention fields only for Success or PartialSuccess. Idle and UnexpectedGuiError
 * build fixed models for the not-yet-analysed screen and for a failure inside the GUI. Mail detail
 * rows come from BuildMailInfo, which places the rows chosen by BuildTimestampRows between the
 * subject and Message-ID rows. Each finding takes its category from FindingCategoryClassifier and
 * its colors from MapCategory.
 */
using MailAnalyzer.Core.MailTime;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Rules;

namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>
/// 解析結果そのものは壊さず、表示にふさわしい日本語ラベル・色に変換する責務だけを持つ。
/// </summary>
public static class AnalysisResultPresenter
{
    /// <summary>
    /// The two literals are joined into one constant at compile time: a public, reusable reminder
    /// that even a "色なし" verdict does not mean the mail is safe.
    /// </summary>
    public const string GeneralDisclaimer =
        "本ツールの判定はあくまで参考情報です。「色なし」であっても安全を保証するものではありません。" +
        "内容に違和感がある場合は、表示内容にかかわらずご自身でご確認ください。";

    /// <summary>
    /// outcome.Message always ends up in StatusDetail, as an empty string when null. For example,
    /// InputParseFailed with no result and Message "m" gives the dark red status, the "ー" attention
    /// defaults, empty findings and mail rows, and ParseWarnings ["m"].
    /// </summary>
    public static AnalysisResultViewModel Present(
        MailAnalysisOutcome outcome,
        MailTimestamp? timestamp = null)
    {
        // The status colors are chosen for every outcome, whether or not a result or a meaningful
        // attention level exists.
        var (statusLabel, statusBack, statusFore) = MapStatus(outcome.Status);

        // 判定が成立しない状態（Success / PartialSuccess 以外）では
        // 注意度を「参照できない状態」として返す（未解析とは区別する）
        var meaningful = outcome.Status is MailAnalysisStatus.Success or MailAnalysisStatus.PartialSuccess;

        // These defaults stand for "not judged". They reach the view model unless a result is
        // present and meaningful is true.
        var attentionLabel = "ー";
        var attentionBack = System.Drawing.Color.Gainsboro;
        var attentionFore = System.Drawing.Color.Black;
        var note = "解析が正常に完了していないため、注意度は判定していません。";
        // Passing null hits the default arm of AttentionNoteBackColor, so the not-judged panel
        // gets the same light gray as AttentionLevel.None.
        var noteBack = AttentionNoteBackColor(null);

        // Empty arrays, not nulls, so the view model's lists can be enumerated even when no result
        // is present.
        IReadOnlyList<FindingDisplayItem> findings = Array.Empty<FindingDisplayItem>();
        IReadOnlyList<MailInfoRow> mailInfo = Array.Empty<MailInfoRow>();
        IReadOnlyList<string> warnings = Array.Empty<string>();

        // A result can be present even when the status is neither Success nor PartialSuccess. Findings,
        // mail details and parse warnings are still listed in that case, while the attention
        // fields keep the "ー" defaults. outcome.Message then appears only in StatusDetail.
        if (outcome.Result is { } result)
        {
            // Findings and mail rows below are filled even when this check fails. Only the label,
            // colors and note depend on it.
            if (meaningful)
            {
                (attentionLabel, attentionBack, attentionFore, note) = MapAttentionLevel(result.AttentionLevel);
                // The spam override below replaces only the label and note. The back color, fore
                // color and note panel color keep the palette of the real level, so a Caution
                // result flagged as spam shows SpamVerdictDisplay.AttentionLabel on yellow.
                noteBack = AttentionNoteBackColor(result.AttentionLevel);

                // 迷惑メール判定に該当する場合は、注意度は変えずに表示ラベルと注記を上書きする。
                if (SpamVerdictDisplay.TryGet(result, out var spamNote))
                {
                    attentionLabel = SpamVerdictDisplay.AttentionLabel;
                    note = spamNote;
                }
            }

            // Findings keep the order of result.Findings. ToList takes a snapshot, so later
            // changes to the source are not reflected.
            findings = result.Findings.Select(ToDisplayItem).ToList();
            // With no timestamp from the caller, the DateHeaderOnly resolver is used. The
            // Received-header rows in BuildTimestampRows appear only when the caller passes a
            // timestamp whose Source is TrustedReceivedHeader.
            mailInfo = BuildMailInfo(result.MailData, timestamp ?? MailTimestampResolver.DateHeaderOnly.Resolve(result.MailData));
            // 参考情報もそのまま一覧に出し、ユーザーが原因を追えるようにする。
            warnings = result.MailData.ParseWarnings.Select(FormatWarning).ToList();
        }
        else if (!string.IsNullOrEmpty(outcome.Message))
        {
            // Without a result, the message is both the status detail and the only warning line,
            // so the warnings list is not left empty.
            warnings = [outcome.Message];
        }

        // AttentionNoteForeColor is not set here and keeps its default dark gray for every
        // outcome.
        return new AnalysisResultViewModel
        {
            StatusLabel = statusLabel,
            StatusDetail = outcome.Message ?? string.Empty,
            StatusBackColor = statusBack,
            StatusForeColor = statusFore,
            AttentionLevelIsMeaningful = meaningful,
            AttentionLevelLabel = attentionLabel,
            AttentionBackColor = attentionBack,
            AttentionForeColor = attentionFore,
            AttentionNote = note,
            AttentionNoteBackColor = noteBack,
            Findings = findings,
            MailInfo = mailInfo,
            ParseWarnings = warnings,
        };
    }

    /// <summary>
    /// Only the required properties and the attention fields are set. The lists and the note panel
    /// color keep the view model's empty and light gray defaults.
    /// </summary>
    public static AnalysisResultViewModel Idle() => new()
    {
        StatusLabel = "未解析",
        StatusDetail = "ファイルをドラッグするか、「ファイルを選択」を押してください。",
        StatusBackColor = System.Drawing.Color.WhiteSmoke,
        StatusForeColor = System.Drawing.Color.Black,
        AttentionLevelIsMeaningful = false,
        AttentionLevelLabel = "ー",
        AttentionBackColor = System.Drawing.Color.Gainsboro,
        AttentionForeColor = System.Drawing.Color.Black,
        AttentionNote = "まだ解析が実行されていません。",
    };

    /// <summary>
    /// UI層内部の予期しないエラーを、実行時例外を素で漏らさず画面に出すための表示モデル。
    /// Findingsは表示しない（中途状態の判定を出さない）。
    /// </summary>
    public static AnalysisResultViewModel UnexpectedGuiError() => new()
    {
        StatusLabel = "内部エラー",
        StatusDetail = "画面表示中に予期しないエラーが発生しました。開発者へご連絡ください。",
        StatusBackColor = System.Drawing.Color.FromArgb(60, 60, 60),
        StatusForeColor = System.Drawing.Color.White,
        AttentionLevelIsMeaningful = false,
        AttentionLevelLabel = "ー",
        AttentionBackColor = System.Drawing.Color.Gainsboro,
        AttentionForeColor = System.Drawing.Color.Black,
        AttentionNote = "解析が正常に完了していないため、注意度は判定していません。",
    };

    // -------------------------------------------------------------------------
    // ステータスの日本語化
    // -------------------------------------------------------------------------

    private static (string Label, System.Drawing.Color Back, System.Drawing.Color Fore) MapStatus(MailAnalysisStatus status)
    {
        // InputParseFailed and FileNotFound share the same dark red background and differ only in
        // label. Any enum value not listed falls to "不明な状態" on DimGray.
        return status switch
        {
            MailAnalysisStatus.Success => ("解析完了", System.Drawing.Color.FromArgb(0xE0, 0xF5, 0xE0), System.Drawing.Color.FromArgb(0x1B, 0x5E, 0x20)),
            MailAnalysisStatus.PartialSuccess => ("一部解析制限あり", System.Drawing.Color.FromArgb(0xE3, 0xF2, 0xFD), System.Drawing.Color.FromArgb(0x15, 0x43, 0x60)),
            MailAnalysisStatus.InputParseFailed => ("解析できませんでした", System.Drawing.Color.FromArgb(0x78, 0x14, 0x14), System.Drawing.Color.White),
            MailAnalysisStatus.UnsupportedFormat => ("対応していない形式です", System.Drawing.Color.FromArgb(0x85, 0x64, 0x04), System.Drawing.Color.White),
            MailAnalysisStatus.FileNotFound => ("ファイルが見つかりません", System.Drawing.Color.FromArgb(0x78, 0x14, 0x14), System.Drawing.Color.White),
            MailAnalysisStatus.InternalError => ("内部エラー", System.Drawing.Color.FromArgb(0x42, 0x42, 0x42), System.Drawing.Color.White),
            _ => ("不明な状態", System.Drawing.Color.DimGray, System.Drawing.Color.White),
        };
    }

    // -------------------------------------------------------------------------
    // 注意度クラス → 日本語 ＋ 配色
    // -------------------------------------------------------------------------

    public static System.Drawing.Color AttentionNoteBackColor(AttentionLevel? level)
    {
        // The level is nullable: null and unlisted values both fall to the default arm, which
        // matches the None color.
        return level switch
        {
            AttentionLevel.None => System.Drawing.Color.FromArgb(0xF5, 0xF5, 0xF5),
            AttentionLevel.Caution => System.Drawing.Color.FromArgb(0xFF, 0xF9, 0xE1),
            AttentionLevel.Warning => System.Drawing.Color.FromArgb(0xFF, 0xEC, 0xD6),
            AttentionLevel.HighWarning => System.Drawing.Color.FromArgb(0xFD, 0xE4, 0xE3),
            _ => System.Drawing.Color.FromArgb(0xF5, 0xF5, 0xF5),
        };
    }

    /// <summary>
    /// None is shown on plain white with black text. Any level not listed gets "不明" on gray with an
    /// empty note.
    /// </summary>
    private static (string Label, System.Drawing.Color Back, System.Drawing.Color Fore, string Note) MapAttentionLevel(AttentionLevel level)
    {
        return level switch
        {
            AttentionLevel.None => ("色なし", System.Drawing.Color.White, System.Drawing.Color.Black,
                "現時点で強い注意要素を検出していません。ただし、これは安全を保証するものではありません。内容に違和感がある場合はご確認ください。"),
            AttentionLevel.Caution => ("黄色", System.Drawing.Color.FromArgb(0xFF, 0xEB, 0x3B), System.Drawing.Color.Black,
                "軽微な注意要素を検出しました。内容をあわせてご確認ください。"),
            AttentionLevel.Warning => ("オレンジ", System.Drawing.Color.FromArgb(0xFF, 0x98, 0x00), System.Drawing.Color.Black,
                "複数の注意要素を検出しました。内容をよくご確認ください。"),
            AttentionLevel.HighWarning => ("赤", System.Drawing.Color.FromArgb(0xE5, 0x39, 0x35), System.Drawing.Color.White,
                "強い警告要素を検出しました。ただし、これは自動解析による注意喚起であり、詐欺や危険の確定を意味するものではありません。誤検知の可能性もあります。"),
            _ => ("不明", System.Drawing.Color.Gray, System.Drawing.Color.White, string.Empty),
        };
    }

    // -------------------------------------------------------------------------
    // 個別項目のトーン化（注意度を知らなくても、カテゴリで性質を判別できるように）
    //
    // ルールIDの分類はRules層のFindingCategoryClassifierに集約し、
    // ここではカテゴリごとの配色だけを対応させる。
    // -------------------------------------------------------------------------

    private static FindingDisplayItem ToDisplayItem(AnalysisFinding f)
    {
        // The category depends only on RuleId. Severity affects the icon alone, not the colors.
        var category = FindingCategoryClassifier.Classify(f.RuleId);
        var (label, back, fore) = MapCategory(category);
        // Only FindingSeverity.Info gets the information icon; every other severity gets the
        // warning icon.
        return new FindingDisplayItem(f.Severity == FindingSeverity.Info ? "ℹ" : "⚠", f.Title, f.Description, f.Evidence, category, label, back, fore);
    }

    private static (string Label, System.Drawing.Color Back, System.Drawing.Color Fore) MapCategory(FindingCategory category)
    {
        // Every arm takes its label text from FindingCategoryClassifier.DisplayLabel, so only the
        // colors vary here. An unlisted category falls back to Gainsboro with black text.
        return category switch
        {
            // 落ち着いた淡色で統一（極端に濃い赤・黄色・オレンジ・青・緑は警告判定以外に使わない方針）。
            FindingCategory.Authentication => (FindingCategoryClassifier.DisplayLabel(category), System.Drawing.Color.FromArgb(0xF3, 0xE5, 0xF5), System.Drawing.Color.FromArgb(0x6A, 0x1B, 0x9A)),
            FindingCategory.Url => (FindingCategoryClassifier.DisplayLabel(category), System.Drawing.Color.FromArgb(0xE0, 0xF2, 0xF1), System.Drawing.Color.FromArgb(0x00, 0x69, 0x5C)),
            FindingCategory.Impersonation => (FindingCategoryClassifier.DisplayLabel(category), System.Drawing.Color.FromArgb(0xE8, 0xEA, 0xF6), System.Drawing.Color.FromArgb(0x28, 0x35, 0x93)),
            FindingCategory.Intent => (FindingCategoryClassifier.DisplayLabel(category), System.Drawing.Color.FromArgb(0xE3, 0xF2, 0xFD), System.Drawing.Color.FromArgb(0x15, 0x65, 0xC0)),
            FindingCategory.Bec => (FindingCategoryClassifier.DisplayLabel(category), System.Drawing.Color.FromArgb(0xEC, 0xEF, 0xF1), System.Drawing.Color.FromArgb(0x37, 0x47, 0x4F)),
            FindingCategory.Information => (FindingCategoryClassifier.DisplayLabel(category), System.Drawing.Color.FromArgb(0xF5, 0xF5, 0xF5), System.Drawing.Color.FromArgb(0x61, 0x61, 0x61)),
            _ => (FindingCategoryClassifier.DisplayLabel(category), System.Drawing.Color.Gainsboro, System.Drawing.Color.Black),
        };
    }

    // -------------------------------------------------------------------------
    // メール情報
    // -------------------------------------------------------------------------

    private static System.Collections.Generic.List<MailInfoRow> BuildMailInfo(CommonMailData d, MailTimestamp timestamp)
    {
        // The row order is the display order. Fields expected in every mail fall back to
        // "(取得できませんでした)", while optional headers fall back to "(なし)".
        var rows = new System.Collections.Generic.List<MailInfoRow>
        {
            new("表示名", d.DisplayName ?? "(取得できませんでした)"),
            new("From", d.FromAddress ?? "(取得できませんでした)"),
            new("宛先(To)", FormatAddressList(d.ToAddresses, "(なし)")),
            new("Cc", FormatAddressList(d.CcAddresses, "(なし)")),
            new("Reply-To", d.ReplyTo ?? "(なし)"),
            new("Return-Path", d.ReturnPath ?? "(なし)"),
            new("件名", d.Subject ?? "(取得できませんでした)"),
        };

        // The one to three date rows sit between the subject and Message-ID, so the number of rows
        // depends on the timestamp path.
        rows.AddRange(BuildTimestampRows(d, timestamp));

        // URL and attachment rows show counts only. The domain row lists every extracted domain
        // separated by commas, or "(なし)" when there are none.
        rows.AddRange(
        [
            new MailInfoRow("Message-ID", d.MessageId ?? "(取得できませんでした)"),
            // SPF/DKIMの結果は、信じて表示するものではなく、
            // 「メッセージに記録されていた未検証の認証情報」である旨を明記して表示する。
            new("SPF(メールヘッダーに記録された未検証の認証情報)", d.SpfResult ?? "(記載なし)"),
            new("DKIM(メールヘッダーに記録された未検証の認証情報)", d.DkimResult ?? "(記載なし)"),
            new("X-Mailer", d.XMailer ?? "(なし)"),
            new("User-Agent", d.UserAgent ?? "(なし)"),
            new("本文の種類", d.HtmlBodyExists ? "HTMLを含む" : "プレーンテキストのみ"),
            new("検出した外部URLの件数", d.ExtractedUrls.Count.ToString()),
            new("誘導先ドメイン候補", d.ExtractedDomains.Count > 0 ? string.Join(", ", d.ExtractedDomains) : "(なし)"),
            new("添付ファイル数", d.Attachments.Count.ToString()),
            new("原本ファイル名", d.SourceFileName),
            new("原本ファイルのSHA-256", string.IsNullOrEmpty(d.RawFileSha256) ? "(取得できませんでした)" : d.RawFileSha256),
        ]);
        return rows;
    }

    /// <summary>受信日時の表示。Dateヘッダー優先／なければ Received最上段（出所を明示）／どちらもなければ「日時不明」。</summary>
    private static System.Collections.Generic.IEnumerable<MailInfoRow> BuildTimestampRows(CommonMailData d, MailTimestamp timestamp)
    {
        // A Date header wins even when the caller passed a trusted Received timestamp, and then
        // only this one row is produced.
        if (d.Date is { } sentDate)
        {
            // The first value is converted by JapanTime.Format. The parenthesised part repeats the
            // header's own value with its original offset, so the two can be compared.
            yield return new MailInfoRow(
                "受信日時(日本時間)",
                $"{JapanTime.Format(sentDate, "yyyy/MM/dd HH:mm:ss")}  (Dateヘッダーの記載: {sentDate:yyyy/MM/dd HH:mm:ss zzz})");
            // Stops the iterator so that neither the Received rows nor the unknown rows follow.
            yield break;
        }

        // Received rows need both the TrustedReceivedHeader source and a value. Any other timestamp falls
        // to the "日時不明" rows: one row for Date, three for Received, two for unknown.
        if (timestamp.Source == MailTimestampSource.TrustedReceivedHeader && timestamp.Value is { } received)
        {
            // This JapanTime.Format overload takes the whole MailTimestamp, not the extracted
            // received value.
            yield return new MailInfoRow("受信日時(日本時間)", JapanTime.Format(timestamp, "yyyy/MM/dd HH:mm:ss"));
            yield return new MailInfoRow(
                "日時の出所",
                $"Receivedヘッダー(最上段)  ※Dateヘッダーがないため、受信サーバーの記録を表示しています(記載: {received:yyyy/MM/dd HH:mm:ss zzz})");
            // A missing host name is shown as "(不明)" rather than leaving the row out, so this path
            // always yields three rows.
            yield return new MailInfoRow("記録サーバー", timestamp.ReceivedByHost ?? "(不明)");
            yield break;
        }

        // This path is also reached by a TrustedReceivedHeader timestamp whose Value is null,
        // which then shows whatever reason it carries. NoReceivedHeader, for example, gives
        // "なし(Dateヘッダーがありません。Receivedヘッダーもありません)".
        yield return new MailInfoRow("受信日時(日本時間)", "(日時不明)");
        yield return new MailInfoRow("日時の出所", "なし(Dateヘッダーがありません。" + UnavailableReasonText(timestamp.UnavailableReason) + ")");
    }

    /// <summary>
    /// Any reason not listed, including new enum values, gets the generic "受信日時を特定できません".
    /// </summary>
    private static string UnavailableReasonText(MailTimestampUnavailableReason reason) => reason switch
    {
        MailTimestampUnavailableReason.NoReceivedHeader => "Receivedヘッダーもありません",
        MailTimestampUnavailableReason.TrustedHostsNotConfigured => "信頼済み受信サーバーが登録されていないため、Receivedヘッダーの日時は使用していません",
        MailTimestampUnavailableReason.UntrustedReceivingHost => "最上段のReceivedヘッダーの記録サーバーが、信頼済み受信サーバーとして登録されていません",
        MailTimestampUnavailableReason.ReceivedHeaderUnparseable => "最上段のReceivedヘッダーから受信日時を読み取れませんでした",
        _ => "受信日時を特定できません",
    };

    private static string FormatAddressList(System.Collections.Generic.IReadOnlyList<MailAddressInfo> addresses, string emptyLabel)
    {
        // Both callers pass "(なし)", so an empty To or Cc list shows that text.
        if (addresses.Count == 0)
        {
            return emptyLabel;
        }

        // Entries become "Name <address>", or the bare address when the display name is null or
        // empty. A null address becomes "(不明)", so two entries render as "Name <address>,
        // address2".
        return string.Join(", ", addresses.Select(a =>
        {
            var address = a.Address ?? "(不明)";
            return string.IsNullOrEmpty(a.DisplayName) ? address : $"{a.DisplayName} <{address}>";
        }));
    }

    /// <summary>
    /// Each warning line is prefixed with a bracketed Japanese severity, for example "[警告]
    /// message".
    /// </summary>
    private static string FormatWarning(ParseWarning w) => $"[{SeverityLabel(w.Severity)}] {w.Message}";

    /// <summary>
    /// A severity not listed renders as "[?]", so the message is still shown.
    /// </summary>
    private static string SeverityLabel(ParseWarningSeverity severity) => severity switch
    {
        ParseWarningSeverity.Info => "参考",
        ParseWarningSeverity.Warning => "警告",
        ParseWarningSeverity.Error => "エラー",
        _ => "?",
    };
}

/// <summary>
/// Every initializer must set the four status properties and AttentionLevelIsMeaningful. The other
/// properties default to the not-judged "ー" state, empty text and empty lists.
/// </summary>
public sealed class AnalysisResultViewModel
{
    public required string StatusLabel { get; init; }
    public required string StatusDetail { get; init; }
    public required System.Drawing.Color StatusBackColor { get; init; }
    public required System.Drawing.Color StatusForeColor { get; init; }

    public required bool AttentionLevelIsMeaningful { get; init; }
    /// <summary>
    /// These defaults match the values Present starts from before any judgement, so Idle and
    /// UnexpectedGuiError look the same as an outcome that was not judged.
    /// </summary>
    public string AttentionLevelLabel { get; init; } = "ー";
    public System.Drawing.Color AttentionBackColor { get; init; } = System.Drawing.Color.Gainsboro;
    public System.Drawing.Color AttentionForeColor { get; init; } = System.Drawing.Color.Black;
    /// <summary>
    /// The note defaults to empty, and Present always overwrites it.
    /// </summary>
    public string AttentionNote { get; init; } = string.Empty;

    /// <summary>判定行（線付きパネル）の塗り色。注意度クラスごとに淡い色を変える（意味と色味を対にする）。</summary>
    public System.Drawing.Color AttentionNoteBackColor { get; init; } = System.Drawing.Color.FromArgb(0xF5, 0xF5, 0xF5);

    /// <summary>判定行の文字色。淡い塗りに対して十分なコントラストを持たせる。</summary>
    public System.Drawing.Color AttentionNoteForeColor { get; init; } = System.Drawing.Color.FromArgb(0x21, 0x21, 0x21);

    /// <summary>
    /// Empty collection expressions keep these lists non-null for models built by Idle and
    /// UnexpectedGuiError, which do not set them.
    /// </summary>
    public IReadOnlyList<FindingDisplayItem> Findings { get; init; } = [];
    public IReadOnlyList<MailInfoRow> MailInfo { get; init; } = [];
    public IReadOnlyList<string> ParseWarnings { get; init; } = [];
}
