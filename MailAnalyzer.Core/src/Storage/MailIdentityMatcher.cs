/*
 * Decides whether a newly analyzed mail matches a stored one, using only identity facts and two
 * stages inside Compare. The first stage checks key fields: raw-file hash, Message-ID, From,
 * Subject, Received hash, Date and To. The second stage checks important headers and content
 * fingerprints, and runs only after every key field agrees. Each check adds a reason either to a
 * differences list or to a gaps list; any difference yields DifferentMail, otherwise any gap
 * yields Undecidable, and only two empty lists yield SameMail. Resolve runs Compare against every
 * stored candidate and ranks raw-file matches above key matches above undecidable ones. When more
 * than one candidate matches at the same rank, it reports MultipleCandidates instead of picking
 * one.
 */
namespace MailAnalyzer.Core.Storage;

/// <summary>
/// 今回解析したメールが、以前解析済みのメールと同じものかどうかを、識別情報同士だけで見分ける純粋関数群。
/// 入力は <see cref="MailIdentityFacts"/> のみで、ファイル取得も脅威の解析も行わない。
/// <para>
/// <see cref="Compare"/> は2件を比べて同じメール・別メール・判定不能のいずれかを返し、
/// <see cref="Resolve"/> は保存済みの候補群の中から今回のメールに当たるものを探す。
/// どちらも例外を投げず、呼び出し側は <see cref="MailIdentityVerdict"/> で処理を分ける。
/// </para>
/// <para>曖昧な場合は同じメールと確定させず、判定不能または別メールとして扱う。</para>
/// </summary>
public static class MailIdentityMatcher
{
    /// <summary>
    /// 2件のメールの識別情報を比べ、同じメールか・別メールか・判定不能かを分類する。
    /// </summary>
    /// <param name="existing">保存済みのメールの識別情報。</param>
    /// <param name="incoming">今回受け取ったメールの識別情報。</param>
    public static MailIdentityComparison Compare(MailIdentityFacts existing, MailIdentityFacts incoming)
    {
        // Only the two fact objects are checked for null; their Header, Content and individual
        // fields may be null and are treated as gaps or as one-sided values below.
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentNullException.ThrowIfNull(incoming);

        // 原本ファイルのハッシュが一致すれば、同じメールと確定できる。
        if (existing.RawFileSha256 is not null && existing.RawFileSha256 == incoming.RawFileSha256)
        {
            return new MailIdentityComparison(
                MailIdentityVerdict.SameMail,
                MailIdentityBasis.SameRawFile,
                new[] { MailIdentityReason.SameRawFileSha256 });
        }

        // `is null` binds tighter than `!=`, so this is true only when exactly one side has a
        // Message-ID. When both lack one, Date and To become required below.
        if (existing.MessageId is null != (incoming.MessageId is null))
        {
            // Message-ID が片方にだけある場合は別メールとして扱う。
            return new MailIdentityComparison(
                MailIdentityVerdict.DifferentMail,
                null,
                new[] { MailIdentityReason.MessageIdOnOneSideOnly });
        }

        // Each check below adds to differences when both values are present and unequal, and to
        // gaps when a value is missing. All checks run, so every reason is reported together.
        var differences = new List<MailIdentityReason>();
        var gaps = new List<MailIdentityReason>();
        // Since the one-sided case has already returned, the two Message-IDs are either both
        // present or both absent, so the stored side decides for both.
        bool haveMessageId = existing.MessageId is not null;

        // A differing Message-ID ends the comparison at once, before any From, Subject or Received
        // reasons are collected.
        if (haveMessageId && existing.MessageId != incoming.MessageId)
        {
            return new MailIdentityComparison(
                MailIdentityVerdict.DifferentMail,
                null,
                new[] { MailIdentityReason.MessageIdMismatch });
        }

        // From, Subject and the Received-headers hash are required in both branches; a null on
        // either side is a gap, never a difference.
        CheckRequired(existing.From, incoming.From, MailIdentityReason.MissingFrom, MailIdentityReason.FromMismatch, differences, gaps);
        CheckRequired(existing.Subject, incoming.Subject, MailIdentityReason.MissingSubject, MailIdentityReason.SubjectMismatch, differences, gaps);
        CheckRequired(existing.ReceivedHeadersHash, incoming.ReceivedHeadersHash, MailIdentityReason.MissingReceivedHash, MailIdentityReason.ReceivedHashMismatch, differences, gaps);

        // Message-ID がある場合、日付と宛先は片方に無くてもよい。無い場合は必須として比べる。
        if (haveMessageId)
        {
            // With a Message-ID, a Date or To absent on both sides adds nothing, absent on one
            // side is a gap, and present on both must be equal.
            CheckOptional(existing.DateUtcSeconds, incoming.DateUtcSeconds, MailIdentityReason.DateOnOneSideOnly, MailIdentityReason.DateMismatch, differences, gaps);
            CheckOptional(existing.To, incoming.To, MailIdentityReason.ToOnOneSideOnly, MailIdentityReason.ToMismatch, differences, gaps);
        }
        else
        {
            CheckRequired(existing.DateUtcSeconds, incoming.DateUtcSeconds, MailIdentityReason.MissingDate, MailIdentityReason.DateMismatch, differences, gaps);
            CheckRequired(existing.To, incoming.To, MailIdentityReason.MissingTo, MailIdentityReason.ToMismatch, differences, gaps);
        }

        // Differences outrank gaps. For example, a From mismatch plus a missing Subject returns
        // DifferentMail with only FromMismatch, and the MissingSubject gap is dropped.
        if (differences.Count > 0)
        {
            return new MailIdentityComparison(MailIdentityVerdict.DifferentMail, null, differences);
        }

        if (gaps.Count > 0)
        {
            return new MailIdentityComparison(MailIdentityVerdict.Undecidable, null, gaps);
        }

        // The basis and the first reason are set here but are returned only if the second stage
        // also finds nothing; otherwise the result carries only second-stage reasons.
        var basis = haveMessageId ? MailIdentityBasis.MessageIdWithEvidence : MailIdentityBasis.ContentWithoutMessageId;
        var sameReasons = new List<MailIdentityReason>
        {
            haveMessageId ? MailIdentityReason.MessageIdMatchedWithEvidence : MailIdentityReason.ContentMatchedWithoutMessageId,
        };
        var sameDifferences = new List<MailIdentityReason>();
        var sameGaps = new List<MailIdentityReason>();

        // Both calls always run, and their combined results follow the same rule of differences
        // before gaps.
        CompareImportantHeaders(existing.Header, incoming.Header, sameDifferences, sameGaps);
        CompareContent(existing.Content, incoming.Content, sameDifferences, sameGaps);

        if (sameDifferences.Count > 0)
        {
            return new MailIdentityComparison(MailIdentityVerdict.DifferentMail, null, sameDifferences);
        }

        if (sameGaps.Count > 0)
        {
            return new MailIdentityComparison(MailIdentityVerdict.Undecidable, null, sameGaps);
        }

        // With a Message-ID, a full match returns reasons [MessageIdMatchedWithEvidence,
        // ImportantHeadersMatched, ContentMatched].
        sameReasons.Add(MailIdentityReason.ImportantHeadersMatched);
        sameReasons.Add(MailIdentityReason.ContentMatched);
        return new MailIdentityComparison(MailIdentityVerdict.SameMail, basis, sameReasons);
    }

