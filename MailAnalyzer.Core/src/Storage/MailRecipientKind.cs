/*
 * Recipient kind; the enum has two members, To and Cc.
 */
namespace MailAnalyzer.Core.Storage;

/// <summary>受信者の種類。</summary>
public enum MailRecipientKind
{
    To,
    Cc,
}
