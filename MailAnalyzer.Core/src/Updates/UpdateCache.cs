/*
 * Keeps one update record in a small JSON file and reads it back. TrySave wraps already-validated
 * update JSON as a string beside a cache version and an ISO 8601 check time. It writes the result
 * to a uniquely named temp file in the target directory, then moves that file over the target.
 * Load caps the size, decodes strict UTF-8, checks the version and timestamp, and re-validates the
 * embedded JSON through UpdateInfoValidator. Load returns null on any mismatch or on the listed
 * I/O, parse or access errors, and both methods work only on the path given to the constructor.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace MailAnalyzer.Core.Updates;

public sealed class UpdateCache
{
    /// <summary>
    /// Load rejects any file whose cacheVersion differs, so raising this value makes every existing
    /// cache file read as empty.
    /// </summary>
    public const int CacheVersion = 1;
    public const string FileName = "update-cache.json";
    /// <summary>
    /// 64 * 1024 = 65,536 bytes; this limit applies both to the file Load reads and to the payload
    /// TrySave writes.
    /// </summary>
    public const int MaxFileBytes = 64 * 1024;

    private readonly string _path;

    public UpdateCache(string path)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
    }

    /// <summary>
    /// Falls back to a "data" folder under the application base directory when the local
    /// application data folder resolves to an empty string.
    /// </summary>
    public static string DefaultPath
    {
        get
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string root = string.IsNullOrEmpty(localAppData)
                ? Path.Combine(AppContext.BaseDirectory, "data")
                : Path.Combine(localAppData, "MailAnalyzer");
            return Path.Combine(root, FileName);
        }
    }

    public string FilePath => _path;

    public CachedUpdate Load()
    {
        try
        {
            FileInfo fi = new FileInfo(_path);
            // This early check skips opening missing, empty or oversized files, but the file can
            // change before it is opened, so the read below checks the size again.
            if (!fi.Exists || fi.Length == 0 || fi.Length > MaxFileBytes)
            {
                return null;
            }

            byte[] bytes;
            // FileShare.ReadWrite lets the read proceed while another handle has the file open for
            // writing.
            using (FileStream fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The buffer is one byte longer than the limit, so a file that grew after the
                // FileInfo check is detected. For example, 65,537 bytes read gives total > 65,536,
                // and Load returns null.
                bytes = new byte[MaxFileBytes + 1];
                int total = 0;
                int read;
                // Read can return fewer bytes than requested, so the loop continues until the
                // buffer is full or the stream reports end.
                while (total < bytes.Length && (read = fs.Read(bytes, total, bytes.Length - total)) > 0)
                {
                    total += read;
                }

                if (total == 0 || total > MaxFileBytes)
                {
                    return null;
                }

                // Trims the buffer to the bytes actually read, so decoding never sees the unused
                // zero tail.
                Array.Resize(ref bytes, total);
            }

            // throwOnInvalidBytes is true, so malformed UTF-8 throws DecoderFallbackException,
            // which the filter below turns into null.
            string text = new UTF8Encoding(false, true).GetString(bytes);

            using JsonDocument doc = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 4 });
            // The parse above allows 4 levels of nesting; the cache format is a flat object
            // holding the update data as a string, so deeper input throws JsonException and yields
            // null.
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Needs an integer equal to CacheVersion: 2 fails the comparison, and 1.5 fails
            // TryGetInt32.
            if (!root.TryGetProperty("cacheVersion", out JsonElement verEl)
                || verEl.ValueKind != JsonValueKind.Number
                || !verEl.TryGetInt32(out int ver)
                || ver != CacheVersion)
            {
                return null;
            }

            if (!root.TryGetProperty("lastCheckedAtUtc", out JsonElement checkedEl)
                || checkedEl.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // AssumeUniversal treats a timestamp without an offset as UTC; TrySave writes the "O"
            // form of a UTC time, which parses back unchanged.
            if (!DateTimeOffset.TryParse(
                    checkedEl.GetString(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.RoundtripKind,
                    out DateTimeOffset checkedAt))
            {
                return null;
            }

            if (!root.TryGetProperty("updateInfoJson", out JsonElement infoEl)
                || infoEl.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            string infoJson = infoEl.GetString();
            // The embedded JSON is validated again on every load, so cached data must meet the
            // same rules as freshly fetched data.
            UpdateInfoValidationResult validated = UpdateInfoValidator.Validate(infoJson);
            if (!validated.IsValid)
            {
                return null;
            }

            // RawJson keeps the exact string read from the file, while Info is the validator's
            // parsed form of it.
            return new CachedUpdate(checkedAt.ToUniversalTime(), validated.Info, infoJson);
        }
        catch (Exception ex) when (
            ex is IOException
            || ex is UnauthorizedAccessException
            || ex is JsonException
            || ex is DecoderFallbackException
            || ex is ArgumentException
            || ex is InvalidOperationException
            || ex is NotSupportedException
            || ex is System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Stores validatedJson without checking it, so callers validate it first; returns false
    /// instead of throwing for the listed errors.
    /// </summary>
    public bool TrySave(string validatedJson, DateTimeOffset checkedAt)
    {
        string tempPath = null;
        try
        {
            string dir = Path.GetDirectoryName(_path);
            // A bare file name with no directory part yields an empty directory, so nothing is
            // written.
            if (string.IsNullOrEmpty(dir))
            {
                return false;
            }

            Directory.CreateDirectory(dir);

            // The update JSON goes in as a string value rather than a nested object, so Load gets
            // back the exact text via GetString and hands it to the validator.
            Dictionary<string, object> doc = new Dictionary<string, object>
            {
                ["cacheVersion"] = CacheVersion,
                ["lastCheckedAtUtc"] = checkedAt.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
                ["updateInfoJson"] = validatedJson,
            };

            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(doc);
            // Mirrors Load's size limit, so any file saved here can be loaded again.
            if (payload.Length > MaxFileBytes)
            {
                return false;
            }

            // The random GUID suffix plus FileMode.CreateNew means the write fails rather than
            // reusing a temp file that already exists.
            string fileName = FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
            tempPath = Path.Combine(dir, fileName);
            using (FileStream fs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                fs.Write(payload, 0, payload.Length);
            }

            // The target is replaced only after the full payload is in the temp file, so this
            // method never leaves a partial payload at _path.
            File.Move(tempPath, _path, overwrite: true);
            // Clearing tempPath tells the finally block that there is no leftover temp file to
            // remove.
            tempPath = null;
            return true;
        }
        catch (Exception ex) when (
            ex is IOException
            || ex is UnauthorizedAccessException
            || ex is ArgumentException
            || ex is NotSupportedException
            || ex is System.Security.SecurityException
            || ex is JsonException)
        {
            return false;
        }
        finally
        {
            // Removes the temp file after any failure that happened once it was set, including
            // uncaught exceptions; delete errors are ignored so they don't replace the original
            // outcome.
            if (tempPath != null)
            {
                try { File.Delete(tempPath); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
