namespace MailAnalyzer.Core.Abstractions;

/// <summary>
/// 同じメールの照合を行う。
/// </summary>
public interface ISameMailLookup
{
    /// <summary>
    /// 指定したメールと同じメールの記録の メールID を返す。
    /// </summary>
    IReadOnlyList<string> FindSameMailIds(string mailId);
}
