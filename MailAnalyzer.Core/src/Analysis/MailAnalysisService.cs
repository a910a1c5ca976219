/*
 * Analyzes one mail file, or a batch of them. Analyze picks a reader by lowercased file extension
 * and reads the file into CommonMailData. It then runs three rule stages in order: plain rules
 * given only the company profile, context rules given the whole AnalysisContext, and composite
 * rules given a snapshot of the first two stages' findings. The full finding list then feeds the
 * attention-level, risk-score, classification, target and recommended-action calculators. Parse
 * warnings and rule failures decide which outcome wraps the result. A reader exception becomes
 * InternalError, but a failing rule is contained as an Info finding so the other rules still run.
 */
using System.Diagnostics;
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Rules;

namespace MailAnalyzer.Core.Analysis;

public sealed class MailAnalysisService
{
    private readonly IReadOnlyDictionary<string, IMailReader> _readersByExtension;
    private readonly IReadOnlyList<IAnalysisRule> _rules;
    private readonly IReadOnlyList<IContextAnalysisRule> _contextRules;
    private readonly IReadOnlyList<ICompositeRule> _compositeRules;
    private readonly string _ruleSetVersion;
    private readonly AnalysisContext _defaultContext;

    public MailAnalysisService(
        IEnumerable<IMailReader> readers,
        IReadOnlyList<IAnalysisRule> rules,
        string ruleSetVersion,
        CompanyProfile? defaultCompanyProfile = null,
        IReadOnlyList<IContextAnalysisRule>? contextRules = null,
        IReadOnlyList<ICompositeRule>? compositeRules = null,
        OwnCompanyProfile? defaultOwnCompanyProfile = null,
        IReadOnlyList<PartnerProfile>? defaultPartnerProfiles = null)
    {
        // Keys must match Path.GetExtension output, leading dot included; ToDictionary throws if
        // two readers lowercase to the same extension.
        _readersByExtension = readers.ToDictionary(
            r => r.SupportedExtension.ToLowerInvariant(),
            r => r);
        _rules = rules;
        _contextRules = contextRules ?? Array.Empty<IContextAnalysisRule>();
        _compositeRules = compositeRules ?? Array.Empty<ICompositeRule>();
        _ruleSetVersion = ruleSetVersion;
        // Used whole when Analyze gets a null context; a caller-supplied context replaces it
        // entirely rather than being merged.
        _defaultContext = new AnalysisContext
        {
            CompanyProfile = defaultCompanyProfile,
            OwnCompanyProfile = defaultOwnCompanyProfile,
            PartnerProfiles = defaultPartnerProfiles ?? Array.Empty<PartnerProfile>(),
        };
    }

