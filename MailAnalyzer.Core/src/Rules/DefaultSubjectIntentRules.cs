/*
 * Builds the fixed list of subject-line intent rules, one SubjectIntentRule per rule ID, each
 * carrying its keyword set and the Japanese title and description shown on a hit. The ten rule IDs
 * created here are the SUBJECT_* IDs that FindingCategoryClassifier maps to
 * FindingCategory.Information; a new ID added here without a map entry would still land in
 * Information through the classifier's default.
 */
using MailAnalyzer.Core.Abstractions;

namespace MailAnalyzer.Core.Rules;

/*
 * 件名に特定ワードがあるだけで強い意味がある件名系Intentルールのうち、
 * 誤検知の少ない一続きの安定単語を対象としたもの。
 *
 * 件名単独では意味が曖昧になりやすい語(「お詫び」「不具合」「アップデート」
 * 「メンテナンス」「セキュリティ確認」「ご連絡」「お知らせ」など)は
 * ここには含めていない。
 */
public static class DefaultSubjectIntentRules
{
    /// <summary>
    /// Each call allocates a fresh array and fresh rule instances, so callers do not share rule
    /// objects; the list order is the order written below.
    /// </summary>
    public static IReadOnlyList<IAnalysisRule> CreateDefault()
    {
        // Only SUBJECT_EXTERNAL_CHAT passes standaloneAsciiKeywords, and it uses the same three
        // app names and the same LINE restriction as MessagingAppRedirectRule, which checks the
        // body instead of the subject.
        return new IAnalysisRule[]
        {
            new SubjectIntentRule(
                ruleId: "SUBJECT_LOGIN",
                keywords: new[] { "ログイン", "再認証", "認証が必要" },
                title: "件名にログインを促す表現があります",
                description: "件名にログインや再認証を求める表現が含まれています。"),
            new SubjectIntentRule(
                ruleId: "SUBJECT_CREDENTIAL",
                keywords: new[] { "パスワード", "認証コード", "確認コード" },
                title: "件名に認証情報に関する表現があります",
                description: "件名にパスワードや認証コードに関する表現が含まれています。"),
            new SubjectIntentRule(
                ruleId: "SUBJECT_PAYMENT_UPDATE",
                keywords: new[] { "決済", "支払い方法", "支払い情報", "振込先" },
                title: "件名に支払い情報の更新を示す表現があります",
                description: "件名に決済・支払い方法の更新を示す表現が含まれています。"),
            new SubjectIntentRule(
                ruleId: "SUBJECT_INVOICE",
                keywords: new[] { "請求書", "請求" },
                title: "件名に請求に関する表現があります",
                description: "件名に請求書・請求に関する表現が含まれています。"),
            new SubjectIntentRule(
                ruleId: "SUBJECT_GIFT_CARD",
                keywords: new[] { "ギフトカード" },
                title: "件名にギフトカードに関する表現があります",
                description: "件名にギフトカードに関する表現が含まれています。"),
            new SubjectIntentRule(
                ruleId: "SUBJECT_URGENCY",
                keywords: new[] { "至急", "重要", "緊急" },
                title: "件名に緊急性を強調する表現があります",
                description: "件名に緊急性を強調する表現が含まれています。"),
            new SubjectIntentRule(
                ruleId: "SUBJECT_EXTERNAL_CHAT",
                keywords: new[] { "LINE", "WhatsApp", "Telegram" },
                title: "件名に外部メッセージアプリへの言及があります",
                description: "件名にLINE等の外部メッセージアプリへの言及が含まれています。",
                // 「LINE」は「requireline」等の一般語の一部として出現しうるため、
                // 単独の英単語として現れた場合にのみ判定する。
                standaloneAsciiKeywords: new[] { "LINE" }),
            new SubjectIntentRule(
                ruleId: "SUBJECT_VOTE_SUPPORT",
                keywords: new[] { "投票", "応援" },
                title: "件名に投票・応援の依頼表現があります",
                description: "件名に投票・応援を依頼する表現が含まれています。"),
            new SubjectIntentRule(
                ruleId: "SUBJECT_PRIZE_REWARD",
                keywords: new[] { "プレゼント", "ポイント", "当選", "特典" },
                title: "件名にポイント・懸賞に関する表現があります",
                description: "件名にポイントや懸賞に関する表現が含まれています。"),
            new SubjectIntentRule(
                ruleId: "SUBJECT_SUBSCRIPTION_UPDATE",
                keywords: new[] { "決済更新", "プラン更新", "利用再開", "サービス停止", "自動更新" },
                title: "件名にサービスの更新・利用再開に関する表現があります",
                description: "件名にサービスの更新・利用再開・停止に関する表現が含まれています。"),
        };
    }
}
