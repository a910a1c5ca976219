/*
 * Maps a finding's rule ID to a FindingCategory, and a category to its Japanese display label. The
 * map is built once, on first use of the class, from a fixed list of rule IDs grouped by category;
 * lookups are case-sensitive, and any ID not in the map, whether misspelled or newly added, is
 * classified as Information. The label depends only on the category, so both methods can be used
 * independently.
 */
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Rules;

/*
 * 検出結果(AnalysisFinding)を画面・CSV・JSON出力で統一した呼び名
 * (FindingCategory)に分類する専用クラス。
 *
 * ルールが増えるたびに増えるのは本クラスのマップのみ。
 * 画面側・CSV・JSON出力はFindingCategoryを参照するだけで、
 * ルールの増減に追従して分類辞書を書き換える必要がない。
 */
public static class FindingCategoryClassifier
{
    /// <summary>
    /// Private and typed read-only, so its entries come only from BuildMap and cannot change after
    /// initialization.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, FindingCategory> RuleIdToCategory = BuildMap();

    private static IReadOnlyDictionary<string, FindingCategory> BuildMap()
    {
        // Ordinal comparer: an ID such as "auth_spf_fail" would not match "AUTH_SPF_FAIL" and
        // would fall back to Information.
        var map = new Dictionary<string, FindingCategory>(StringComparer.Ordinal);

        void Add(string ruleId, FindingCategory category)
        {
            // Indexer assignment rather than Dictionary.Add, so a repeated ID does not throw; the
            // later category silently replaces the earlier one.
            map[ruleId] = category;
        }

        // なりすまし
        Add("OWN_COMPANY_EXECUTIVE_IMPERSONATION", FindingCategory.Impersonation);
        Add("OWN_COMPANY_EMPLOYEE_IMPERSONATION", FindingCategory.Impersonation);
        Add("PARTNER_IMPERSONATION", FindingCategory.Impersonation);
        Add("BRAND_SENDER_DOMAIN_MISMATCH", FindingCategory.Impersonation);
        Add("BRAND_LINK_DOMAIN_MISMATCH", FindingCategory.Impersonation);
        Add("COMPOSITE_BRAND_IMPERSONATION", FindingCategory.Impersonation);
        Add("COMPOSITE_AUTH_DMARC_BRAND", FindingCategory.Impersonation);
        Add("UNICODE_DIRECTION_CONTROL", FindingCategory.Impersonation);

        // 認証
        Add("AUTH_RESULT_INFO", FindingCategory.Authentication);
        Add("AUTH_SPF_FAIL", FindingCategory.Authentication);
        Add("AUTH_SPF_SOFTFAIL", FindingCategory.Authentication);
        Add("AUTH_SPF_NONE", FindingCategory.Authentication);
        Add("AUTH_DKIM_FAIL", FindingCategory.Authentication);
        Add("AUTH_DKIM_NONE", FindingCategory.Authentication);
        Add("AUTH_DMARC_FAIL", FindingCategory.Authentication);
        Add("AUTH_DMARC_NONE", FindingCategory.Authentication);
        Add("AUTH_FROM_SPF_MISALIGNMENT", FindingCategory.Authentication);
        Add("AUTH_FROM_DKIM_MISALIGNMENT", FindingCategory.Authentication);
        Add("REPLY_TO_DOMAIN_MISMATCH", FindingCategory.Authentication);

        // 本文・件名の意図語
        Add("INTENT_MONEY_REQUEST", FindingCategory.Intent);
        Add("INTENT_BANK_ACCOUNT_CHANGE", FindingCategory.Intent);
        Add("INTENT_INVOICE", FindingCategory.Intent);
        Add("INTENT_GIFT_CARD_PURCHASE", FindingCategory.Intent);
        Add("INTENT_CREDENTIAL_REQUEST", FindingCategory.Intent);
        Add("INTENT_PASSWORD_CHANGE_REQUEST", FindingCategory.Intent);
        Add("INTENT_LOGIN_REDIRECT", FindingCategory.Intent);
        Add("INTENT_PERSONAL_INFO_REQUEST", FindingCategory.Intent);
        Add("INTENT_CONFIDENTIAL_INFO_REQUEST", FindingCategory.Intent);
        Add("INTENT_QR_REDIRECT", FindingCategory.Intent);
        Add("INTENT_PHONE_REDIRECT", FindingCategory.Intent);
        Add("INTENT_ATTACHMENT_REDIRECT", FindingCategory.Intent);
        Add("INTENT_SECRECY_REQUEST", FindingCategory.Intent);
        Add("INTENT_URGENCY_PRESSURE", FindingCategory.Intent);
        Add("INTENT_VOTE_OR_SUPPORT_REQUEST", FindingCategory.Intent);
        Add("INTENT_AUTH_CODE_SHARE_REQUEST", FindingCategory.Intent);
        Add("MESSAGING_APP_REDIRECT", FindingCategory.Intent);

        // 署名に載るだけの情報(本文誘導なし)
        Add("MESSAGING_APP_REDIRECT_SIGNATURE_ONLY", FindingCategory.Information);

        // URL
        Add("EXTERNAL_URL_PRESENCE", FindingCategory.Url);
        // Only these two URL IDs are in the Url category; MESSAGING_APP_REDIRECT, though it
        // reports a link channel in scoring, is grouped under Intent.
        Add("LINK_DOMAIN_MISMATCH", FindingCategory.Url);

        // BEC組み合わせ
        Add("COMPOSITE_EXECUTIVE_BEC", FindingCategory.Bec);
        Add("COMPOSITE_PARTNER_BEC", FindingCategory.Bec);
        Add("COMPOSITE_LOGIN_CREDENTIAL_TAKEOVER", FindingCategory.Bec);
        Add("COMPOSITE_VOTE_TAKEOVER", FindingCategory.Bec);
        Add("COMPOSITE_SUBJECT_ACTION", FindingCategory.Bec);
        // COMPOSITE_AUTH_DMARC_CREDENTIAL is in Bec while COMPOSITE_AUTH_DMARC_BRAND, listed
        // above, is in Impersonation, so the two DMARC composites show under different labels.
        Add("COMPOSITE_AUTH_DMARC_CREDENTIAL", FindingCategory.Bec);

        // 件名意図語・サーバー判定
        Add("SERVER_SPAM_VERDICT", FindingCategory.Information);
        // Every SUBJECT_* ID created by DefaultSubjectIntentRules maps to Information, not Intent,
        // so subject-only hits appear under the reference-information label.
        Add("SUBJECT_LOGIN", FindingCategory.Information);
        Add("SUBJECT_CREDENTIAL", FindingCategory.Information);
        Add("SUBJECT_PAYMENT_UPDATE", FindingCategory.Information);
        Add("SUBJECT_INVOICE", FindingCategory.Information);
        Add("SUBJECT_GIFT_CARD", FindingCategory.Information);
        Add("SUBJECT_URGENCY", FindingCategory.Information);
        Add("SUBJECT_EXTERNAL_CHAT", FindingCategory.Information);
        Add("SUBJECT_VOTE_SUPPORT", FindingCategory.Information);
        Add("SUBJECT_PRIZE_REWARD", FindingCategory.Information);
        Add("SUBJECT_SUBSCRIPTION_UPDATE", FindingCategory.Information);

        return map;
    }

    /// <summary>
    /// Unknown IDs return Information, the same value as an explicit Information entry, so the
    /// result alone cannot tell a mapped ID from an unmapped one; e.g. "COMPOSITE_PARTNER_BEC"
    /// gives Bec and "SUBJECT_FOO" gives Information. A null ruleId makes TryGetValue throw
    /// ArgumentNullException.
    /// </summary>
    public static FindingCategory Classify(string ruleId)
        => RuleIdToCategory.TryGetValue(ruleId, out var category)
            ? category
            : FindingCategory.Information;

    /// <summary>
    /// The discard arm returns the "other" label only for a FindingCategory value not named in the
    /// arms above, such as an integer cast to the enum.
    /// </summary>
    public static string DisplayLabel(FindingCategory category) => category switch
    {
        FindingCategory.Impersonation => "なりすまし",
        FindingCategory.Authentication => "認証",
        FindingCategory.Intent => "本文・件名",
        FindingCategory.Url => "URL",
        FindingCategory.Bec => "BEC・アカウント侵害",
        FindingCategory.Information => "参考情報",
        _ => "その他",
    };
}
