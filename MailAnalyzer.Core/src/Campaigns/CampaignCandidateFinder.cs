/*
 * Finds earlier analyzed mails that share comparable features with a given mail and returns them
 * as ranked candidates. Search wraps SearchCore so that any exception becomes a Failed result
 * instead of reaching the caller. SearchCore loads the mail and extracts its features, keeping
 * only types the policy assigns a strength. It queries the candidate repository once for all
 * features and groups the evidence per matching mail. It then filters and orders those mails,
 * drops mails reported as the same mail, and adds contextual evidence from the latest analyses of
 * both mails. The policy supplies every threshold and cap used along the way.
 */
using System.Diagnostics;
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Storage;

namespace MailAnalyzer.Core.Campaigns;

/// <summary>
/// 蓄積済みの過去解析結果との関連評価。
/// <para>
/// 解析済み DB だけから決定論的に行い、一致は特徴値ごとに集計してから
/// 候補メールごとに再構成する。
/// </para>
/// <list type="bullet">
/// <item><description>出力は「キャンペーン」ではなく「候補」</description></item>
/// <item><description>検索の失敗が解析結果に影響しない</description></item>
/// </list>
/// </summary>
public sealed class CampaignCandidateFinder
{
    /// <summary>現在のメールから抽出した比較用の特徴と、その表示用の値。</summary>
    public sealed record ObservedFeature(CandidateFeature Feature, string CurrentValue);

    private readonly IAnalyzedMailRepository _mails;
    private readonly ICampaignCandidateRepository _candidates;
    private readonly CampaignCandidatePolicy _policy;
    /// <summary>
    /// Optional. When it is null, LoadSameMailIds returns an empty set and no candidate is removed
    /// as a duplicate of the same mail.
    /// </summary>
    private readonly ISameMailLookup? _sameMailLookup;

    public CampaignCandidateFinder(
        IAnalyzedMailRepository mails,
        ICampaignCandidateRepository candidates,
        CampaignCandidatePolicy? policy = null,
        ISameMailLookup? sameMailLookup = null)
    {
        _mails = mails;
        _candidates = candidates;
        // A null policy falls back to CampaignCandidatePolicy.Default, so _policy is never null
        // after construction.
        _policy = policy ?? CampaignCandidatePolicy.Default;
        _sameMailLookup = sameMailLookup;
    }

    /// <summary>
    /// 同一メールの解析IDをメールIDで引く。
    /// 照合先がない場合と失敗した場合は判定せず、空集合を返す。
    /// </summary>
    private HashSet<string> LoadSameMailIds(string mailId)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (_sameMailLookup is null)
        {
            // 取得できない場合は判定しない。
            return result;
        }

        try
        {
            foreach (string id in _sameMailLookup.FindSameMailIds(mailId))
            {
                // Blank IDs and the queried mail's own ID are skipped, so the set holds only other
                // mails.
                if (!string.IsNullOrWhiteSpace(id) && !string.Equals(id, mailId, StringComparison.Ordinal))
                {
                    result.Add(id);
                }
            }
        }
        catch (Exception ex)
        {
            // 同一メールの除外を行わずに候補検索を続ける。
            Trace.TraceError("[CampaignCandidateFinder] " +
                $"同一メールの判定に失敗したため、同一メールの除外を行いません(候補検索は続行します): {ex}");
            // Clearing discards IDs gathered before the enumeration threw, so exclusion is all or
            // nothing and never partial.
            result.Clear();
        }