    // 重要ヘッダー (Reply-To / Return-Path / 差出人表示名 / Cc / Authentication-Results) を比べる。
    // Authentication-Results の食い違いは別メールとは確定せず、判定不能の材料にとどめる。
    private static void CompareImportantHeaders(MailHeaderFacts? existing, MailHeaderFacts? incoming, List<MailIdentityReason> differences, List<MailIdentityReason> gaps)
    {
        // If either side lacks header facts, no single header is compared and one gap reason is
        // added instead.
        if (existing is null || incoming is null)
        {
            gaps.Add(existing is null && incoming is null ? MailIdentityReason.HeaderFactsMissing : MailIdentityReason.HeaderFactsOnOneSideOnly);
            return;
        }

        // CompareStrict treats a known value on both sides as comparable even when one of them is
        // null. So a Reply-To present on one mail and known to be absent on the other is a
        // difference, not a gap.
        CompareStrict(existing.ReplyTo, incoming.ReplyTo, MailIdentityReason.ReplyToMismatch, MailIdentityReason.ReplyToUnavailable, differences, gaps);
        CompareStrict(existing.ReturnPath, incoming.ReturnPath, MailIdentityReason.ReturnPathMismatch, MailIdentityReason.ReturnPathUnavailable, differences, gaps);
        CompareStrict(existing.FromDisplayName, incoming.FromDisplayName, MailIdentityReason.FromDisplayNameMismatch, MailIdentityReason.FromDisplayNameUnavailable, differences, gaps);

        // A null Cc list means the list is unknown, while an empty list means there is no Cc; two
        // empty lists add no reason.
        if (existing.Cc is null || incoming.Cc is null)
        {
            gaps.Add(MailIdentityReason.CcUnavailable);
        }
        else if (existing.Cc.Count != 0 || incoming.Cc.Count != 0)
        {
            // One empty and one non-empty list is only a gap. Two non-empty lists are compared in
            // order, so [a, b] against [b, a] gives CcMismatch.
            if (existing.Cc.Count == 0 || incoming.Cc.Count == 0)
            {
                gaps.Add(MailIdentityReason.CcOnOneSideOnly);
            }
            else if (!existing.Cc.SequenceEqual(incoming.Cc, StringComparer.Ordinal))
            {
                differences.Add(MailIdentityReason.CcMismatch);
            }
        }

        HeaderValue existingAuth = existing.AuthenticationResults;
        HeaderValue incomingAuth = incoming.AuthenticationResults;
        // Every Authentication-Results outcome here goes to gaps: unknown on either side, present
        // on only one side, or different text. Two values known to be absent add nothing.
        if (!existingAuth.IsKnown || !incomingAuth.IsKnown)
        {
            gaps.Add(MailIdentityReason.AuthenticationResultsUnavailable);
        }
        else if (existingAuth.Value is not null || incomingAuth.Value is not null)
        {
            if (existingAuth.Value is null || incomingAuth.Value is null)
            {
                gaps.Add(MailIdentityReason.AuthenticationResultsOnOneSideOnly);
            }
            else if (!string.Equals(existingAuth.Value, incomingAuth.Value, StringComparison.Ordinal))
            {
                gaps.Add(MailIdentityReason.AuthenticationResultsMismatch);
            }
        }
    }

