/*
 * Turns an .eml file into a CommonMailData record and reports problems as ParseWarning entries in
 * the result instead of throwing. Read reads the file under a size cap, hashes the raw bytes, and
 * parses them with MimeKit under a depth limit and a timeout. It then hands the parsed message to
 * ExtractCommonMailData, which fills in headers, authentication verdicts, bodies, URLs, the
 * fingerprint and attachments. Read creates one warnings list and passes it down, so each helper
 * appends to it and the returned record carries all of the warnings. A stage that cannot continue
 * returns EmptyResult with the warnings gathered so far.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using MailAnalyzer.Core;
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Text;
using MimeKit;

namespace MailAnalyzer.Readers.Eml
{
    /// <summary>
    /// Has no instance state: every field is static and readonly, and each Read call builds its own
    /// warnings list and result.
    /// </summary>
    public sealed class EmlMailReader : IMailReader
    {
        public string SupportedExtension => ".eml";

        // Timeout付きパターン.
        private static readonly Regex SpfPattern = new Regex(@"\bspf=([a-zA-Z]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled, MailParsingLimits.RegexTimeout);
        /// <summary>
        /// Each verdict pattern captures only the letters after its keyword, so "dkim=pass (good
        /// signature)" yields "pass". The \b stops a key such as "xdkim=" from matching. If
        /// RegexTimeout is exceeded, Match throws RegexMatchTimeoutException, which the two Extract
        /// methods below catch.
        /// </summary>
        private static readonly Regex DkimPattern = new Regex(@"\bdkim=([a-zA-Z]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled, MailParsingLimits.RegexTimeout);
        private static readonly Regex DmarcPattern = new Regex(@"\bdmarc=([a-zA-Z]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled, MailParsingLimits.RegexTimeout);
        // Authentication-Results 経由のドメイン情報.
        private static readonly Regex DkimHeaderDPattern = new Regex(@"header\.d=([a-zA-Z0-9.-]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled, MailParsingLimits.RegexTimeout);
        /// <summary>
        /// The capture stops at the first character that is not a letter, digit, dot or hyphen, so
        /// "header.from=example.com;" captures "example.com".
        /// </summary>
        private static readonly Regex DmarcHeaderFromPattern = new Regex(@"header\.from=([a-zA-Z0-9.-]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled, MailParsingLimits.RegexTimeout);

        // MIME構造解析の上限: 深すぎるMIME構造の解析コストを抑える.
        private static readonly ParserOptions ReaderParserOptions = CreateParserOptions();

        /// <summary>
        /// Built once and shared by every Load call. MaxMimeDepth bounds how deep MimeKit nests
        /// while parsing, and Read compares its own measured depth against the same constant to
        /// warn when the limit was reached.
        /// </summary>
        private static ParserOptions CreateParserOptions() => new ParserOptions { MaxMimeDepth = MailParsingLimits.MaxMimeDepth };

        /// <summary>
        /// Each failure path shown here adds one Error-severity warning and returns EmptyResult.
        /// The hash is passed to EmptyResult only once the bytes have been read, so a missing,
        /// oversize or unreadable file leaves RawFileSha256 empty.
        /// </summary>
        public CommonMailData Read(string filePath)
        {
            var warnings = new List<ParseWarning>();
            var fileName = Path.GetFileName(filePath);

            if (!File.Exists(filePath))
            {
                warnings.Add(new ParseWarning("FileNotFound", "指定されたファイルが存在しません。", ParseWarningSeverity.Error));
                return EmptyResult(filePath, fileName, warnings);
            }

            // 上限+1バイトまで読み込んで厳密に判定する(全体読み込みは行わない).
            var (readOutcome, readBytes, readError) = ReadBoundedFile(filePath, MailParsingLimits.MaxFileSizeBytes);
            // The limit is 25 × 1024 × 1024 bytes, the 25MB in the message. A file of exactly that
            // size is accepted, and one byte more is rejected.
            if (readOutcome == BoundedReadOutcome.TooLarge)
            {
                warnings.Add(new ParseWarning("FileTooLarge", "ファイルサイズが上限(25MB)を超えているため、詳細解析をスキップしました。", ParseWarningSeverity.Error));
                return EmptyResult(filePath, fileName, warnings);
            }

            if (readOutcome == BoundedReadOutcome.Error)
            {
                warnings.Add(new ParseWarning("FileReadFailed", "ファイルの読み込みに失敗しました: " + readError, ParseWarningSeverity.Error));
                return EmptyResult(filePath, fileName, warnings);
            }
            // Ok is the only outcome left at this point, and ReadBoundedFile always pairs it with
            // a non-null array, so the null-forgiving operator holds.
            var bytes = readBytes!;

            // The hash covers the exact bytes of the file and is taken before parsing, so results
            // from later failures still identify the file. It is written as 64 lowercase hex
            // characters.
            var sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

            MimeMessage message;
            try
            {
                using var stream = new MemoryStream(bytes);
                // The token source cancels after MimeParseTimeout. The resulting
                // OperationCanceledException gets its own handler, so it is reported as a timeout
                // rather than as an ordinary parse failure.
                using var timeoutCts = new CancellationTokenSource(MailParsingLimits.MimeParseTimeout);
                message = MimeMessage.Load(ReaderParserOptions, stream, timeoutCts.Token);
            }
            catch (OperationCanceledException)
            {
                warnings.Add(new ParseWarning("MimeParseTimeout", $"MIME構造の解析が制限時間({MailParsingLimits.MimeParseTimeout.TotalSeconds}秒)を超えたため中断しました。異常に複雑なメール構造の可能性があります。", ParseWarningSeverity.Error));
                return EmptyResult(filePath, fileName, warnings, sha256);
            }
            catch (Exception ex)
            {
                warnings.Add(new ParseWarning("MimeParseFailed", $"メールのMIME構造を解析できませんでした: {ex.Message}", ParseWarningSeverity.Error));
                return EmptyResult(filePath, fileName, warnings, sha256);
            }

            // MaxMimeDepth上限に達したことを記録する. ComputeMaxMimeDepthが歩く深さが上限に達した場合を「達した」と扱う(単純な近似).
            if (ComputeMaxMimeDepth(message.Body) >= MailParsingLimits.MaxMimeDepth)
            {
                // Severity is only Warning, and extraction still runs. Example: a multipart
                // holding a message/rfc822 part whose body is a text part measures depth 3, so a
                // limit of 3 triggers this warning.
                warnings.Add(new ParseWarning("MimeDepthLimitReached", $"MIME構造のネスト段数が上限({MailParsingLimits.MaxMimeDepth})に達しました。それより深い部分は解析されていない可能性があります。", ParseWarningSeverity.Warning));
            }

            // 項目抽出中の予期しない例外はここで捕捉し、警告付きの空結果を返す。
            try
            {
                // Extraction runs only after parsing has succeeded, so its failures still return
                // the hash. The first handler uses an exception filter: the types that
                // IsLikelyProgrammingError picks are traced with their stack and reported by type
                // name only. Any other exception falls through to the next handler, which shows
                // its message.
                return ExtractCommonMailData(filePath, fileName, sha256, message, warnings);
            }
            catch (Exception ex) when (IsLikelyProgrammingError(ex))
            {
                // 原因特定に必要なスタック追跡をトレースへ残す。
                System.Diagnostics.Trace.TraceError($"[EmlMailReader] 想定外の内部エラー(プログラムの不具合の可能性): {ex}");
                warnings.Add(new ParseWarning("InternalUnexpectedError", "内部処理で予期しないエラーが発生しました(プログラムの不具合の可能性があります: " + ex.GetType().Name + ")。", ParseWarningSeverity.Error));
                return EmptyResult(filePath, fileName, warnings, sha256);
            }
            catch (Exception ex)
            {
                warnings.Add(new ParseWarning("UnexpectedExtractionError", $"項目抽出中に予期しないエラーが発生しました: {ex.Message}", ParseWarningSeverity.Error));
                return EmptyResult(filePath, fileName, warnings, sha256);
            }
        }

        // プログラムの不具合らしき例外型を識別する。
        private static bool IsLikelyProgrammingError(Exception ex)
        {
            // The is-pattern also matches derived types. For example, ObjectDisposedException
            // derives from InvalidOperationException and therefore counts as a programming error
            // here.
            return ex is NullReferenceException
                or IndexOutOfRangeException
                or ArgumentNullException
                or ArgumentOutOfRangeException
                or InvalidOperationException
                or KeyNotFoundException;
        }

        /// <summary>
        /// Ok carries the bytes, TooLarge carries neither bytes nor message, and Error carries only
        /// the exception message.
        /// </summary>
        private enum BoundedReadOutcome { Ok, TooLarge, Error }

        /// <summary>
        /// Reads at most maxBytes + 1 bytes, which is enough to tell a file exactly at the limit
        /// from one over it without reading the rest. The buffer is allocated at that full size
        /// whatever the file's length, and on success the read bytes are copied into a trimmed
        /// array.
        /// </summary>
        private static (BoundedReadOutcome Outcome, byte[]? Bytes, string? Error) ReadBoundedFile(string filePath, long maxBytes)
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                var buffer = new byte[maxBytes + 1];
                var offset = 0;
                // Stream.Read may return fewer bytes than requested, so the loop continues until
                // the buffer is full or Read returns 0 at end of file. Example with maxBytes 10: a
                // 10-byte file ends with offset 10 and is Ok, while a 20-byte file stops at offset
                // 11 and is TooLarge.
                while (offset < buffer.Length)
                {
                    var read = fs.Read(buffer, offset, buffer.Length - offset);
                    if (read <= 0)
                    {
                        break;
                    }
                    offset += read;
                }

                if (offset > maxBytes)
                {
                    return (BoundedReadOutcome.TooLarge, null, null);
                }

                return (BoundedReadOutcome.Ok, buffer.AsSpan(0, offset).ToArray(), null);
            }
            catch (Exception ex)
            {
                // Any exception while opening or reading, such as denied access or the file
                // disappearing after File.Exists, becomes an Error outcome that keeps only the
                // message.
                return (BoundedReadOutcome.Error, null, ex.Message);
            }
        }

        /// <summary>
        /// MIME構造を明示スタックで辿り、最大のMIME深さを返す.
        /// </summary>
        private static int ComputeMaxMimeDepth(MimeEntity? root)
        {
            // A null body gives 0; otherwise the root counts as depth 1.
            if (root is null)
            {
                return 0;
            }

            var maxDepth = 0;
            // An explicit stack replaces recursion. Only the maximum is kept, so the order in
            // which entities are visited does not matter.
            var pending = new Stack<(MimeEntity Entity, int Depth)>();
            pending.Push((root, 1));
            while (pending.Count > 0)
            {
                var (entity, depth) = pending.Pop();
                if (depth > maxDepth)
                {
                    maxDepth = depth;
                }

                switch (entity)
                {
                    case Multipart multipart:
                        foreach (var child in multipart)
                        {
                            pending.Push((child, depth + 1));
                        }
                        break;
                    // A message/rfc822 part adds one level for the embedded message's body, while
                    // leaf parts and a MessagePart without a body push nothing. Example:
                    // multipart/mixed > message/rfc822 > multipart/alternative > text/plain gives
                    // depths 1, 2, 3 and 4, so the result is 4.
                    case MessagePart messagePart when messagePart.Message?.Body is not null:
                        pending.Push((messagePart.Message.Body, depth + 1));
                        break;
                }
            }

            return maxDepth;
        }

        /// <summary>
        /// The empty-string default for sha256 serves the paths that fail before hashing. No other
        /// fields are set here.
        /// </summary>
        private static CommonMailData EmptyResult(string filePath, string fileName, List<ParseWarning> warnings, string sha256 = "") => new()
        {
            SourceFilePath = filePath,
            SourceFileName = fileName,
            RawFileSha256 = sha256,
            SourceFormat = "eml",
            ParseWarnings = warnings,
        };

        /// <summary>
        /// Each sub-step that can fail on its own handles that failure locally, so one bad part
        /// does not discard the rest: body retrieval, the fingerprint, attachment sizes and the
        /// authentication regex timeouts. Anything else propagates to Read's handlers.
        /// </summary>
        private static CommonMailData ExtractCommonMailData(string filePath, string fileName, string sha256, MimeMessage message, List<ParseWarning> warnings)
        {
            // Only the first mailbox of From and of Reply-To is used; any later ones are dropped,
            // and an absent header gives null.
            var from = message.From.Mailboxes.FirstOrDefault();
            var displayName = from?.Name;
            var fromAddress = from?.Address;
            var replyTo = message.ReplyTo.Mailboxes.FirstOrDefault()?.Address;

            // Return-Path ヘッダー
            // 受理時にサーバーが付記する。表示表現の揺れを避けるため <> と空白を除いたアドレス本体を保持する。
            var returnPath = GetHeaderValues(message, "Return-Path").FirstOrDefault()?.Trim([' ', '<', '>']);

            // Both calls share the warnings list, and targetFieldName names the field in any
            // truncation warning.
            var toAddresses = ExtractAddresses(message.To, "ToAddresses", warnings);
            var ccAddresses = ExtractAddresses(message.Cc, "CcAddresses", warnings);

            if (message.From.Count == 0)
            {
                warnings.Add(new ParseWarning("FromMissing", "Fromヘッダーが見つかりませんでした。", ParseWarningSeverity.Warning, "FromAddress"));
            }

            DateTimeOffset? date = null;
            // 存否の判定は「Dateヘッダーが存在するか」で行う(message.Dateの値で代理させると,存在するが値が解釈できない場合に
            //  「ヘッダーなし」の警告が誤って出る)。
            if (!GetHeaderValues(message, "Date").Any())
            {
                warnings.Add(new ParseWarning("DateHeaderMissing", "Dateヘッダーが見つかりませんでした。", ParseWarningSeverity.Warning, "Date"));
            }
            else
            {
                // date takes message.Date as it is, and no warning is added here if the header
                // text could not be interpreted.
                date = message.Date;
            }

            // Received values keep header order and are stored whole. The candidate limit is
            // passed to the extractor, and Truncated on its result drives an Info warning.
            var receivedHeaders = GetHeaderValues(message, "Received").ToList();
            var ipResult = ReceivedHeaderIpExtractor.Extract(receivedHeaders, MailParsingLimits.MaxSourceIpCandidatesToExtract);
            if (ipResult.Truncated)
            {
                warnings.Add(new ParseWarning("SourceIpCandidatesTruncated", $"送信元IP候補が上限({MailParsingLimits.MaxSourceIpCandidatesToExtract}件)を超えたため、一部のみ保持しました。", ParseWarningSeverity.Info, "SourceIpCandidates", true));
            }

            // 複数値は区切り文字「|」で連結する。
            var authenticationResultsValues = GetHeaderValues(message, "Authentication-Results").ToList();
            // The joined string makes the regexes below take the leftmost match across all
            // headers. With headers "spf=pass" and then "spf=fail", SpfResult is "pass". With no
            // header the value is null, and both extractors return three nulls.
            var authenticationResults = authenticationResultsValues.Count > 0 ? string.Join(" | ", authenticationResultsValues) : null;
            // Verdicts are lowercased, and IgnoreCase lets the keyword match in any case, so
            // "SPF=Pass" yields "pass".
            var (spf, dkim, dmarc) = ExtractSpfDkimDmarc(authenticationResults);
            var (spfMailFromDomain, dkimSignatureDomain, dmarcHeaderFromDomain) = ExtractAuthDomains(authenticationResults);

            var xMailer = GetHeaderValues(message, "X-Mailer").FirstOrDefault();
            var userAgent = GetHeaderValues(message, "User-Agent").FirstOrDefault();
            var serverSpam = ExtractServerSpamHeaders(message);

            string? textBody = null;
            var htmlBodyExists = false;
            string? htmlBody = null;
            // TextBody is read before HtmlBody, so if HtmlBody throws, the text body is kept. The
            // single warning names TextBody in either case.
            try
            {
                textBody = message.TextBody;
                htmlBody = message.HtmlBody;
                // htmlBodyExists reflects the untruncated HTML, so it stays true after the cut
                // below.
                htmlBodyExists = !string.IsNullOrEmpty(htmlBody);
            }
            catch (Exception ex)
            {
                warnings.Add(new ParseWarning("BodyExtractionFailed", $"本文の取得に失敗しました: {ex.Message}", ParseWarningSeverity.Warning, "TextBody"));
            }

            const int maxBodyChars = MailParsingLimits.MaxBodyCharsToAnalyze;
            if (htmlBody is { Length: > 0 } && htmlBody.Length > maxBodyChars)
            {
                warnings.Add(new ParseWarning("HtmlBodyTruncated", $"HTML本文が上限({maxBodyChars:N0}文字)を超えたため、解析対象を先頭部分に切り詰めました。以降のURL抽出等は不完全な場合があります。", ParseWarningSeverity.Info, "ExtractedUrls", true));
                // The slice keeps characters 0 to maxBodyChars - 1. The HTML is cut before tag
                // stripping, so any derived text comes from the shortened HTML.
                htmlBody = htmlBody[..maxBodyChars];
            }

            // Recorded before the HTML fallback so that URL extraction can tell text from MIME
            // apart from text derived from HTML.
            var textBodyFromMime = !string.IsNullOrEmpty(textBody);
            // text/plain本文が空の場合はHTML本文からプレーンテキストを導出する.
            if (string.IsNullOrEmpty(textBody) && htmlBodyExists)
            {
                // htmlBodyExists guarantees a non-empty htmlBody here, which the null-forgiving
                // operator relies on.
                textBody = HtmlTextUtility.StripTags(htmlBody!);
            }

            // 上限はHTML本文と同じ500_000文字とし、超えた場合は先頭500_000文字へ切り詰める。
            if (textBody is { Length: > 0 } && textBody.Length > maxBodyChars)
            {
                // The cap is applied after the HTML fallback, so derived text is capped too.
                warnings.Add(new ParseWarning("BodyTruncated", $"本文が上限({maxBodyChars:N0}文字)を超えたため、解析対象を先頭部分に切り詰めました。", ParseWarningSeverity.Info, "TextBody", true));
                textBody = textBody[..maxBodyChars];
            }

            // HTML-derived text is not passed as text, so an HTML-only message contributes URLs
            // through the HTML argument alone. The limit is passed in, and the result reports
            // truncation and regex timeout separately.
            var urlExtractResult = UrlExtractor.Extract(htmlBody, textBodyFromMime ? textBody : null, MailParsingLimits.MaxUrlsToExtract);
            if (urlExtractResult.Truncated)
            {
                warnings.Add(new ParseWarning("UrlListTruncated", $"検出したURLが上限({MailParsingLimits.MaxUrlsToExtract}件)を超えたため、一部のみ保持しました。", ParseWarningSeverity.Info, "ExtractedUrls", true));
            }

            if (urlExtractResult.RegexTimedOut)
            {
                warnings.Add(new ParseWarning("UrlExtractionTimeout", "URL抽出処理がタイムアウトしました(異常に複雑な本文の可能性があります)。抽出結果は不完全な場合があります。", ParseWarningSeverity.Warning, "ExtractedUrls"));
            }

            // Each URL that ExtractDomains could not interpret comes back in invalidUrls and gets
            // its own Info warning quoting the value.
            var (extractedDomainsList, invalidUrls) = UrlExtractor.ExtractDomains(urlExtractResult.Urls);

            foreach (var invalidUrl in invalidUrls)
            {
                warnings.Add(new ParseWarning("InvalidUrlFormat", $"URLとして解釈できない値をスキップしました: {invalidUrl}", ParseWarningSeverity.Info, "ExtractedDomains"));
            }

            // 失敗時は取得不可として扱い、解析は中断しない(ParseWarningにはしない)。
            ContentFingerprint? contentFingerprint = null;
            // Starts empty so that if Compute throws, every attachment later gets a null hash from
            // GetValueOrDefault.
            IReadOnlyDictionary<MimeEntity, string> attachmentSha256 = new Dictionary<MimeEntity, string>();
            try
            {
                // The third argument repeats Read's depth-limit test by walking the tree again.
                // The second argument is passed as null.
                var fingerprintResult = EmlContentFingerprint.Compute(message, null, ComputeMaxMimeDepth(message.Body) >= MailParsingLimits.MaxMimeDepth);
                contentFingerprint = fingerprintResult.Fingerprint;
                attachmentSha256 = fingerprintResult.PartSha256;
            }
            catch (Exception)
            {
                // フィンガープリント算出に失敗してもメール本体の解析は継続する。
            }

            var attachments = ExtractAttachments(message, warnings, attachmentSha256);

            // A Return-Path of "<>" trims to an empty string and is stored as null, the same as an
            // absent header.
            return new CommonMailData
            {
                SourceFilePath = filePath,
                SourceFileName = fileName,
                RawFileSha256 = sha256,
                SourceFormat = "eml",
                DisplayName = displayName,
                FromAddress = fromAddress,
                ReplyTo = replyTo,
                ReturnPath = string.IsNullOrWhiteSpace(returnPath) ? null : returnPath,
                Subject = message.Subject,
                Date = date,
                MessageId = message.MessageId,
                ReceivedHeaders = receivedHeaders,
                SourceIpCandidates = ipResult.Candidates,
                AuthenticationResults = authenticationResults,
                SpfResult = spf,
                DkimResult = dkim,
                DmarcResult = dmarc,
                SpfMailFromDomain = spfMailFromDomain,
                DkimSignatureDomain = dkimSignatureDomain,
                DmarcHeaderFromDomain = dmarcHeaderFromDomain,
                ToAddresses = toAddresses,
                CcAddresses = ccAddresses,
                XMailer = xMailer,
                UserAgent = userAgent,
                ServerSpam = serverSpam,
                TextBody = textBody,
                HtmlBodyExists = htmlBodyExists,
                ExtractedUrls = urlExtractResult.Urls,
                ExtractedDomains = extractedDomainsList,
                Attachments = attachments,
                ContentFingerprint = contentFingerprint,
                ParseWarnings = warnings,
            };
        }

        /// <summary>
        /// X-Spam-Flag / X-Spam-Status ヘッダーから値を抜き出す(改行を除去し、長さと件数に上限を設ける)。
        /// </summary>
        private static ServerSpamHeaders ExtractServerSpamHeaders(MimeMessage message)
        {
            // Each value has CR and LF turned into spaces and is trimmed. Empty values are
            // dropped, each value is cut to 500 characters, and only the first five survive. Empty
            // values do not count toward the five, so "Yes\r\n" becomes "Yes" and six non-empty
            // headers keep five.
            static List<string> Collect(IEnumerable<string> values) => values
                .Select(v => (v ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim())
                .Where(v => v.Length > 0)
                .Select(v => v.Length > 500 ? v[..500] : v)
                .Take(5)
                .ToList();

            var xSpamFlag = Collect(GetHeaderValues(message, "X-Spam-Flag"));
            var xSpamStatus = Collect(GetHeaderValues(message, "X-Spam-Status"));
            // When neither header yields a value, the shared None instance is returned instead of
            // two empty lists.
            return xSpamFlag.Count == 0 && xSpamStatus.Count == 0
                ? ServerSpamHeaders.None
                : new ServerSpamHeaders(xSpamFlag, xSpamStatus);
        }

        private static List<AttachmentInfo> ExtractAttachments(MimeMessage message, List<ParseWarning> warnings, IReadOnlyDictionary<MimeEntity, string> attachmentSha256)
        {
            var attachments = new List<AttachmentInfo>();
            var attachmentCount = 0;
            foreach (var attachment in message.Attachments)
            {
                attachmentCount++;
                // The counter increments before the test. With a limit of 2, the third attachment
                // adds the warning and ends the loop, while exactly two attachments give no
                // warning.
                if (attachmentCount > MailParsingLimits.MaxAttachmentsToInspect)
                {
                    warnings.Add(new ParseWarning("AttachmentCountTruncated", $"添付ファイル数が上限({MailParsingLimits.MaxAttachmentsToInspect}件)を超えたため、以降のメタデータ取得を打ち切りました。", ParseWarningSeverity.Warning, "Attachments"));
                    break;
                }

                // The Content-Disposition filename takes precedence, the Content-Type name
                // parameter is the fallback, and both may be null.
                var fileName = attachment.ContentDisposition?.FileName ?? attachment.ContentType?.Name;
                var contentType = attachment.ContentType?.MimeType;

                // サイズはデコード後のバイト数を計測する(デコード結果自体は保持しない)。
                long? sizeBytes = null;
                try
                {
                    // Only a MimePart with content is measured; other entities keep a null size.
                    // DecodeTo writes decoded bytes into the counting stream, so the size reflects
                    // decoded content. For example, 8 base64 characters decode to 6 bytes.
                    if (attachment is MimePart part && part.Content is not null)
                    {
                        var counter = new CountingStream();
                        part.Content.DecodeTo(counter);
                        sizeBytes = counter.BytesWritten;
                    }
                }
                catch (Exception ex)
                {
                    // A failed measurement still adds the attachment entry, with a null size.
                    warnings.Add(new ParseWarning("AttachmentSizeUnavailable", "添付ファイル(" + (fileName ?? "不明") + ")のサイズ取得に失敗しました: " + ex.Message, ParseWarningSeverity.Info, "Attachments"));
                }

                // The hash comes from the fingerprint's per-part map, looked up by the same
                // MimeEntity instance, and is null when the part is not in the map.
                attachments.Add(new AttachmentInfo(
                    fileName,
                    contentType,
                    sizeBytes,
                    attachment.ContentDisposition?.Disposition,
                    attachmentSha256.GetValueOrDefault(attachment)));
            }

            return attachments;
        }

        /// <summary>
        /// Lazy and case-insensitive on the field name, yielding values in header order. Each call
        /// rescans every header.
        /// </summary>
        private static IEnumerable<string> GetHeaderValues(MimeMessage message, string headerName)
            => message.Headers.Where(h => string.Equals(h.Field, headerName, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value);

        private static List<MailAddressInfo> ExtractAddresses(InternetAddressList list, string targetFieldName, List<ParseWarning> warnings)
        {
            var result = new List<MailAddressInfo>();
            var truncated = false;
            foreach (var mailbox in list.Mailboxes)
            {
                // The test runs before adding, so truncated is set only when a mailbox beyond the
                // limit exists. With a limit of 2, two recipients give no warning and a third sets
                // the flag.
                if (result.Count >= MailParsingLimits.MaxRecipientsToExtract)
                {
                    truncated = true;
                    break;
                }

                // Blank names and addresses are stored as null rather than as whitespace.
                var name = string.IsNullOrWhiteSpace(mailbox.Name) ? null : mailbox.Name;
                var address = string.IsNullOrWhiteSpace(mailbox.Address) ? null : mailbox.Address;
                result.Add(new MailAddressInfo(name, address));
            }

            if (truncated)
            {
                warnings.Add(new ParseWarning("RecipientsTruncated", $"{targetFieldName}が上限({MailParsingLimits.MaxRecipientsToExtract}件)を超えたため、一部のみ保持しました。", ParseWarningSeverity.Info, targetFieldName, true));
            }

            return result;
        }

        /// <summary>
        /// Each verdict is the first word after its keyword. A regex timeout gives three nulls with
        /// no warning, the same result as a header that lacks the keys.
        /// </summary>
        private static (string? Spf, string? Dkim, string? Dmarc) ExtractSpfDkimDmarc(string? authenticationResults)
        {
            if (string.IsNullOrEmpty(authenticationResults))
            {
                return (null, null, null);
            }

            try
            {
                var spfMatch = SpfPattern.Match(authenticationResults);
                var dkimMatch = DkimPattern.Match(authenticationResults);
                var dmarcMatch = DmarcPattern.Match(authenticationResults);

                return (
                    spfMatch.Success ? spfMatch.Groups[1].Value.ToLowerInvariant() : null,
                    dkimMatch.Success ? dkimMatch.Groups[1].Value.ToLowerInvariant() : null,
                    dmarcMatch.Success ? dmarcMatch.Groups[1].Value.ToLowerInvariant() : null);
            }
            catch (RegexMatchTimeoutException)
            {
                return (null, null, null);
            }
        }

        /// <summary>
        /// Authentication-Results ヘッダーから SPF/DKIM/DMARC のドメイン情報を抜き出す。
        /// </summary>
        private static (string? SpfMailFromDomain, string? DkimSignatureDomain, string? DmarcHeaderFromDomain) ExtractAuthDomains(string? authenticationResults)
        {
            if (string.IsNullOrEmpty(authenticationResults))
            {
                return (null, null, null);
            }

            try
            {
                // SpfPattern is used here only to find where the first spf= sits, and
                // SpfMailFromDomainParser reads the domain starting at that index. The DKIM and
                // DMARC domains lose leading and trailing dots and are lowercased, so
                // "header.d=Mail.Example.COM." gives "mail.example.com".
                var spfMatch = SpfPattern.Match(authenticationResults);
                var dkimHeaderDMatch = DkimHeaderDPattern.Match(authenticationResults);
                var dmarcHeaderFromMatch = DmarcHeaderFromPattern.Match(authenticationResults);

                return (
                    spfMatch.Success ? SpfMailFromDomainParser.Extract(authenticationResults, spfMatch.Index) : null,
                    dkimHeaderDMatch.Success ? dkimHeaderDMatch.Groups[1].Value.Trim('.').ToLowerInvariant() : null,
                    dmarcHeaderFromMatch.Success ? dmarcHeaderFromMatch.Groups[1].Value.Trim('.').ToLowerInvariant() : null);
            }
            catch (RegexMatchTimeoutException)
            {
                return (null, null, null);
            }
        }
    }
}
