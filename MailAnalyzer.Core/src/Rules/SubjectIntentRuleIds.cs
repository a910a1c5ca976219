/*
 * Finding Ids for the subject-line intent rules, all starting with SUBJECT_ and so distinct from
 * the INTENT_ body Ids. As const strings, their values are compiled into the code that reads them.
 */
namespace MailAnalyzer.Core.Rules;

/// <summary>件名の意図所見の Id。</summary>
public static class SubjectIntentRuleIds
{
    public const string Login = "SUBJECT_LOGIN";
    public const string Credential = "SUBJECT_CREDENTIAL";
    public const string PaymentUpdate = "SUBJECT_PAYMENT_UPDATE";
    public const string Invoice = "SUBJECT_INVOICE";
    public const string GiftCard = "SUBJECT_GIFT_CARD";
    public const string Urgency = "SUBJECT_URGENCY";
    public const string ExternalChat = "SUBJECT_EXTERNAL_CHAT";
    public const string VoteSupport = "SUBJECT_VOTE_SUPPORT";
    public const string PrizeReward = "SUBJECT_PRIZE_REWARD";
    public const string SubscriptionUpdate = "SUBJECT_SUBSCRIPTION_UPDATE";
}