    /// <summary>
    /// A HeaderValue that is not IsKnown on either side is a gap. Otherwise the two Value strings
    /// must be ordinally equal, and null equals only null.
    /// </summary>
    private static void CompareStrict(HeaderValue existing, HeaderValue incoming, MailIdentityReason mismatch, MailIdentityReason unavailable, List<MailIdentityReason> differences, List<MailIdentityReason> gaps)
    {
        if (!existing.IsKnown || !incoming.IsKnown)
        {
            gaps.Add(unavailable);
            return;
        }

        if (!string.Equals(existing.Value, incoming.Value, StringComparison.Ordinal))
        {
            differences.Add(mismatch);
        }
    }

    // 本文側の比較: URL一覧・添付メタ情報・フィンガープリント (本文ハッシュと添付内容ハッシュ) を比べる。
    private static void CompareContent(MailContentFacts? existing, MailContentFacts? incoming, List<MailIdentityReason> differences, List<MailIdentityReason> gaps)
    {
        // Missing content facts on either side add one gap and skip the URL, attachment and
        // fingerprint checks.
        if (existing is null || incoming is null)
        {
            gaps.Add(existing is null && incoming is null ? MailIdentityReason.ContentFactsMissing : MailIdentityReason.ContentFactsOnOneSideOnly);
            return;
        }

        // URL and attachment-meta lists are compared in order with ordinal comparison, so a
        // reordering or a change of case is a difference; two empty lists match.
        if (existing.Urls is null || incoming.Urls is null)
        {
            gaps.Add(MailIdentityReason.UrlsUnavailable);
        }
        else if (!existing.Urls.SequenceEqual(incoming.Urls, StringComparer.Ordinal))
        {
            differences.Add(MailIdentityReason.UrlSetMismatch);
        }

        if (existing.AttachmentMeta is null || incoming.AttachmentMeta is null)
        {
            gaps.Add(MailIdentityReason.AttachmentMetaUnavailable);
        }
        else if (!existing.AttachmentMeta.SequenceEqual(incoming.AttachmentMeta, StringComparer.Ordinal))
        {
            differences.Add(MailIdentityReason.AttachmentMetaMismatch);
        }

        var existingFp = existing.Fingerprint;
        var incomingFp = incoming.Fingerprint;
        // A missing fingerprint, or a version mismatch just below, returns early, so neither the
        // body hashes nor the attachment-content hashes are compared.
        if (existingFp is null || incomingFp is null)
        {
            gaps.Add(MailIdentityReason.FingerprintNotComputed);
            return;
        }

        // フィンガープリントのバージョンが違うとハッシュを比べられないため、判定不能とする。
        if (existingFp.Version != incomingFp.Version)
        {
            gaps.Add(MailIdentityReason.FingerprintVersionMismatch);
            return;
        }

        // A missing Body adds a gap but does not return, so the attachment-content hashes are
        // still compared.
        if (existingFp.Body is null || incomingFp.Body is null)
        {
            gaps.Add(MailIdentityReason.BodyNotComputed);
        }
        else
        {
            // Plain and HTML hashes are checked separately, so one comparison can add
            // BodyKindOnOneSideOnly twice.
            CompareBodyKind(existingFp.Body.PlainHash, incomingFp.Body.PlainHash, MailIdentityReason.BodyPlainMismatch, differences, gaps);
            CompareBodyKind(existingFp.Body.HtmlHash, incomingFp.Body.HtmlHash, MailIdentityReason.BodyHtmlMismatch, differences, gaps);
        }

        if (existingFp.Attachments is null || incomingFp.Attachments is null)
        {
            gaps.Add(MailIdentityReason.AttachmentContentNotComputed);
            return;
        }

        if (existingFp.Attachments.Hash != incomingFp.Attachments.Hash)
        {
            differences.Add(MailIdentityReason.AttachmentContentMismatch);
        }
    }

