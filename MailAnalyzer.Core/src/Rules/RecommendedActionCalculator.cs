/*
 * Chooses one advice string from the attention level, the primary classification and the rule IDs
 * present. It returns the first match in a fixed order: server spam classification, bank account
 * change, credential-related intents, link-related findings, impersonation or compromise
 * classifications, then a general fallback.
 */
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Rules;

public static class RecommendedActionCalculator
{
    /// <summary>
    /// 検知状況に応じた推奨対応を決める。
    /// </summary>
    public static string? Calculate(IReadOnlyList<AnalysisFinding> findings, PrimaryClassification classification, AttentionLevel level)
    {
        // A None level returns null, so no action is recommended.
        if (level == AttentionLevel.None)
        {
            return null;
        }

        // The spam classification is checked before any rule ID, so when it holds, no intent-based
        // advice is returned.
        if (classification == PrimaryClassification.ServerSpamJudged)
        {
            return "迷惑メールとして扱い、リンクや添付ファイルは開かないでください。心当たりのあるメールの場合は、メールに記載の連絡先ではなく、既知の連絡手段で送信元へ確認してください。";
        }

        bool HasRule(string ruleId) => findings.Any(f => f.RuleId == ruleId);

        // Bank account change advice outranks credential and link advice when several of those
        // findings are present.
        if (HasRule("INTENT_BANK_ACCOUNT_CHANGE"))
        {
            return "振込先変更の指示は、メールへの返信ではなく、既知の電話番号など別経路で本人・取引先へ確認してください。";
        }

        if (HasRule("INTENT_CREDENTIAL_REQUEST") ||
            HasRule("INTENT_AUTH_CODE_SHARE_REQUEST") ||
            HasRule("INTENT_PASSWORD_CHANGE_REQUEST"))
        {
            return "認証コードやパスワードなどの認証情報は、メールや記載のリンク先に入力・送信しないでください。";
        }

        if (HasRule("INTENT_LOGIN_REDIRECT") || HasRule("EXTERNAL_URL_PRESENCE"))
        {
            return "メール内のリンクは開かず、普段利用している公式サイト・アプリから直接確認してください。";
        }

        if (classification is
            PrimaryClassification.OwnCompanyImpersonationSuspected or
            PrimaryClassification.PartnerImpersonationSuspected or
            PrimaryClassification.AccountCompromiseSuspected)
        {
            return "メールへの返信ではなく、既知の電話番号など別経路で本人へ直接確認してください。";
        }

        // Fallback for every other level above None.
        return "内容に違和感がある場合は、メールに記載の連絡先ではなく、既知の連絡手段でご確認ください。";
    }
}
