/*
 * Parses and validates an update-information JSON document and returns either an UpdateInfo or a
 * list of error messages. Validate wraps ValidateCore and turns parsing, format and regex-timeout
 * exceptions into one generic failure. ValidateCore rejects blank or oversized text, parses with
 * tight options, refuses non-objects, too many properties and duplicate names, and returns early
 * with every missing required field listed. It then runs one reader per field. Each reader adds a
 * message and returns null on failure, so all field errors are reported together and the result is
 * built only when the list stays empty.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MailAnalyzer.Core.Updates;

/// <summary>
/// 更新情報JSONの厳格なバリデーター。壊れた入力を警告なしで通さないことを最優先とする。
/// </summary>
public static class UpdateInfoValidator
{
    public const int SupportedSchemaVersion = 1;
    /// <summary>
    /// Measured in UTF-16 chars (16384) before parsing, which bounds the work JsonDocument does.
    /// </summary>
    public const int MaxJsonLength = 16 * 1024;
    public const int MaxTitleLength = 60;
    public const int MaxMessageLength = 300;
    public const int MaxUrlLength = 200;
    public const int MaxZipFileNameLength = 100;
    /// <summary>
    /// Checked before each add, so the 33rd property fails.
    /// </summary>
    private const int MaxProperties = 32;
    public const string AllowedHost = "mailcheck.example";

    /// <summary>
    /// A name must start with an ASCII letter or digit and end in ".zip". \z rejects a trailing
    /// newline that $ would allow.
    /// </summary>
    private static readonly Regex ZipNamePattern = new(
        @"^[A-Za-z0-9][A-Za-z0-9._-]*\.zip\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    private static readonly Regex Sha256Pattern = new(
        @"^[0-9a-fA-F]{64}\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// Depth 4 is ample for the flat object expected. Trailing commas and comments make parsing
    /// throw, which Validate reports as a generic failure.
    /// </summary>
    private static readonly JsonDocumentOptions ParseOptions = new()
    {
        MaxDepth = 4,
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow
    };

    private static readonly string[] RequiredFields =
    [
        "schemaVersion",
        "latestVersion",
        "minimumSupportedVersion",
        "importance",
        "title",
        "message",
        "downloadPageUrl",
        "zipFileName",
        "sha256",
        "publishedAt"
    ];

    public static UpdateInfoValidationResult Validate(string json)
    {
        try
        {
            return ValidateCore(json);
        }
        catch (Exception exception) when (
            exception is JsonException
            or InvalidOperationException
            or ArgumentException
            or FormatException
            or OverflowException
            or RegexMatchTimeoutException)
        {
            // Every caught exception gets the same message, so the specific cause of a parse
            // failure is not reported.
            return Fail("更新情報を解析できませんでした。");
        }
    }

    private static UpdateInfoValidationResult ValidateCore(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Fail("更新情報が空です。");
        }

        if (json.Length > MaxJsonLength)
        {
            return Fail("更新情報が大きすぎます。");
        }

        using var document = JsonDocument.Parse(json, ParseOptions);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return Fail("更新情報はJSONオブジェクトである必要があります。");
        }

        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            if (fields.Count >= MaxProperties)
            {
                return Fail("項目数が多すぎます。");
            }

            // JsonDocument keeps repeated names and enumerates each one, so duplicates are caught
            // here rather than one value being taken silently.
            if (!fields.TryAdd(property.Name, property.Value))
            {
                return Fail($"項目が重複しています: {property.Name}");
            }
        }

        var errors = new List<string>();

        foreach (var name in RequiredFields)
        {
            if (!fields.ContainsKey(name))
            {
                errors.Add($"必須項目がありません: {name}");
            }
        }

        // Missing fields stop validation here because the readers below index the dictionary
        // directly and would throw for absent keys.
        if (errors.Count > 0)
        {
            return UpdateInfoValidationResult.Failure(errors);
        }

        // schemaVersion: 非対応は明示エラー。
        var schemaVersion = 0;
        // Only a JSON number that fits in Int32 and equals SupportedSchemaVersion is accepted. A
        // string "1" or a fractional value such as 1.5 fails.
        if (fields["schemaVersion"].ValueKind == JsonValueKind.Number
            && fields["schemaVersion"].TryGetInt32(out schemaVersion)
            && schemaVersion == SupportedSchemaVersion)
        {
            // ok
        }
        else
        {
            errors.Add($"未対応のschemaVersionです(対応: {SupportedSchemaVersion})。");
        }

        var latest = ReadVersion(fields, "latestVersion", errors);
        var minimum = ReadVersion(fields, "minimumSupportedVersion", errors);
        // The two versions are compared only when both parsed, so a malformed version yields one
        // error, not two.
        if (latest != null && minimum != null && minimum > latest)
        {
            errors.Add("minimumSupportedVersionがlatestVersionより新しくなっています。");
        }

        var importance = ReadImportance(fields["importance"], errors);
        var title = ReadText(fields, "title", MaxTitleLength, errors);
        var message = ReadText(fields, "message", MaxMessageLength, errors);
        var downloadUrl = ReadDownloadUrl(fields["downloadPageUrl"], errors);
        var zip = ReadZipFileName(fields["zipFileName"], errors);
        var sha256 = ReadSha256(fields["sha256"], errors);
        var published = ReadDate(fields["publishedAt"], errors);

        if (errors.Count > 0)
        {
            return UpdateInfoValidationResult.Failure(errors);
        }

        // The null-forgiving operators hold because every reader adds an error whenever it returns
        // null, so an empty list means all values are set.
        return UpdateInfoValidationResult.Success(new UpdateInfo(
            schemaVersion,
            latest!,
            minimum!,
            importance!.Value,
            title!,
            message!,
            downloadUrl!,
            zip!,
            sha256!,
            published!.Value));
    }

    private static UpdateInfoValidationResult Fail(string error)
        => UpdateInfoValidationResult.Failure([error]);

    private static string? GetString(JsonElement element, string name, List<string> errors)
    {
        if (element.ValueKind != JsonValueKind.String)
        {
            errors.Add($"{name}は文字列である必要があります。");
            return null;
        }
        // For a String element, GetString does not return null, so callers can treat null as a
        // failure that has already been reported.
        return element.GetString();
    }

    private static Version? ReadVersion(Dictionary<string, JsonElement> fields, string name, List<string> errors)
    {
        var s = GetString(fields[name], name, errors);
        if (s == null)
        {
            return null;
        }
        // Delegates to UpdateVersion.TryParse, so only plain Major.Minor.Patch with no suffix is
        // accepted.
        if (!UpdateVersion.TryParse(s, out var version))
        {
            errors.Add($"{name}のバージョン形式が不正です(Major.Minor.Patch)。");
            return null;
        }
        return version;
    }

    private static UpdateImportance? ReadImportance(JsonElement element, List<string> errors)
    {
        var s = GetString(element, "importance", errors);
        if (s == null)
        {
            return null;
        }
        // Values are case-sensitive, so "Normal" is rejected. The local Fail adds the message and
        // returns null so that it fits the switch.
        return s switch
        {
            "normal" => UpdateImportance.Normal,
            "critical" => UpdateImportance.Critical,
            _ => (UpdateImportance?)Fail("importanceはnormalまたはcriticalである必要があります。", errors)
        };

        static UpdateImportance? Fail(string error, List<string> errors)
        {
            errors.Add(error);
            return null;
        }
    }

    private static string? ReadText(Dictionary<string, JsonElement> fields, string name, int maxLength, List<string> errors)
    {
        var s = GetString(fields[name], name, errors);
        if (s == null)
        {
            return null;
        }
        // Whitespace-only text is rejected. Accepted text is returned untrimmed, and its length
        // limit counts any surrounding spaces.
        if (s.Trim().Length == 0)
        {
            errors.Add($"{name}が空です。");
            return null;
        }
        if (s.Length > maxLength)
        {
            errors.Add($"{name}が長すぎます(最大{maxLength}文字)。");
            return null;
        }
        if (ContainsUnsafeChar(s))
        {
            errors.Add($"{name}に使用できない文字(制御文字など)が含まれています。");
            return null;
        }
        return s;
    }

    private static bool ContainsUnsafeChar(string text)
    {
        for (var index = 0; index < text.Length; index++)
        {
            var c = text[index];
            // A well-formed surrogate pair is skipped as a unit without a category check. A lone
            // surrogate falls through, gets category Surrogate and is rejected.
            if (char.IsHighSurrogate(c) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
            {
                index++;
                continue;
            }
            var category = char.GetUnicodeCategory(c);
            // Control covers CR, LF and tab, so titles and messages must be single-line.
            if (category is UnicodeCategory.LineSeparator
                or UnicodeCategory.ParagraphSeparator
                or UnicodeCategory.Control
                or UnicodeCategory.Format
                or UnicodeCategory.Surrogate
                or UnicodeCategory.PrivateUse
                or UnicodeCategory.OtherNotAssigned)
            {
                return true;
            }
        }
        return false;
    }

    private static Uri? ReadDownloadUrl(JsonElement element, List<string> errors)
    {
        var s = GetString(element, "downloadPageUrl", errors);
        if (s == null)
        {
            return null;
        }
        if (s.Length == 0 || s.Length > MaxUrlLength)
        {
            errors.Add("downloadPageUrlの長さが不正です。");
            return null;
        }
        // 制御文字・非ASCII・バックスラッシュは弾く(エンコード/スキーム偽装の事前封鎖)。
        foreach (var c in s)
        {
            // Only printable ASCII without space is allowed. Any char at or below 0x20, DEL and
            // above, or a backslash is rejected before Uri parsing.
            if (c <= 0x20 || c >= 0x7F || c == '\\')
            {
                errors.Add("downloadPageUrlに使用できない文字が含まれています。");
                return null;
            }
        }
        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri))
        {
            errors.Add("downloadPageUrlが不正です。");
            return null;
        }
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
        {
            errors.Add("downloadPageUrlはhttpsである必要があります。");
            return null;
        }
        // Any '@' in the raw string is rejected, even in the path, in addition to parsed user
        // info.
        if (uri.UserInfo.Length > 0 || s.Contains('@'))
        {
            errors.Add("downloadPageUrlにユーザー情報は指定できません。");
            return null;
        }
        if (!string.Equals(uri.Host, AllowedHost, StringComparison.OrdinalIgnoreCase))
        {
            errors.Add($"downloadPageUrlのホストは{AllowedHost}のみ許可されます。");
            return null;
        }
        // An explicit port equal to the https default still counts as default. Any other port,
        // such as 8443, is rejected.
        if (!uri.IsDefaultPort)
        {
            errors.Add("downloadPageUrlにポート番号は指定できません。");
            return null;
        }
        if (uri.Query.Length > 0 || uri.Fragment.Length > 0)
        {
            errors.Add("downloadPageUrlにクエリ・フラグメントは指定できません。");
            return null;
        }
        return uri;
    }

    private static string? ReadZipFileName(JsonElement element, List<string> errors)
    {
        var s = GetString(element, "zipFileName", errors);
        if (s == null)
        {
            return null;
        }
        // The ".." check rejects names such as "a..zip" that the pattern alone would allow.
        if (s.Length > MaxZipFileNameLength || !ZipNamePattern.IsMatch(s) || s.Contains("..", StringComparison.Ordinal))
        {
            errors.Add("zipFileNameが不正です(英数字・「.」「_」「-」のみの.zipファイル名)。");
            return null;
        }
        return s;
    }

    private static string? ReadSha256(JsonElement element, List<string> errors)
    {
        var s = GetString(element, "sha256", errors);
        if (s == null)
        {
            return null;
        }
        if (!Sha256Pattern.IsMatch(s))
        {
            errors.Add("sha256は64桁の16進数である必要があります。");
            return null;
        }
        // Returned lowercased, so either hex case in the JSON yields the same value.
        return s.ToLowerInvariant();
    }

    private static DateTime? ReadDate(JsonElement element, List<string> errors)
    {
        var s = GetString(element, "publishedAt", errors);
        if (s == null)
        {
            return null;
        }
        // The format is exact and the culture invariant, so single-digit months or days, a time
        // part, or a nonexistent day all fail. The result has Kind Unspecified.
        if (!DateTime.TryParseExact(s, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date))
        {
            errors.Add("publishedAtはyyyy-MM-dd形式の有効な日付である必要があります。");
            return null;
        }
        return date;
    }
}
