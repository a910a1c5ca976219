/*
 * Loads the partner list from a JSON file, with the same outcomes as the own-company loader. A
 * missing, unreadable or malformed file gives an empty list, a status and a message, and analysis
 * continues. Read and parse errors are traced.
 */
using System.Diagnostics;
using System.Text.Json;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Profiles;

public static class PartnerProfileLoader
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public static ProfileLoadResult<IReadOnlyList<PartnerProfile>> Load(string filePath)
    {
        // If there is no file, the result is FileNotFound with an empty array, not null, so
        // callers can always enumerate Value.
        if (!File.Exists(filePath))
        {
            return new ProfileLoadResult<IReadOnlyList<PartnerProfile>>(
                ProfileLoadStatus.FileNotFound,
                Array.Empty<PartnerProfile>(),
                $"取引先情報ファイルが見つかりません({filePath})。登録なしとして解析を続行します。");
        }

        string json;
        // IO and access failures are reported as ParseError, the same status as malformed JSON.
        try
        {
            json = File.ReadAllText(filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.TraceError($"[PartnerProfileLoader] ファイル読み込みに失敗しました({filePath}): {ex}");
            return new ProfileLoadResult<IReadOnlyList<PartnerProfile>>(
                ProfileLoadStatus.ParseError,
                Array.Empty<PartnerProfile>(),
                "取引先情報ファイルの読み込みに失敗しました。登録なしとして解析を続行します。");
        }

        try
        {
            // The top level must be a JSON array. A single object throws JsonException and ends as
            // ParseError.
            var profiles = JsonSerializer.Deserialize<List<PartnerProfile>>(json, Options);
            // The cast gives both sides of ?? one type. A document that is just null yields Loaded
            // with an empty list.
            return new ProfileLoadResult<IReadOnlyList<PartnerProfile>>(
                ProfileLoadStatus.Loaded,
                (IReadOnlyList<PartnerProfile>?)profiles ?? Array.Empty<PartnerProfile>(),
                null);
        }
        catch (JsonException ex)
        {
            Trace.TraceError($"[PartnerProfileLoader] JSON解析に失敗しました({filePath}): {ex}");
            return new ProfileLoadResult<IReadOnlyList<PartnerProfile>>(
                ProfileLoadStatus.ParseError,
                Array.Empty<PartnerProfile>(),
                $"取引先情報ファイルの形式が不正です({filePath})。登録なしとして解析を続行します。詳細はログを確認してください。");
        }
    }
}