        return result;
    }

    public CampaignCandidateSearchResult Search(string mailId)
    {
        try
        {
            return SearchCore(mailId);
        }
        catch (Exception ex)
        {
            // 検索の失敗は解析結果に伝播させない。
            Trace.TraceError("[CampaignCandidateFinder] " +
                $"過去メール候補の検索に失敗しました(解析結果自体には影響しません): {ex}");
            return CampaignCandidateSearchResult.NotCompleted(
                CampaignCandidateSearchStatus.Failed, mailId);
        }
    }

    private CampaignCandidateSearchResult SearchCore(string mailId)
    {
        // A mail missing from the analyzed store ends the search with MailNotFound before any
        // feature is examined.
        AnalyzedMailRecord? current = _mails.GetByMailId(mailId);
        if (current is null)
        {
            return CampaignCandidateSearchResult.NotCompleted(CampaignCandidateSearchStatus.MailNotFound, mailId);
        }

        // Only feature types that have an entry in ObservedFeatureStrengths are searched.
        // EffectiveStrength indexes that dictionary directly and depends on this filter.
        IReadOnlyList<ObservedFeature> observed = ExtractObservedFeatures(current.Data)
            .Where(f => _policy.ObservedFeatureStrengths.ContainsKey(f.Feature.Type))
            .ToList();

        // With no searchable features the result is Completed with empty lists and zero counts,
        // and the repository is not queried.
        if (observed.Count == 0)
        {
            return new CampaignCandidateSearchResult(
                CampaignCandidateSearchStatus.Completed, mailId, Array.Empty<CampaignCandidate>(), 0, 0,
                Array.Empty<CampaignEvidenceType>());
        }

        // The limit is one more than the per-value cap. This lets the check below see when a value
        // is shared by more mails than the cap allows.
        IReadOnlyList<CandidateFeatureMatch> rows = _candidates.FindFeatureMatches(
            mailId,
            observed.Select(f => f.Feature).ToList(),
            _policy.MaxMailsPerFeatureValue + 1);

        // 特徴値ごとに集めてから候補メール単位へまとめる。
        Dictionary<string, List<CampaignMatchEvidence>> evidenceByMail = new(StringComparer.Ordinal);
        // Holds one date per candidate mail. Each matching row overwrites it, so the last row
        // processed decides the value used for ranking.
        Dictionary<string, DateTimeOffset?> mailDates = new(StringComparer.Ordinal);
        HashSet<CampaignEvidenceType> excluded = new();

        // Rows for the current mail are dropped here. Keying by type and comparison key lets each
        // observed feature fetch its own rows, and a missing key yields an empty sequence.
        ILookup<(CampaignEvidenceType Type, string Key), CandidateFeatureMatch> matchesByValue =
            rows.Where(r => !string.Equals(r.MailId, mailId, StringComparison.Ordinal))
                .ToLookup(r => (r.Type, r.ComparisonKey));

        foreach (ObservedFeature feature in observed)
        {
            // Source IP rows must pass the comparability check again, using CandidateValue or,
            // when that is null, the comparison key. Grouping by MailId keeps the first row per
            // mail, so a mail counts once per value.
            IReadOnlyList<CandidateFeatureMatch> groupRows =
                matchesByValue[(feature.Feature.Type, feature.Feature.ComparisonKey)]
                .Where(r => r.Type != CampaignEvidenceType.ObservedSourceIpCandidate
                            || ObservedSourceIpComparability.IsComparable(
                                r.CandidateValue ?? r.ComparisonKey, r.SourceHeaderExcerpt))
                .GroupBy(r => r.MailId, StringComparer.Ordinal)
                .Select(g => g.First())
                .ToList();

            if (groupRows.Count == 0)
            {
                continue;
            }

            // Example: with a cap of 20, 21 distinct mails record the feature type as excluded and
            // keep the first 20 as evidence.
            if (groupRows.Count > _policy.MaxMailsPerFeatureValue)
            {
                // しきい値を超えて共有される特徴の種類を記録し、上限件数までを根拠に用いる。
                excluded.Add(feature.Feature.Type);
                groupRows = groupRows.Take(_policy.MaxMailsPerFeatureValue).ToList();
            }

            // Counted after truncation, so sharedMailCount never exceeds MaxMailsPerFeatureValue.
            int sharedMailCount = groupRows.Count;
            CampaignEvidenceStrength strength = EffectiveStrength(feature.Feature.Type, sharedMailCount);
            foreach (CandidateFeatureMatch r in groupRows)
            {
                if (!evidenceByMail.TryGetValue(r.MailId, out List<CampaignMatchEvidence>? list))
                {
                    evidenceByMail[r.MailId] = list = new List<CampaignMatchEvidence>();
                }

                list.Add(new CampaignMatchEvidence(
                    feature.Feature.Type,
                    strength,
                    MatchTypeOf(feature.Feature.Type),
                    feature.Feature.ComparisonKey,
                    feature.CurrentValue,
                    r.CandidateValue,
                    sharedMailCount));
                mailDates[r.MailId] = r.MailDateUtc;
            }
        }

        // Ranks by distinct Distinctive values, then by distinct Supporting values, then by newest
        // mail date, with null dates sorting last. The ordinal mail ID breaks ties so the order is
        // deterministic.
        var ranked = evidenceByMail
            .Where(kv => Qualifies(kv.Value))
            .OrderByDescending(kv => DistinctValueCount(kv.Value, CampaignEvidenceStrength.Distinctive))
            .ThenByDescending(kv => DistinctValueCount(kv.Value, CampaignEvidenceStrength.Supporting))
            .ThenByDescending(kv => mailDates.GetValueOrDefault(kv.Key))
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .ToList();

        // 同一メールは件数上限を適用する前に候補群から外す。
        // 取得できない場合は判定しない。
        HashSet<string> sameMailIds = LoadSameMailIds(mailId);
        int rankedBeforeRemoval = ranked.Count;
        // The same-mail lookup runs only after ranking, so the removed count covers qualifying
        // mails only.
        int removedAsSameMailCount = sameMailIds.Count == 0
            ? 0
            : ranked.Count(kv => sameMailIds.Contains(kv.Key));
        if (removedAsSameMailCount > 0)
        {
            ranked = ranked.Where(kv => !sameMailIds.Contains(kv.Key)).ToList();
        }

        AnalyzedMailAnalysis? currentAnalysis = current.LatestAnalysis;
        var top = new List<CampaignCandidate>();
        // MaxCandidates applies after same-mail removal. Mails that can no longer be loaded are
        // skipped without replacement, so top may hold fewer than MaxCandidates entries.
        foreach ((string candidateMailId, List<CampaignMatchEvidence> evidence) in ranked.Take(_policy.MaxCandidates))
        {
            AnalyzedMailRecord? candidate = _mails.GetByMailId(candidateMailId);
            if (candidate is null)
            {
                continue;
            }

            AnalyzedMailAnalysis? candidateAnalysis = candidate.LatestAnalysis;
            // Feature evidence is sorted by the strength enum and then by type. Contextual
            // evidence is always appended after it.
            List<CampaignMatchEvidence> ordered = evidence
                .OrderBy(e => e.Strength)
                .ThenBy(e => e.Type)
                .Concat(BuildContextualEvidence(currentAnalysis, candidateAnalysis))
                .ToList();

            top.Add(new CampaignCandidate(
                candidateMailId,
                candidate.Data.MessageId,
                candidate.Data.MailDate,
                candidate.Data.Subject,
                candidate.Data.FromAddress,
                candidateAnalysis?.PrimaryClassification,
                candidateAnalysis?.Target,
                candidateAnalysis?.RuleSetVersion,
                ordered));
        }

        // The first count is the number of qualifying candidates after same-mail removal.
        // evidenceByMail.Count minus rankedBeforeRemoval gives the mails that had matches but
        // failed Qualifies.
        return new CampaignCandidateSearchResult(
            CampaignCandidateSearchStatus.Completed,
            mailId,
            top,
            ranked.Count,
            evidenceByMail.Count - rankedBeforeRemoval,
            excluded.OrderBy(t => t).ToList(),
            removedAsSameMailCount);
    }

    // -----------------------------------------------------------------
    // 検索対象とする特徴の抽出

    public static IReadOnlyList<ObservedFeature> ExtractObservedFeatures(AnalyzedMailData mail)
    {
        List<ObservedFeature> result = new();

        // The first value is the comparison key and the second is the value shown to the user, so
        // the normalized address is matched while the raw address is displayed.
        Add(CampaignEvidenceType.FromAddress, mail.FromAddressNormalized, mail.FromAddress);
        Add(CampaignEvidenceType.FromDomain, mail.FromDomain, mail.FromDomain);

        Add(CampaignEvidenceType.ReplyToAddress, mail.ReplyToNormalized, mail.ReplyTo);
        Add(CampaignEvidenceType.ReplyToDomain, mail.ReplyToDomain, mail.ReplyToDomain);

        Add(CampaignEvidenceType.ReturnPathAddress, mail.ReturnPathNormalized, mail.ReturnPath);
        Add(CampaignEvidenceType.ReturnPathDomain, mail.ReturnPathDomain, mail.ReturnPathDomain);

        // 比較に使えない送信元IPは除く。
        foreach (StoredSourceIpCandidate ip in mail.SourceIpCandidates)
        {
            if (!ObservedSourceIpComparability.IsComparable(ip.IpAddress, ip.SourceHeaderExcerpt))
            {
                continue;
            }

            // A stored normalized IP is preferred. Otherwise the raw address is normalized here so
            // the key matches the repository's comparison form.
            Add(
                CampaignEvidenceType.ObservedSourceIpCandidate,
                ip.IpAddressNormalized ?? ComparisonValueNormalizer.NormalizeIpAddress(ip.IpAddress),
                ip.IpAddress);
        }

        Add(
            CampaignEvidenceType.XMailer,
            mail.XMailerNormalized ?? ComparisonValueNormalizer.NormalizeHeaderText(mail.XMailer),
            mail.XMailer);
        Add(
            CampaignEvidenceType.UserAgent,
            mail.UserAgentNormalized ?? ComparisonValueNormalizer.NormalizeHeaderText(mail.UserAgent),
            mail.UserAgent);

        // Several URLs with the same host produce a single UrlHost feature through the duplicate
        // check in Add.
        foreach (StoredMailUrl url in mail.Urls)
        {
            Add(CampaignEvidenceType.UrlHost, url.Host, url.Host);
        }

        Add(CampaignEvidenceType.SubjectNormalized, mail.SubjectNormalized, mail.Subject);

        return result;

        void Add(CampaignEvidenceType type, string? key, string? currentValue)
        {
            // A null or whitespace key adds no feature, so absent headers never become search
            // terms.
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            // 種類と比較キーが同じ特徴は重複させない。
            if (result.Any(f => f.Feature.Type == type && string.Equals(f.Feature.ComparisonKey, key, StringComparison.Ordinal)))
            {
                return;
            }

            result.Add(new ObservedFeature(new CandidateFeature(type, key), currentValue));
        }
    }

    // -----------------------------------------------------------------

    private bool Qualifies(IReadOnlyList<CampaignMatchEvidence> evidence)
    {
        // Meeting either threshold is enough. Example: with MinimumDistinctiveMatches at 1, a
        // single distinctive value qualifies the mail regardless of supporting evidence.
        return DistinctValueCount(evidence, CampaignEvidenceStrength.Distinctive) >= _policy.MinimumDistinctiveMatches
               || DistinctValueCount(evidence, CampaignEvidenceStrength.Supporting) >= _policy.MinimumSupportingMatches;
    }

    private static int DistinctValueCount(IEnumerable<CampaignMatchEvidence> evidence, CampaignEvidenceStrength strength)
    {
        // Counts distinct comparison keys case-insensitively, so the same key matched under two
        // evidence types counts once. Example: FromDomain and ReplyToDomain sharing one domain
        // give a count of 1.
        return evidence.Where(e => e.Strength == strength).Select(e => e.ComparisonKey).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    }

    private CampaignEvidenceStrength EffectiveStrength(CampaignEvidenceType type, int sharedMailCount)
    {
        CampaignEvidenceStrength configured = _policy.ObservedFeatureStrengths[type];
        // A distinctive feature shared too widely is downgraded. Example: with a maximum of 5 and
        // 7 sharing mails, the result is Supporting.
        if (configured == CampaignEvidenceStrength.Distinctive
            && _policy.MaxSharedMailCountForDistinctive is { } max
            && sharedMailCount > max)
        {
            return CampaignEvidenceStrength.Supporting;
        }

        return configured;
    }

    private static CampaignEvidenceMatchType MatchTypeOf(CampaignEvidenceType type)
    {
        // URL hosts are reported as exact matches, and every other feature type as a normalized
        // exact match.
        return type == CampaignEvidenceType.UrlHost ? CampaignEvidenceMatchType.Exact : CampaignEvidenceMatchType.NormalizedExact;
    }

    private static IEnumerable<CampaignMatchEvidence> BuildContextualEvidence(
        AnalyzedMailAnalysis? current,
        AnalyzedMailAnalysis? candidate)
    {
        // Contextual evidence needs a latest analysis on both mails; otherwise nothing is yielded.
        if (current is null || candidate is null)
        {
            yield break;
        }

        // Targets are compared after trimming, with ordinal case. The trimmed value becomes the
        // key, while the untrimmed values are shown.
        string? currentTarget = current.Target?.Trim();
        string? candidateTarget = candidate.Target?.Trim();
        if (!string.IsNullOrEmpty(currentTarget) && string.Equals(currentTarget, candidateTarget, StringComparison.Ordinal))
        {
            yield return Contextual(CampaignEvidenceType.Target, currentTarget, current.Target, candidate.Target);
        }

        // A shared classification counts only when it is neither NoNotableFindings nor
        // ServerSpamJudged.
        if (current.PrimaryClassification == candidate.PrimaryClassification
            && current.PrimaryClassification != PrimaryClassification.NoNotableFindings
            && current.PrimaryClassification != PrimaryClassification.ServerSpamJudged)
        {
            string value = current.PrimaryClassification.ToString();
            yield return Contextual(CampaignEvidenceType.PrimaryClassification, value, value, value);
        }

        // Candidate findings are indexed by RuleId, keeping the first finding for each rule.
        Dictionary<string, StoredFinding> candidateFindings = candidate.Findings
            .Where(IsComparableFinding)
            .GroupBy(f => f.RuleId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // Each rule on the current side yields at most one CommonFinding, showing both sides'
        // titles.
        foreach (StoredFinding finding in current.Findings.Where(IsComparableFinding).DistinctBy(f => f.RuleId))
        {
            if (candidateFindings.TryGetValue(finding.RuleId, out StoredFinding? other))
            {
                yield return Contextual(CampaignEvidenceType.CommonFinding, finding.RuleId, finding.Title, other.Title);
            }
        }
    }

    private static bool IsComparableFinding(StoredFinding f)
    {
        // Info、System カテゴリ、SERVER_SPAM_VERDICT は共通根拠として比較しない。
        return f.Severity != FindingSeverity.Info
               && !string.Equals(f.RuleCategory, "System", StringComparison.Ordinal)
               && !string.Equals(f.RuleId, "SERVER_SPAM_VERDICT", StringComparison.Ordinal);
    }

    private static CampaignMatchEvidence Contextual(CampaignEvidenceType type, string key, string? current, string? candidate)
    {
        // Contextual evidence carries no shared-mail count because it comes from comparing two
        // analyses, not from repository matches.
        return new CampaignMatchEvidence(type, CampaignEvidenceStrength.Contextual, CampaignEvidenceMatchType.Exact, key, current, candidate, null);
    }
}