    // null = その本文形式が存在しない。(null, null) は一致として扱う。
    // 一方だけ存在する場合は比べられないため判定不能とする。
    private static void CompareBodyKind(string? existing, string? incoming, MailIdentityReason mismatch, List<MailIdentityReason> differences, List<MailIdentityReason> gaps)
    {
        // For example, equal plain hashes with an HTML hash only on the incoming side add a
        // BodyKindOnOneSideOnly gap. Unless a difference is found elsewhere, Compare then returns
        // Undecidable.
        if (existing is null && incoming is null)
        {
            return;
        }

        if (existing is null || incoming is null)
        {
            gaps.Add(MailIdentityReason.BodyKindOnOneSideOnly);
            return;
        }

        if (existing != incoming)
        {
            differences.Add(mismatch);
        }
    }

    /// <summary>
    /// <paramref name="candidates"/> (保存済みの候補) と今回のメールを照合し、同じメールに当たる候補を探す。
    /// <para>原本ファイルの一致を最優先し、次にキー一致、最後に判定不能の候補を見る。
    /// 一致する候補が複数ある場合は確定させない。</para>
    /// </summary>
    public static MailIdentityResolution Resolve(MailIdentityFacts incoming, IEnumerable<KnownMailIdentity> candidates)
    {
        ArgumentNullException.ThrowIfNull(incoming);
        ArgumentNullException.ThrowIfNull(candidates);

        // Candidates are sorted into three buckets by verdict, and DifferentMail candidates are
        // dropped. The total is counted separately so that an empty input can be told apart from
        // one with no matches.
        var sameMailIds = new List<string>();
        var sameByKeys = new List<(string MailId, MailIdentityComparison Comparison)>();
        var undecidable = new List<(string MailId, MailIdentityComparison Comparison)>();
        int total = 0;

        foreach (KnownMailIdentity candidate in candidates)
        {
            total++;
            MailIdentityComparison comparison = Compare(candidate.Facts, incoming);
            switch (comparison.Verdict)
            {
                case MailIdentityVerdict.SameMail:
                    // Only a raw-file hash match goes to sameMailIds. SameMail by Message-ID or by
                    // content goes to sameByKeys, and its comparison is kept for the basis and the
                    // reasons.
                    if (comparison.Basis is MailIdentityBasis.SameRawFile)
                    {
                        sameMailIds.Add(candidate.MailId);
                    }
                    else
                    {
                        sameByKeys.Add((candidate.MailId, comparison));
                    }
                    break;
                case MailIdentityVerdict.Undecidable:
                    undecidable.Add((candidate.MailId, comparison));
                    break;
                default:
                    break;
            }
        }

        // No candidates at all gives NoCandidates rather than NoMatchingMail.
        if (total == 0)
        {
            return Result(MailIdentityVerdict.DifferentMail, reasons: new[] { MailIdentityReason.NoCandidates });
        }

        // A single raw-file match wins even when other candidates matched by keys, and those
        // others are returned in also. For example, if A matches by raw file and B by keys,
        // matched is A and also is [B].
        if (sameMailIds.Count == 1)
        {
            return Result(MailIdentityVerdict.SameMail, matched: sameMailIds[0], also: sameByKeys.Select(c => c.MailId).ToList(), basis: MailIdentityBasis.SameRawFile, reasons: new[] { MailIdentityReason.SameRawFileSha256 });
        }

        if (sameMailIds.Count > 1)
        {
            // With several raw-file matches, the key matches are appended after them and no
            // candidate is chosen.
            IReadOnlyList<string> matchingCandidates = [.. sameMailIds, .. sameByKeys.Select(c => c.MailId)];
            return Result(MailIdentityVerdict.MultipleCandidates, candidates: matchingCandidates, reasons: new[] { MailIdentityReason.MultipleMatchingMails });
        }

        // Key matches are used only when no raw-file match exists; a single one is returned with
        // the basis and reasons from its own Compare.
        if (sameByKeys.Count == 1)
        {
            return Result(MailIdentityVerdict.SameMail, matched: sameByKeys[0].MailId, basis: sameByKeys[0].Comparison.Basis, reasons: sameByKeys[0].Comparison.Reasons);
        }

        if (sameByKeys.Count > 1)
        {
            IReadOnlyList<string> matchingCandidates = sameByKeys.Select(c => c.MailId).ToList();
            return Result(MailIdentityVerdict.MultipleCandidates, candidates: matchingCandidates, reasons: new[] { MailIdentityReason.MultipleMatchingMails });
        }

        // Undecidable candidates count only when no candidate matched.
        if (undecidable.Count > 0)
        {
            IReadOnlyList<string> undecidableCandidates = undecidable.Select(c => c.MailId).ToList();
            // Reasons from all undecidable candidates are merged, with duplicates removed.
            IReadOnlyList<MailIdentityReason> undecidableReasons = undecidable
                .SelectMany(c => c.Comparison.Reasons)
                .Distinct()
                .ToList();
            return Result(MailIdentityVerdict.Undecidable, candidates: undecidableCandidates, reasons: undecidableReasons);
        }

        return Result(MailIdentityVerdict.DifferentMail, reasons: new[] { MailIdentityReason.NoMatchingMail });
    }

