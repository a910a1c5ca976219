/*
 * Loads the own-company profile from a JSON file. A missing, unreadable or malformed file does not
 * stop analysis: the loader returns an empty profile with a status and a message for the user.
 * Read and parse errors are also written to the trace log.
 */
using System.Diagnostics;
using System.Text.Json;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Profiles;

public static class OwnCompanyProfileLoader
{
    /// <summary>
    /// Property matching ignores case, so the casing of JSON keys need not match the model.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public static ProfileLoadResult<OwnCompanyProfile> Load(string filePath)
    {
        // A missing file gets its own FileNotFound status and is not logged as an error.
        if (!File.Exists(filePath))
        {
            return new ProfileLoadResult<OwnCompanyProfile>(
                ProfileLoadStatus.FileNotFound,
                new OwnCompanyProfile(),
                $"自社情報ファイルが見つかりません({filePath})。登録なしとして解析を続行します。");
        }

        string json;
        // Only IO and access errors are caught here, and they are reported as ParseError. The
        // caller can tell them apart from bad JSON only by the message.
        try
        {
            json = File.ReadAllText(filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.TraceError($"[OwnCompanyProfileLoader] ファイル読み込みに失敗しました({filePath}): {ex}");
            return new ProfileLoadResult<OwnCompanyProfile>(
                ProfileLoadStatus.ParseError,
                new OwnCompanyProfile(),
                "自社情報ファイルの読み込みに失敗しました。登録なしとして解析を続行します。");
        }

        try
        {
            var profile = JsonSerializer.Deserialize<OwnCompanyProfile>(json, Options);
            // Deserialize returns null when the document is the literal null. That case still
            // counts as Loaded and gives an empty profile.
            return new ProfileLoadResult<OwnCompanyProfile>(
                ProfileLoadStatus.Loaded,
                profile ?? new OwnCompanyProfile(),
                null);
        }
        catch (JsonException ex)
        {
            Trace.TraceError($"[OwnCompanyProfileLoader] JSON解析に失敗しました({filePath}): {ex}");
            return new ProfileLoadResult<OwnCompanyProfile>(
                ProfileLoadStatus.ParseError,
                new OwnCompanyProfile(),
                $"自社情報ファイルの形式が不正です({filePath})。登録なしとして解析を続行します。詳細はログを確認してください。");
        }
    }
}
