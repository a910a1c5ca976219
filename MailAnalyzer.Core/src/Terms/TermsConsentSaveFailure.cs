/*
 * None is zero; the other members name the save step that failed.
 */
namespace MailAnalyzer.Core.Terms;

/// <summary>
/// 利用案内への同意を記録する保存が失敗した理由。
/// </summary>
public enum TermsConsentSaveFailure
{
    None,
    Directory,
    Write,
    Replace,
    Verify,
}
