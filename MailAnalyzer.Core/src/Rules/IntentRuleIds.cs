/*
 * Finding Ids for the body intent rules, one constant per request kind. Because they are const
 * strings, their values are copied into any code that uses them when that code is compiled, so
 * changing a value means rebuilding every user. Most values start with INTENT_, which lets a
 * prefix check tell body intent Ids apart from other Ids.
 */
namespace MailAnalyzer.Core.Rules;

/// <summary>
/// 意図の所見の Id。
/// </summary>
public static class IntentRuleIds
{
    public const string MoneyRequest = "INTENT_MONEY_REQUEST";
    public const string BankAccountChange = "INTENT_BANK_ACCOUNT_CHANGE";
    public const string Invoice = "INTENT_INVOICE";
    public const string GiftCardPurchase = "INTENT_GIFT_CARD_PURCHASE";
    public const string CredentialRequest = "INTENT_CREDENTIAL_REQUEST";
    public const string PasswordChangeRequest = "INTENT_PASSWORD_CHANGE_REQUEST";
    public const string LoginRedirect = "INTENT_LOGIN_REDIRECT";
    public const string PersonalInfoRequest = "INTENT_PERSONAL_INFO_REQUEST";
    public const string ConfidentialInfoRequest = "INTENT_CONFIDENTIAL_INFO_REQUEST";
    public const string QrRedirect = "INTENT_QR_REDIRECT";
    public const string PhoneRedirect = "INTENT_PHONE_REDIRECT";
    public const string AttachmentRedirect = "INTENT_ATTACHMENT_REDIRECT";

    public const string SecrecyRequest = "INTENT_SECRECY_REQUEST";

    public const string UrgencyPressure = "INTENT_URGENCY_PRESSURE";
    public const string VoteOrSupportRequest = "INTENT_VOTE_OR_SUPPORT_REQUEST";
    public const string AuthCodeShareRequest = "INTENT_AUTH_CODE_SHARE_REQUEST";
    /// <summary>
    /// This value does not start with INTENT_, so a check on that prefix does not match it.
    /// </summary>
    public const string ExternalChatRedirect = "MESSAGING_APP_REDIRECT";
}
