namespace MailAnalyzer.Core.Storage;

/// <summary>
/// The identity union of one stored mail: the raw-file SHA256, every core header the reader
/// parsed, and the derived anchor. Identity is a plain union over exact identifier facts; no
/// fuzzy layer here.
/// </summary>
public sealed record MailIdentityFacts
{
    /// <summary>
    /// Construction goes only through Create, so every instance carries the trimmed, case-folded
    /// and blank-to-null values.
    /// </summary>
    private MailIdentityFacts()
    {
    }

    /// <summary>
    /// The input mail's true file SHA256 (lowercase hex), when readable. Null when the caller did
    /// not supply one: a hash of anything else is not a substitute for the original bytes, so it
    /// is recorded absent rather than aliased.
    /// </summary>
    public string? RawFileSha256 { get; private init; }
    /// <summary>Core `Message-ID`, angle brackets stripped, as parsed (case preserved).</summary>
    public string? MessageId { get; private init; }
    /// <summary>Core `Date` as UTC epoch seconds.</summary>
    public long? DateUtcSeconds { get; private init; }
    /// <summary>Core `From` header value, trimmed, case-folded.</summary>
    public string? From { get; private init; }
    /// <summary>Core `Subject` header value, trimmed.</summary>
    public string? Subject { get; private init; }
    /// <summary>To-addresses joined trimmed in header order; null when empty.</summary>
    public string? To { get; private init; }
    /// <summary>Lowercase-hex SHA256 over the list-valued <c>Received</c> headers recorded by the analyzer output, joined in the same order.</summary>
    public string? ReceivedHeadersHash { get; private init; }

    /// <summary>
    /// Fallback anchor: `raw:&lt;file_sha256&gt;` when the raw SHA256 is known,
    /// else the key computed from the date, sender, subject and recipients.
    /// </summary>
    public string IdentityKey { get; private init; } = null!;

    /// <summary>Persisted content-bearing snapshot from the same original input. Null only for direct core builder compatibility.</summary>
    public MailContentFacts? Content { get; private init; }
    /// <summary>Persisted normalized analyzer snapshot from the same original input. Null only for direct core builder compatibility.</summary>
    public MailHeaderFacts? Header { get; private init; }

    /// <summary>
    /// Whitespace-only input counts as absent, so blank headers and missing headers produce the
    /// same facts.
    /// </summary>
    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Build the exact-fact identity union from one mail. `dateHeader` is the
    /// core date header; null when absent or unparseable.</summary>
    public static MailIdentityFacts Create(
        string? rawFileSha256,
        string? messageId,
        DateTimeOffset? dateHeader,
        string? from,
        string? subject,
        IEnumerable<string>? toAddresses,
        string? receivedHeadersHash,
        MailContentFacts? content = null,
        MailHeaderFacts? header = null)
    {
        // One pair of angle brackets is stripped and the inside is trimmed again: "< a@b >"
        // becomes "a@b", and "<>" becomes null.
        var mid = NullIfBlank(messageId);
        if (mid is { Length: >= 2 } && mid[0] == '<' && mid[^1] == '>')
            mid = NullIfBlank(mid[1..^1]);

        // The list is built once because the same addresses feed both the To text and
        // MailIdentityKey.Compute, so a lazy sequence is not enumerated twice.
        var to = (toAddresses ?? Array.Empty<string>()).ToList();
        // Null and blank entries are dropped, case and header order are kept: [" a@x ", "", "b@y"]
        // gives "a@x; b@y".
        var toPart = string.Join("; ", to.Select(a => a?.Trim() ?? "").Where(a => a.Length > 0));

        // DateUtcSeconds counts whole seconds since the Unix epoch, so the offset is normalized
        // and any fraction of a second is dropped. The fallback key gets the unnormalized date,
        // from, subject and address list rather than the trimmed or folded properties. MessageId and
        // ReceivedHeadersHash never enter IdentityKey. When a raw digest is given, the key is
        // "raw:" plus its trimmed lowercase form and no header affects it.
        return new MailIdentityFacts
        {
            RawFileSha256 = NullIfBlank(rawFileSha256)?.ToLowerInvariant(),
            MessageId = mid,
            DateUtcSeconds = dateHeader?.ToUnixTimeSeconds(),
            From = NullIfBlank(from)?.ToLowerInvariant(),
            Subject = NullIfBlank(subject),
            To = toPart.Length == 0 ? null : toPart,
            ReceivedHeadersHash = NullIfBlank(receivedHeadersHash)?.ToLowerInvariant(),
            // The raw-file SHA is a real content digest of the input and is
            // preferred; otherwise the key is computed from the header facts.
            IdentityKey = rawFileSha256 is { Length: > 0 }
                ? "raw:" + rawFileSha256.Trim().ToLowerInvariant()
                : MailIdentityKey.Compute(dateHeader, from, subject, to),
            Content = content,
            Header = header,
        };
    }

    /// <summary>Create compatibility. Compute the Received hash from the ordered list-valued headers.</summary>
    public static MailIdentityFacts Create(
        string? rawFileSha256,
        string? messageId,
        DateTimeOffset? dateHeader,
        string? from,
        string? subject,
        IEnumerable<string>? toAddresses,
        IEnumerable<string>? receivedHeadersInOrder,
        MailContentFacts? content = null,
        MailHeaderFacts? header = null)
        => Create(rawFileSha256, messageId, dateHeader, from, subject, toAddresses,
            MailIdentityKey.ComputeReceivedHeadersHash(receivedHeadersInOrder),
            content, header);
}

/// <summary>Outcome of one pairwise identity comparison — three-way, no float score.</summary>
public sealed record MailIdentityComparison(
    MailIdentityVerdict Verdict,
    MailIdentityBasis? Basis,
    IReadOnlyList<MailIdentityReason> Reasons);

/// <summary>One resolved candidate for a single incoming mail: its
/// mail id and the identity facts the duplicate check resolved under.</summary>
public sealed record KnownMailIdentity(string MailId, MailIdentityFacts Facts);

/// <summary>The full duplicate-check verdict for one incoming mail:
/// the three-way result plus the mail matched (if any), every candidate
/// compared, and the other candidates matched as well.</summary>
/// <param name="Verdict">Dedup verdict for the incoming mail.</param>
/// <param name="MatchedMailId">Candidate matched as the same mail, otherwise null.</param>
/// <param name="CandidateMailIds">Every candidate considered for this comparison.</param>
/// <param name="AlsoMatchedMailIds">Other candidates that also matched.</param>
/// <param name="Basis">Identity basis used for the verdict, or null.</param>
/// <param name="Reasons">Ordered reason tokens collected for the outcome.</param>
public sealed record MailIdentityResolution(
    MailIdentityVerdict Verdict,
    string? MatchedMailId,
    IReadOnlyList<string> CandidateMailIds,
    IReadOnlyList<string> AlsoMatchedMailIds,
    MailIdentityBasis? Basis,
    IReadOnlyList<MailIdentityReason> Reasons);
