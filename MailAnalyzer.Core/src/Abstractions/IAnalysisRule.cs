/*
 * Contract for a rule that reads one parsed mail together with a company profile and yields zero
 * or more findings.
 */
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Abstractions;

public interface IAnalysisRule
{
    IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, CompanyProfile companyProfile);
}