    public MailAnalysisOutcome Analyze(string filePath, AnalysisContext? context = null)
    {
        AnalysisContext effectiveContext = context ?? _defaultContext;

        if (!File.Exists(filePath))
        {
            return MailAnalysisOutcome.NotFound($"ファイルが見つかりません: {filePath}");
        }

        // Lowercasing on both sides makes the lookup case-insensitive, so an upper-case extension
        // finds the same reader.
        string extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (!_readersByExtension.TryGetValue(extension, out IMailReader? reader))
        {
            string supported = string.Join(", ", _readersByExtension.Keys);
            return MailAnalysisOutcome.Unsupported(
                $"現在対応している形式は {supported} のみです(指定されたファイル: {extension})");
        }

        CommonMailData mailData;
        try
        {
            mailData = reader.Read(filePath);
        }
        catch (Exception ex)
        {
            Trace.TraceError($"[MailAnalysisService] IMailReader実装が契約に反して例外を送出しました: {ex}");
            return MailAnalysisOutcome.InternalError(
                "解析処理の内部でエラーが発生しました(プログラムの不具合の可能性があります)。開発者へご連絡ください。");
        }

        var findings = new List<AnalysisFinding>();
        bool anyRuleFailed = false;

        // Shared by all three rule stages; it appends to the same findings list and sets
        // anyRuleFailed, which later downgrades the outcome to PartialSuccess.
        void TryEvaluateRule(string ruleTypeName, Func<IEnumerable<AnalysisFinding>> evaluate)
        {
            try
            {
                findings.AddRange(evaluate());
            }
            catch (Exception ex)
            {
                Trace.TraceError($"[MailAnalysisService] ルール({ruleTypeName})評価中に例外が発生しました: {ex}");
                anyRuleFailed = true;

                // The placeholder uses the rule's type name as RuleId and Info severity.
                // AttentionLevelCalculator only counts Caution and above, so a crashed rule never
                // raises the attention level by itself.
                findings.Add(new AnalysisFinding(
                    RuleId: ruleTypeName,
                    Severity: FindingSeverity.Info,
                    Title: "一部の確認処理を実行できませんでした",
                    Description: "内部的な問題により、この観点の確認処理を完了できませんでした。他の確認結果には影響しません。"
                        + "詳細は開発者向けログを確認してください。",
                    Evidence: "System",
                    Category: "System"));
            }
        }

        foreach (IAnalysisRule rule in _rules)
        {
            // Plain rules see only the company profile, not the own-company or partner profiles.
            TryEvaluateRule(rule.GetType().Name, () => rule.Evaluate(mailData, effectiveContext.CompanyProfile));
        }

        foreach (IContextAnalysisRule rule in _contextRules)
        {
            TryEvaluateRule(rule.GetType().Name, () => rule.Evaluate(mailData, effectiveContext));
        }

        // Composite rules see findings from the first two stages only, never each other's output,
        // and enumerating a copy lets TryEvaluateRule keep appending to findings while they run.
        IReadOnlyList<AnalysisFinding> baseFindingsSnapshot = findings.ToList();

        foreach (ICompositeRule rule in _compositeRules)
        {
            TryEvaluateRule(rule.GetType().Name, () => rule.Evaluate(mailData, baseFindingsSnapshot, effectiveContext));
        }

        // All calculators get the complete list, including composite findings and any failure
        // placeholders.
        AttentionLevel level = AttentionLevelCalculator.Calculate(findings);
        RiskScore riskScore = RiskScoreCalculator.Calculate(findings);

        PrimaryClassification primaryClassification =
            PrimaryClassificationCalculator.Calculate(findings);
        string? targetBusiness = TargetCalculator.Calculate(findings, primaryClassification);
        string recommendedAction = RecommendedActionCalculator.Calculate(
            findings, primaryClassification, level);

        var result = new AnalysisResult(
            mailData,
            findings,
            level,
            _ruleSetVersion,
            DateTimeOffset.UtcNow,
            riskScore,
            primaryClassification,
            targetBusiness,
            recommendedAction);

        // The checks run from most to least severe: an Error with the internal code gives
        // InternalError, any other Error gives InputParseFailed, and warnings, incomplete-analysis
        // flags or rule failures give PartialSuccess. The built result travels with each of these
        // outcomes.
        if (mailData.ParseWarnings.Any(w => w.Severity == ParseWarningSeverity.Error && IsInternalErrorCode(w.Code)))
        {
            return MailAnalysisOutcome.InternalError(
                "解析処理の内部でエラーが発生しました(プログラムの不具合の可能性があります)。開発者へご連絡ください。",
                result);
        }

        if (mailData.ParseWarnings.Any(w => w.Severity == ParseWarningSeverity.Error))
        {
            return MailAnalysisOutcome.InputParseFailed(
                result,
                "メールを正しく解析できませんでした。ファイルが壊れているか、サイズ超過等の理由で主要な情報を取得できていません。詳細はParseWarningsを確認してください。");
        }

        bool hasIncompleteIndicator = mailData.ParseWarnings.Any(
            w => w.IndicatesIncompleteAnalysis);

        if (mailData.ParseWarnings.Any(w => w.Severity == ParseWarningSeverity.Warning)
            || hasIncompleteIndicator
            || anyRuleFailed)
        {
            return MailAnalysisOutcome.PartialSuccess(
                result,
                "解析は完了しましたが、一部の項目を取得できなかった、または一部の確認処理を実行できませんでした。詳細はParseWarnings・確認ポイントをご確認ください。");
        }

        return MailAnalysisOutcome.Success(result);
    }

    /// <summary>
    /// Too many paths rejects the whole batch before any file is read, returning no items but
    /// reporting the requested count and the limit.
    /// </summary>
    public BatchAnalysisResult AnalyzeBatch(IReadOnlyList<string> filePaths, AnalysisContext? context = null)
    {
        if (filePaths.Count > MailParsingLimits.MaxBatchSize)
        {
            return new BatchAnalysisResult(
                Status: BatchAnalysisStatus.RejectedTooManyFiles,
                Items: Array.Empty<BatchAnalysisItem>(),
                RequestedCount: filePaths.Count,
                MaxAllowed: MailParsingLimits.MaxBatchSize,
                Message: $"選択されたファイル数({filePaths.Count}件)が上限({MailParsingLimits.MaxBatchSize}件)を超えています。ファイル数を減らして再度お試しください。");
        }

        var items = new List<BatchAnalysisItem>(filePaths.Count);
        foreach (string filePath in filePaths)
        {
            MailAnalysisOutcome outcome;
            try
            {
                // The catch keeps one file's unexpected exception from stopping the batch; every
                // path still gets an item, in input order.
                outcome = Analyze(filePath, context);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"[MailAnalysisService] AnalyzeBatch: ファイル({filePath})の解析中に予期しない例外が発生しました: {ex}");
                outcome = MailAnalysisOutcome.InternalError(
                    "解析処理の内部でエラーが発生しました(プログラムの不具合の可能性があります)。開発者へご連絡ください。");
            }
            items.Add(new BatchAnalysisItem(filePath, outcome));
        }

        return new BatchAnalysisResult(
            Status: BatchAnalysisStatus.Completed,
            Items: items,
            RequestedCount: filePaths.Count,
            MaxAllowed: MailParsingLimits.MaxBatchSize,
            Message: null);
    }

    /// <summary>
    /// Exact, case-sensitive match on the warning code.
    /// </summary>
    private static bool IsInternalErrorCode(string code) =>
        code == "InternalUnexpectedError";
}