    /// <summary>
    /// Unset lists are replaced by empty arrays, so candidates, also and reasons are never passed
    /// on as null.
    /// </summary>
    private static MailIdentityResolution Result(
        MailIdentityVerdict verdict,
        string? matched = null,
        IReadOnlyList<string>? candidates = null,
        IReadOnlyList<string>? also = null,
        MailIdentityBasis? basis = null,
        IReadOnlyList<MailIdentityReason>? reasons = null)
    {
        return new MailIdentityResolution(
            verdict,
            matched,
            candidates ?? Array.Empty<string>(),
            also ?? Array.Empty<string>(),
            basis,
            reasons ?? Array.Empty<MailIdentityReason>());
    }

    /// <summary>
    /// Values arrive as object and are compared with the Equals of their runtime type; a null on
    /// either side is a gap and is not compared.
    /// </summary>
    private static void CheckRequired(object? existing, object? incoming, MailIdentityReason missing, MailIdentityReason mismatch, List<MailIdentityReason> differences, List<MailIdentityReason> gaps)
    {
        if (existing is null || incoming is null)
        {
            gaps.Add(missing);
            return;
        }

        if (!existing.Equals(incoming))
        {
            differences.Add(mismatch);
        }
    }

    /// <summary>
    /// Unlike CheckRequired, a null on both sides adds no reason, so an absent optional field
    /// neither helps nor blocks a match.
    /// </summary>
    private static void CheckOptional(object? existing, object? incoming, MailIdentityReason oneSideOnly, MailIdentityReason mismatch, List<MailIdentityReason> differences, List<MailIdentityReason> gaps)
    {
        if (existing is null && incoming is null)
        {
            return;
        }

        if (existing is null || incoming is null)
        {
            gaps.Add(oneSideOnly);
            return;
        }

        if (!existing.Equals(incoming))
        {
            differences.Add(mismatch);
        }
    }
}
