/*
 * Keeps one consent record as a small JSON file. Load reads at most a bounded number of bytes and
 * decodes them as strict UTF-8. It then parses the JSON with a depth limit and checks each field,
 * reporting Missing, Unreadable, Corrupt or Valid. Save writes to a uniquely named temporary file
 * in the target folder and moves it over the target. It then runs an optional callback and reads
 * the file back through Load to confirm it equals the record. A step variable tracks the current
 * phase so that a caught exception is reported against that phase.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace MailAnalyzer.Core.Terms;

public sealed class TermsConsentStoreHooks
{
    /// <summary>
    /// Called with the target path right after the move succeeds and before verification.
    /// </summary>
    public Action<string>? AfterReplace { get; init; }
}

public sealed class TermsConsentStore
{
    /// <summary>
    /// 4096 bytes. A larger file is treated as corrupt and is not parsed.
    /// </summary>
    public const int MaxFileBytes = 4 * 1024;
    public const string TempFileSuffix = ".tmp";
    private readonly string _path;
    private readonly TermsConsentStoreHooks? _hooks;

    public TermsConsentStore(string path, TermsConsentStoreHooks? hooks = null)
    {
        _path = string.IsNullOrWhiteSpace(path)
            ? throw new ArgumentException("保存先のパスが指定されていません。", nameof(path))
            : path;
        _hooks = hooks;
    }

    public string FilePath => _path;

    public TermsConsentLoadResult Load()
    {
        byte[] bytes;
        try
        {
            var info = new FileInfo(_path);
            if (info.Exists is false)
            {
                return new TermsConsentLoadResult(TermsConsentLoadStatus.Missing, null, null);
            }

            // These checks use file metadata before opening the file. The read below checks again,
            // because the file is opened with FileShare.ReadWrite and can change in between.
            if (info.Length == 0)
            {
                return Corrupt("同意情報が空です。");
            }

            if (info.Length > MaxFileBytes)
            {
                return Corrupt("同意情報が大きすぎます。");
            }

            using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // One byte of slack shows an oversized file. For example, a file that grows to 5000
            // bytes after the metadata check stops the loop at 4097 bytes, and total > 4096
            // rejects it.
            var buffer = new byte[MaxFileBytes + 1];
            var total = 0;
            int read;
            // Read may return fewer bytes than requested, so the loop continues until the buffer
            // is full or Read returns 0 at end of file.
            while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
            {
                total += read;
            }

            if (total == 0)
            {
                return Corrupt("同意情報が空です。");
            }

            if (total > MaxFileBytes)
            {
                return Corrupt("同意情報が大きすぎます。");
            }

            bytes = buffer.AsSpan(0, total).ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return new TermsConsentLoadResult(
                TermsConsentLoadStatus.Unreadable,
                null,
                $"同意情報を読み込めません({exception.GetType().Name})。");
        }

        JsonDocument document;
        try
        {
            // With throwOnInvalidBytes set, malformed UTF-8 raises DecoderFallbackException, which
            // the catch below turns into Corrupt.
            var text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(bytes);
            // The expected flat object needs only a depth of 1. Deeper nesting throws
            // JsonException and is reported as Corrupt.
            document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 4 });
        }
        catch (Exception exception) when (exception is JsonException or DecoderFallbackException
            or ArgumentException or InvalidOperationException)
        {
            return Corrupt("同意情報の形式が正しくありません。");
        }

        // The document is disposed after Parse. The record holds only strings and values copied
        // out of it.
        using (document)
        {
            return Parse(document.RootElement);
        }
    }

    /// <summary>
    /// Fields are checked in a fixed order, and the first failure returns Corrupt with a message
    /// for that field. Properties not named here are ignored.
    /// </summary>
    private static TermsConsentLoadResult Parse(JsonElement root)
    {
        if (root.ValueKind is not JsonValueKind.Object)
        {
            return Corrupt("同意情報の形式が正しくありません。");
        }

        // Only the exact integer 1 passes. For example, 2 fails the equality test and 1.5 fails
        // TryGetInt32.
        if (root.TryGetProperty("schemaVersion", out var schemaProperty) is false ||
            schemaProperty.ValueKind is not JsonValueKind.Number ||
            schemaProperty.TryGetInt32(out var schemaVersion) is false ||
            schemaVersion is not TermsConsentRecord.CurrentSchemaVersion)
        {
            return Corrupt("同意情報のschemaVersionが正しくありません。");
        }

        // Only a JSON literal true is accepted. A stored false counts as Corrupt, not as Missing.
        if (root.TryGetProperty("termsAccepted", out var acceptedProperty) is false ||
            acceptedProperty.ValueKind is not JsonValueKind.True)
        {
            return Corrupt("同意済みの状態になっていません。");
        }

        if (root.TryGetProperty("termsVersion", out var versionProperty) is false ||
            versionProperty.ValueKind is not JsonValueKind.String ||
            TermsVersion.TryParse(versionProperty.GetString(), out var termsVersion) is false)
        {
            return Corrupt("規約バージョンが正しくありません。");
        }

        if (root.TryGetProperty("termsSha256", out var hashProperty) is false ||
            hashProperty.ValueKind is not JsonValueKind.String ||
            TermsDocument.IsValidSha256(hashProperty.GetString()) is false)
        {
            return Corrupt("規約本文のハッシュが正しくありません。");
        }

        if (root.TryGetProperty("acceptedAtUtc", out var acceptedAtProperty) is false ||
            acceptedAtProperty.ValueKind is not JsonValueKind.String)
        {
            return Corrupt("同意日時が正しくありません。");
        }

        var acceptedAtText = acceptedAtProperty.GetString();
        // The text must end in Z and parse to a zero offset. A value ending in +09:00 parses, but
        // it fails the Z check.
        if (acceptedAtText is null ||
            acceptedAtText.EndsWith('Z') is false ||
            DateTimeOffset.TryParse(
                acceptedAtText,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var acceptedAt) is false ||
            acceptedAt.Offset != TimeSpan.Zero)
        {
            return Corrupt("同意日時が正しくありません(UTCで記録されている必要があります)。");
        }

        var record = new TermsConsentRecord(
            schemaVersion,
            true,
            termsVersion,
            hashProperty.GetString()!,
            acceptedAt);
        return new TermsConsentLoadResult(TermsConsentLoadStatus.Valid, record, null);
    }

    private static TermsConsentLoadResult Corrupt(string message) =>
        new(TermsConsentLoadStatus.Corrupt, null, message);

    public TermsConsentSaveResult Save(TermsConsentRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        string? temporaryPath = null;
        // Starting at Directory means exceptions from GetFullPath or CreateDirectory are reported
        // as a folder failure.
        var step = TermsConsentSaveFailure.Directory;
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
            // GetDirectoryName gives null or empty for a root path, so there is no folder to write
            // into.
            if (string.IsNullOrEmpty(directory))
            {
                return TermsConsentSaveResult.Fail(
                    TermsConsentSaveFailure.Directory,
                    "保存先のフォルダを決められません。",
                    _path);
            }

            Directory.CreateDirectory(directory);

            step = TermsConsentSaveFailure.Write;
            var payload = record.ToUtf8Json();
            // The name is the target's file name, a dot, 32 hex digits from a new Guid, and .tmp.
            // Placing it in the same folder lets the move replace the target in one rename.
            temporaryPath = Path.Combine(
                directory,
                $"{Path.GetFileName(_path)}.{Guid.NewGuid():N}{TempFileSuffix}");
            // CreateNew throws if the name already exists, so an existing file is never
            // overwritten.
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(payload, 0, payload.Length);
                // flushToDisk asks the OS to write the bytes to the device before the rename, so
                // the replaced file is not left empty if the system stops.
                stream.Flush(flushToDisk: true);
            }

            step = TermsConsentSaveFailure.Replace;
            File.Move(temporaryPath, _path, overwrite: true);
            // Once the move succeeds, the temporary name no longer exists, so clearing it keeps
            // finally from trying to delete it.
            temporaryPath = null;
            // The step is still Replace here, so an I/O-type exception from the callback is
            // reported as a Replace failure. Other exception types leave Save.
            _hooks?.AfterReplace?.Invoke(_path);

            step = TermsConsentSaveFailure.Verify;
            // Load catches its own read errors, so a failed verification shows up as a status
            // other than Valid or a record that is not equal, not as an exception.
            var reloaded = Load();
            if (reloaded.Status is not TermsConsentLoadStatus.Valid || reloaded.Record != record)
            {
                return TermsConsentSaveResult.Fail(
                    TermsConsentSaveFailure.Verify,
                    "保存後に読み戻した内容が、保存した内容と一致しません。",
                    _path);
            }

            return TermsConsentSaveResult.Success(_path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return TermsConsentSaveResult.Fail(
                step,
                $"同意情報を保存できません({exception.GetType().Name})。",
                _path);
        }
        finally
        {
            // A temporary file remains only when writing or moving failed. The delete runs on both
            // returns and exceptions.
            if (temporaryPath is not null)
            {
                try
                {
                    File.Delete(temporaryPath);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // 補足: 一時ファイルが残っても正本の読み込み結果は変わらない。失敗はそのまま返す
                }
            }
        }
    }
}
