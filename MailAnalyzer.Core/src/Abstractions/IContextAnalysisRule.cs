/*
 * Like the per-mail rule, but it takes an AnalysisContext instead of a company profile.
 */
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Abstractions;

/// <summary>
/// 解析ファイルを超えたコンテキストが引数に加わる規則の契約。
/// </summary>
public interface IContextAnalysisRule
{
    IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, AnalysisContext context);
}
