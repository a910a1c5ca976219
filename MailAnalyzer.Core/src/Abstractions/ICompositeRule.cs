/*
 * Rules that run after base findings exist; they get those findings plus mail and context and
 * derive more.
 */
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Abstractions;

/// <summary>
/// 既に得られた所見を組み合わせて、追加の所見を導く規則の契約。
/// </summary>
public interface ICompositeRule
{
    IEnumerable<AnalysisFinding> Evaluate(
        CommonMailData mailData,
        IReadOnlyList<AnalysisFinding> baseFindings,
        AnalysisContext context);
}
