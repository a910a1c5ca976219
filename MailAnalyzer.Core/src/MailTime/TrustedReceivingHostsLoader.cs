/*
 * Loads the trusted receiving host list from a JSON file and returns a result with a status, a
 * host set and an optional user-facing message. A missing file, a read failure and malformed JSON
 * each return the empty host set and a message, with read and JSON failures also logged to the
 * trace. Otherwise each entry that NormalizeHostName rejects is logged as a warning before the
 * whole list is handed to TrustedReceivingHosts.
 */
using System.Diagnostics;
using System.Text.Json;
using MailAnalyzer.Core.Profiles;

namespace MailAnalyzer.Core.MailTime;

/// <summary>
/// trusted-receiving-hosts.json の読み込み口。ファイルの読み込みを行う。
/// </summary>
public static class TrustedReceivingHostsLoader
{
    /// <summary>
    /// Property names match case-insensitively, so both "trustedReceivingHosts" and
    /// "TrustedReceivingHosts" bind.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static ProfileLoadResult<TrustedReceivingHosts> Load(string filePath)
    {
        // A missing file is not an error. It yields an empty list, which disables Received
        // fallback.
        if (!File.Exists(filePath))
        {
            return new ProfileLoadResult<TrustedReceivingHosts>(
                ProfileLoadStatus.FileNotFound,
                TrustedReceivingHosts.Empty,
                "信頼済み受信サーバーの設定ファイルが見つかりません(" + filePath + ")。Receivedヘッダーからの日時補完は行いません。");
        }

        string json;
        try
        {
            json = File.ReadAllText(filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The full exception goes only to the trace log; the returned message carries no
            // detail and no path.
            Trace.TraceError($"[TrustedReceivingHostsLoader] ファイル読み込みに失敗しました({filePath}): {ex}");
            // A read failure is reported as ParseError, the same status as malformed JSON.
            return new ProfileLoadResult<TrustedReceivingHosts>(
                ProfileLoadStatus.ParseError,
                TrustedReceivingHosts.Empty,
                "信頼済み受信サーバーの設定ファイルを読み込めませんでした。Receivedヘッダーからの日時補完は行いません。");
        }

        FileModel? model;
        try
        {
            // A blank file or a missing property is loaded as an empty list, and the empty-list
            // message below is returned.
            model = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<FileModel>(json, Options);
        }
        catch (JsonException ex)
        {
            Trace.TraceError($"[TrustedReceivingHostsLoader] JSON解析に失敗しました({filePath}): {ex}");
            return new ProfileLoadResult<TrustedReceivingHosts>(
                ProfileLoadStatus.ParseError,
                TrustedReceivingHosts.Empty,
                "信頼済み受信サーバーの設定ファイルの形式が不正です(" + filePath + ")。Receivedヘッダーからの日時補完は行いません。");
        }

        // A JSON null literal deserializes to a null model and also ends up here as an empty list.
        var hosts = model?.TrustedReceivingHosts ?? new List<string>();
        // This only logs invalid entries. The constructor drops them.
        foreach (var invalid in hosts.Where(h => ReceivedHeaderParser.NormalizeHostName(h) == null))
        {
            Trace.TraceWarning("[TrustedReceivingHostsLoader] ホスト名として不正な値を無視しました: '" + invalid + "'");
        }

        var trusted = new TrustedReceivingHosts(hosts);
        return new ProfileLoadResult<TrustedReceivingHosts>(
            ProfileLoadStatus.Loaded,
            trusted,
            trusted.IsEmpty ? "信頼済み受信サーバーが登録されていません。Receivedヘッダーからの日時補完は行いません。" : null);
    }

    private sealed class FileModel
    {
        /// <summary>
        /// The only property read; other JSON properties are ignored by the serializer's default
        /// settings.
        /// </summary>
        public List<string>? TrustedReceivingHosts { get; set; }
    }
}
