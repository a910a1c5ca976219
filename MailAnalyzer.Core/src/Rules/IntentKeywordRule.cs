/*
 * Configurable keyword rule: each instance holds one rule ID, a keyword list, display texts and
 * scoring settings, and emits at most one Caution finding when any keyword appears in the main
 * body zone without a nearby negation marker. BodyZoneAnalyzer first strips the other zones, then
 * NegationHeuristic filters the keywords, and every surviving keyword is listed in Evidence.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Text;

namespace MailAnalyzer.Core.Rules;

/// <summary>本文の主要領域に、否定表現を伴わないキーワードが現れた場合に所見を出す、キーワードベースの意図ルール。</summary>
public sealed class IntentKeywordRule : IAnalysisRule
{
    private readonly string _ruleId;
    private readonly string[] _keywords;
    private readonly string _title;
    private readonly string _description;
    /// <summary>
    /// Copied into the finding's ImpactGroup unchanged; it may be null.
    /// </summary>
    private readonly string? _impactGroup;
    private readonly RiskCategory _scoreCategory;
    private readonly int _scorePoints;

    /// <summary>
    /// Defaults give RequestContent and 10 points; the keywords array is stored by reference, so a
    /// caller that later changes that array changes what this rule matches.
    /// </summary>
    public IntentKeywordRule(
        string ruleId,
        string[] keywords,
        string title,
        string description,
        string? impactGroup = null,
        RiskCategory scoreCategory = RiskCategory.RequestContent,
        int scorePoints = 10)
    {
        _ruleId = ruleId;
        _keywords = keywords;
        _title = title;
        _description = description;
        _impactGroup = impactGroup;
        _scoreCategory = scoreCategory;
        _scorePoints = scorePoints;
    }

    public IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, CompanyProfile companyProfile)
    {
        // 署名領域には多くの会社名・施設名・ブランド名が出るが、それは依頼ではない。
        // そこでも一致させるとNGワード除外では見分けられないため、本文領域だけを対象にする。
        var mainBody = BodyZoneAnalyzer.Analyze(mailData.TextBody).MainBodyText;
        // Without main body text there is nothing to search, so no finding is produced.
        if (string.IsNullOrEmpty(mainBody))
        {
            yield break;
        }

        // No standalone list is passed, so each keyword matches as a case-insensitive substring,
        // including inside longer words.
        var matchedKeywords = NegationHeuristic.FindNonNegatedMatches(mainBody, _keywords);

        if (matchedKeywords.Count == 0)
        {
            yield break;
        }

        yield return new AnalysisFinding(
            RuleId: _ruleId,
            Severity: FindingSeverity.Caution,
            Title: _title,
            Description: _description,
            Evidence: "検出語: " + string.Join(", ", matchedKeywords),
            Category: SurfaceNames.Intent,
            ImpactGroup: _impactGroup,
            ScoreCategory: _scoreCategory,
            ScorePoints: _scorePoints);
    }
}
