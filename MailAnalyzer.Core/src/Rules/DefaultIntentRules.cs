/*
 * Builds the default set of body-text intent rules, each an IntentKeywordRule given a rule id, a
 * keyword list, a Japanese title and description, a score category, a point weight and, for most
 * rules, an impact group. CreateDefault is expression-bodied, so each call constructs a fresh list
 * of sixteen new rule objects instead of handing back a shared one. The private group constants
 * are the only values these rules share. MoneyGroup ties together the money request, bank account
 * change, invoice and gift card rules, weighted 10, 15, 10 and 15. Anything done with the keywords
 * is left to IntentKeywordRule.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Rules;

/// <summary>
/// Keyword rules for body text. The bank account change, gift card, confidential information,
/// secrecy and auth code rules weigh 15, and every other rule weighs 10.
/// </summary>
public static class DefaultIntentRules
{
    /// <summary>
    /// Rules using the same constant share an impact group. The attachment, urgency and vote rules
    /// set no group, and only the attachment rule uses RiskCategory.Attachment.
    /// </summary>
    private const string MoneyGroup = "INTENT_MONEY_GROUP";
    /// <summary>
    /// Passed by three rules: INTENT_CREDENTIAL_REQUEST and INTENT_PASSWORD_CHANGE_REQUEST, both
    /// weighted 10, and INTENT_AUTH_CODE_SHARE_REQUEST, weighted 15. All three keyword overlaps
    /// involving "パスワード" stay inside this group. For example, a body containing "ワンタイムパスワード" holds
    /// a keyword of the auth code rule and the keyword "パスワード" of the credential rule, and both
    /// rules carry this same group value. Moving either rule to another group would split that
    /// pair.
    /// </summary>
    private const string CredentialGroup = "INTENT_CREDENTIAL_GROUP";
    /// <summary>
    /// Passed by INTENT_LOGIN_REDIRECT, INTENT_QR_REDIRECT and INTENT_PHONE_REDIRECT, each weighted
    /// 10. The "QRコード" and "QR" overlap lies within one rule's own keyword list, so it never spans
    /// two rules. The "至急お電話" overlap does span two rules: the phone rule belongs to this group,
    /// but INTENT_URGENCY_PRESSURE, which holds "至急", passes no group at all. Text containing
    /// "至急お電話" therefore holds keywords of one grouped rule and one ungrouped rule.
    /// </summary>
    private const string RedirectGroup = "INTENT_REDIRECT_GROUP";
    /// <summary>
    /// Passed by INTENT_PERSONAL_INFO_REQUEST, weighted 10, and by INTENT_CONFIDENTIAL_INFO_REQUEST
    /// and INTENT_SECRECY_REQUEST, both weighted 15. "口座番号をお知らせ" is a keyword of the personal info
    /// rule, so this account-related phrase belongs to this group and not to MoneyGroup, unlike the
    /// bank account change keywords. Each group string here differs from AUTH_INTEGRITY_ISSUE and
    /// BRAND_IMPERSONATION, so intent rules never share a group value with the auth or brand rules.
    /// </summary>
    private const string InfoGroup = "INTENT_INFO_GROUP";

    /// <summary>
    /// Several keywords contain another keyword as a substring. "請求書" holds "請求", "QRコード" holds
    /// "QR", and "投票してください" holds "投票". "至急お電話", a phone-rule keyword, holds the urgency keyword
    /// "至急". "パスワードを変更" and "ワンタイムパスワード" both hold "パスワード", a keyword of INTENT_CREDENTIAL_REQUEST.
    /// Text containing a longer keyword therefore also contains the shorter one.
    /// </summary>
    public static IReadOnlyList<IAnalysisRule> CreateDefault() =>
    [
        new IntentKeywordRule(
            ruleId: "INTENT_MONEY_REQUEST",
            keywords: ["振込", "送金", "ご入金"],
            title: "金銭の要求と思われる表現を検出しました",
            description: "振込・送金等、金銭のやり取りを求める表現が本文に含まれています。正当な請求・業務連絡の場合もありますが、内容をよくご確認ください。",
            impactGroup: MoneyGroup,
            scoreCategory: RiskCategory.RequestContent,
            scorePoints: 10),

        new IntentKeywordRule(
            ruleId: "INTENT_BANK_ACCOUNT_CHANGE",
            keywords: ["振込先を変更", "振込先変更", "口座を変更", "新しい振込先"],
            title: "振込先の変更を求める表現を検出しました",
            description: "振込先(口座)の変更を求める表現が本文に含まれています。取引先を装った詐欺でよく使われる手口のため、変更依頼は必ずメール以外の方法(電話等)で本人確認してください。",
            impactGroup: MoneyGroup,
            scoreCategory: RiskCategory.RequestContent,
            scorePoints: 15),

        new IntentKeywordRule(
            ruleId: "INTENT_INVOICE",
            keywords: ["請求書", "請求"],
            title: "請求に関する表現を検出しました",
            description: "請求書・請求に関する表現が本文に含まれています。正当な請求メールの場合もありますが、内容をよくご確認ください。",
            impactGroup: MoneyGroup,
            scoreCategory: RiskCategory.RequestContent,
            scorePoints: 10),

        new IntentKeywordRule(
            ruleId: "INTENT_GIFT_CARD_PURCHASE",
            keywords: ["ギフトカード", "プリペイドカード"],
            title: "ギフトカード購入の要求と思われる表現を検出しました",
            description: "ギフトカードの購入・コード送付を求める表現が本文に含まれています。代表者等を装った詐欺(ギフトカード詐欺)でよく使われる手口です。",
            impactGroup: MoneyGroup,
            scoreCategory: RiskCategory.RequestContent,
            scorePoints: 15),

        new IntentKeywordRule(
            ruleId: "INTENT_CREDENTIAL_REQUEST",
            keywords: ["パスワード", "ユーザーID"],
            title: "認証情報の要求と思われる表現を検出しました",
            description: "パスワード等の認証情報に関する表現が本文に含まれています。正当な通知の場合もありますが、認証情報をメールや記載のリンク先へ送信・入力しないでください。",
            impactGroup: CredentialGroup,
            scoreCategory: RiskCategory.RequestContent,
            scorePoints: 10),

        new IntentKeywordRule(
            ruleId: "INTENT_PASSWORD_CHANGE_REQUEST",
            keywords: ["パスワードを変更", "パスワードの更新", "パスワード再設定"],
            title: "パスワード変更を求める表現を検出しました",
            description: "パスワードの変更・再設定を求める表現が本文に含まれています。",
            impactGroup: CredentialGroup,
            scoreCategory: RiskCategory.RequestContent,
            scorePoints: 10),

        new IntentKeywordRule(
            ruleId: "INTENT_LOGIN_REDIRECT",
            keywords: ["ログイン"],
            title: "ログイン誘導の表現を検出しました",
            description: "ログインを求める表現が本文に含まれています。記載のリンクからログインせず、普段利用している公式サイト・アプリから直接確認してください。",
            impactGroup: RedirectGroup,
            scoreCategory: RiskCategory.RequestContent,
            scorePoints: 10),

        new IntentKeywordRule(
            ruleId: "INTENT_PERSONAL_INFO_REQUEST",
            keywords: ["個人情報", "生年月日", "口座番号をお知らせ"],
            title: "個人情報の要求と思われる表現を検出しました",
            description: "個人情報の提供を求める表現が本文に含まれています。",
            impactGroup: InfoGroup,
            scoreCategory: RiskCategory.RequestContent,
            scorePoints: 10),

        new IntentKeywordRule(
            ruleId: "INTENT_CONFIDENTIAL_INFO_REQUEST",
            keywords: ["機密情報", "社外秘の情報", "非公開情報"],
            title: "機密情報の要求と思われる表現を検出しました",
            description: "機密情報・社外秘情報の提供を求める表現が本文に含まれています。",
            impactGroup: InfoGroup,
            scoreCategory: RiskCategory.RequestContent,
            scorePoints: 15),

        new IntentKeywordRule(
            ruleId: "INTENT_QR_REDIRECT",
            keywords: ["QRコード", "QR"],
            title: "QRコードによる誘導表現を検出しました",
            description: "QRコードの読み取りを求める表現が本文に含まれています。フィッシング対策(URLフィルタ)を回避する手口として使われることがあります。",
            impactGroup: RedirectGroup,
            scoreCategory: RiskCategory.RequestContent,
            scorePoints: 10),

        new IntentKeywordRule(
            ruleId: "INTENT_PHONE_REDIRECT",
            keywords: ["お電話ください", "電話してください", "至急お電話"],
            title: "電話への誘導表現を検出しました",
            description: "電話での連絡を求める表現が本文に含まれています。記載の電話番号ではなく、既知の連絡先へご確認ください。",
            impactGroup: RedirectGroup,
            scoreCategory: RiskCategory.RequestContent,
            scorePoints: 10),

        new IntentKeywordRule(
            ruleId: "INTENT_ATTACHMENT_REDIRECT",
            keywords: ["添付をご確認", "添付ファイルをご確認", "添付をお開き"],
            title: "添付ファイルへの誘導表現を検出しました",
            description: "添付ファイルの確認を求める表現が本文に含まれています。送信者が確認できるまで開かないでください。",
            scoreCategory: RiskCategory.Attachment,
            scorePoints: 10),

        new IntentKeywordRule(
            ruleId: "INTENT_SECRECY_REQUEST",
            keywords: ["他言無用", "内密に", "誰にも言わないで", "秘密にして"],
            title: "秘密保持を求める表現を検出しました",
            description: "この件を他人に話さないよう求める表現が本文に含まれています。正規の業務連絡では通常求められない要求であり、詐欺の手口としてよく使われます。",
            impactGroup: InfoGroup,
            scoreCategory: RiskCategory.RequestContent,
            scorePoints: 15),

        new IntentKeywordRule(
            ruleId: "INTENT_URGENCY_PRESSURE",
            keywords: ["至急", "本日中に", "24時間以内"],
            title: "緊急性を強調する表現を検出しました",
            description: "至急の対応を求める等、緊急性を強調する表現が本文に含まれています。冷静に内容をご確認ください。",
            scoreCategory: RiskCategory.RequestContent,
            scorePoints: 10),
        new IntentKeywordRule(
            ruleId: "INTENT_VOTE_OR_SUPPORT_REQUEST",
            keywords: ["投票してください", "投票をお願い", "応援してください", "投票", "応援"],
            title: "投票・応援の依頼表現を検出しました",
            description: "投票・応援を依頼する表現が本文に含まれています。SNS等では、正規のアカウントが乗っ取られてこの種の依頼が送られるケースがあるため、他の要素とあわせてご確認ください。",
            scoreCategory: RiskCategory.RequestContent,
            scorePoints: 10),

        new IntentKeywordRule(
            ruleId: "INTENT_AUTH_CODE_SHARE_REQUEST",
            keywords: ["認証コード", "確認コード", "ワンタイムパスワード"],
            title: "認証コード共有の要求と思われる表現を検出しました",
            description: "認証コード・確認コードの共有を求める表現が本文に含まれています。認証コードは、いかなる理由でも他人(サービス提供者を名乗る相手であっても)へ伝えないでください。",
            impactGroup: CredentialGroup,
            scoreCategory: RiskCategory.RequestContent,
            scorePoints: 15)
    ];
}
