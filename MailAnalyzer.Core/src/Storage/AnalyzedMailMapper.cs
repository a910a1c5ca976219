/*
 * Converts a parsed mail and its analysis result into the records the storage layer saves.
 * ToMailData copies raw header values and pairs most of them with a normalized form or domain from
 * ComparisonValueNormalizer, so later lookups compare keys rather than raw text. It also merges To
 * and Cc into one tagged recipient list and projects URLs, attachments, source IP candidates and
 * parse warnings into stored records. ToAnalysis builds one versioned analysis entry; when the
 * result has no risk score, the total is null and the category points are an empty dictionary. The
 * methods share no state, so they can be called in any order.
 */
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Rules;

namespace MailAnalyzer.Core.Storage;

/// <summary>Maps parser/analysis output into storage record shapes.</summary>
public static class AnalyzedMailMapper
{
    /// <summary>Maps the common mail model into the stored data shape.</summary>
    public static AnalyzedMailData ToMailData(CommonMailData mail)
    {
        // To entries come first, then Cc, each in source order. Nothing is deduplicated, so an
        // address listed in both To and Cc yields two entries with different kinds.
        var recipients = new List<StoredMailRecipient>();
        recipients.AddRange(mail.ToAddresses.Select(a => ToRecipient(MailRecipientKind.To, a)));
        recipients.AddRange(mail.CcAddresses.Select(a => ToRecipient(MailRecipientKind.Cc, a)));

        // Null inputs pass through as nulls: a missing TextBody gives a null length, and a missing
        // ReplyTo or ReturnPath gives null normalized and domain values. Each URL gets only its
        // host computed, and its remaining three fields are left null. Warning severities are
        // stored as their enum names through ToString.
        return new AnalyzedMailData
        {
            RawFileSha256 = mail.RawFileSha256,
            SourceFormat = mail.SourceFormat,
            SourceFileName = mail.SourceFileName,
            SourceFilePath = mail.SourceFilePath,
            MessageId = mail.MessageId,
            MailDate = mail.Date,
            FromAddress = mail.FromAddress,
            FromAddressNormalized = ComparisonValueNormalizer.NormalizeAddress(mail.FromAddress),
            FromDisplayName = mail.DisplayName,
            FromDisplayNameNormalized = ComparisonValueNormalizer.NormalizeDisplayName(mail.DisplayName),
            FromDomain = ComparisonValueNormalizer.ExtractDomain(mail.FromAddress),
            ReplyTo = mail.ReplyTo,
            ReplyToNormalized = ComparisonValueNormalizer.NormalizeAddress(mail.ReplyTo),
            ReplyToDomain = ComparisonValueNormalizer.ExtractDomain(mail.ReplyTo),
            // ReturnPath gets the structured components too, not just ReplyTo:
            // the envelope sender is not necessarily the advertised From.
            ReturnPath = mail.ReturnPath,
            ReturnPathNormalized = ComparisonValueNormalizer.NormalizeAddress(mail.ReturnPath),
            ReturnPathDomain = ComparisonValueNormalizer.ExtractDomain(mail.ReturnPath),
            Recipients = recipients,
            Subject = mail.Subject,
            SubjectNormalized = ComparisonValueNormalizer.NormalizeSubject(mail.Subject),
            TextBodyLength = mail.TextBody?.Length,
            // Kept as a Boolean instead of the HTML body itself, so a mail cannot
            // slip raw markup into the storage layer.
            HtmlBodyExists = mail.HtmlBodyExists,
            ReceivedHeaders = mail.ReceivedHeaders.ToList(),
            SourceIpCandidates = mail.SourceIpCandidates
                .Select(c => new StoredSourceIpCandidate(
                    c.IpAddress,
                    c.ReceivedHeaderIndex,
                    c.SourceHeaderExcerpt,
                    ComparisonValueNormalizer.NormalizeIpAddress(c.IpAddress)))
                .ToList(),
            // The raw Authentication-Results value is kept (it is header text and not
            // HTML); the classified fields additionally go in as their own columns.
            AuthenticationResults = mail.AuthenticationResults,
            SpfResult = mail.SpfResult,
            DkimResult = mail.DkimResult,
            DmarcResult = mail.DmarcResult,
            SpfMailFromDomain = mail.SpfMailFromDomain,
            DkimSignatureDomain = mail.DkimSignatureDomain,
            DmarcHeaderFromDomain = mail.DmarcHeaderFromDomain,
            XMailer = mail.XMailer,
            XMailerNormalized = ComparisonValueNormalizer.NormalizeHeaderText(mail.XMailer),
            UserAgent = mail.UserAgent,
            UserAgentNormalized = ComparisonValueNormalizer.NormalizeHeaderText(mail.UserAgent),
            Urls = mail.ExtractedUrls
                .Select(u => new StoredMailUrl(u, ComparisonValueNormalizer.ExtractUrlHost(u), null, null, null))
                .ToList(),
            Attachments = mail.Attachments
                .Select(a => new StoredMailAttachment(
                    a.FileName, a.ContentType, a.SizeBytes, a.ContentDisposition, a.Sha256))
                .ToList(),
            ParseWarnings = mail.ParseWarnings
                .Select(w => new StoredParseWarning(
                    w.Code,
                    w.Severity.ToString(),
                    w.Field,
                    w.Message,
                    w.IndicatesIncompleteAnalysis))
                .ToList(),
            ContentFingerprint = mail.ContentFingerprint,
        };
    }

    /// <summary>Builds a versioned analysis child with category scores.</summary>
    public static AnalyzedMailAnalysis ToAnalysis(
        AnalysisResult result,
        MailAnalysisStatus status)
        => new(
            result.RuleSetVersion,
            result.AnalyzedAtUtc,
            status,
            result.AttentionLevel,
            result.PrimaryClassification,
            result.Target,
            result.RecommendedAction,
            result.RiskScore?.Total,
            result.RiskScore?.CategoryPoints
                .ToDictionary(p => p.Key, p => p.Value)
                ?? new Dictionary<RiskCategory, int>(),
            result.Findings.Select(ToStoredFinding).ToList());

    /// <summary>
    /// Two categories are stored for each finding. One is derived from the rule id by
    /// FindingCategoryClassifier, and the other is the finding's own Category. The score category
    /// and points are copied unchanged.
    /// </summary>
    private static StoredFinding ToStoredFinding(AnalysisFinding f)
        => new(
            f.RuleId,
            f.Severity,
            FindingCategoryClassifier.Classify(f.RuleId),
            f.Category,
            f.Title,
            f.Description,
            f.Evidence,
            f.ImpactGroup,
            f.ScoreCategory,
            f.ScorePoints,
            f.TargetName);

    /// <summary>
    /// The caller supplies the kind. Only the address is normalized; the display name is stored
    /// exactly as parsed.
    /// </summary>
    private static StoredMailRecipient ToRecipient(MailRecipientKind kind, MailAddressInfo info)
        => new(
            kind,
            info.DisplayName,
            info.Address,
            ComparisonValueNormalizer.NormalizeAddress(info.Address));
}
