/*
 * Decides which copy of a named configuration file the app reads, and copies it from the legacy
 * directory into the user directory the first time it is found only there. Resolve checks the user
 * path, then a per-file marker in the migration directory, then the legacy path, and only the last
 * case calls Migrate. Migrate reads the legacy bytes and writes them to a uniquely named temp file
 * in the migration directory. It validates that temp file with the spec's delegate and moves it
 * into place without overwriting. Markers and temp files share the migration directory, and
 * stale-temp cleanup only touches names made of a registered file name plus a 32-hex-digit GUID.
 * Failures fall back to the legacy path instead of stopping the app.
 */
using System.Diagnostics;
using System.Text;

namespace MailAnalyzer.Core.Profiles;

/// <summary>
/// 設定ファイルの読み込み(解決)と、旧パス(配布物内 config/)から新パス(<see cref="ProfilePaths.UserConfigDirectory"/>)への移行を担当する。
/// <para>
/// 移行方針: 旧パスにあるファイルを新パスへ*コピー*する(フェールセーフ)。旧ファイルは自動では消さない。
/// 移行するのは <see cref="ConfigFileSpecs"/> に列挙された設定ファイルのみであり、他のファイル・フォルダは一切触らない。
/// </para>
/// <para>
/// 移行完了マーカーは <c>.migration</c> 配下に置き、新パスのファイルが削除された後に再移行しないために使う。
/// </para>
/// </summary>
public sealed class ConfigFileResolver
{
	/// <summary>移行制御用の予約名(ユーザー設定保存先直下の隠しディレクトリ)。設定ファイル名として使われてはならない。</summary>
	public const string MigrationDirectoryName = ".migration";

	/// <summary>移行中の一時ファイルの拡張子。名前から自身が作成したファイルと分かるよう、ファイル名先頭は設定ファイル名(<see cref="ConfigFileSpecs"/>)を基準とする。</summary>
	public const string TempFileExtension = ".tmp";

	/// <summary>移行完了マーカーの拡張子。ファイルの存否を見るだけで、ファイル内容は解析しない。</summary>
	public const string MarkerFileExtension = ".migrated";

	/// <summary>設定JSONの読み込み上限(DoS対策)。移行時のコピーもこの上限を超えるファイルは対象外とする。</summary>
	public const long MaxConfigFileBytes = 16 * 1024 * 1024;

	/// <summary>放置された移行用一時ファイルを削除対象とする経過時間。</summary>
	public static readonly TimeSpan StaleTempAge = TimeSpan.FromHours(1);

	/// <summary>
	/// Holds the current config files, with the migration directory directly below it.
	/// </summary>
	private readonly string _userDirectory;

	private readonly string _legacyDirectory;

	/// <summary>
	/// Optional callbacks that Migrate invokes between creating the temp file and placing it; null
	/// skips both.
	/// </summary>
	private readonly ConfigMigrationHooks? _hooks;

	public ConfigFileResolver(string userDirectory, string legacyDirectory, ConfigMigrationHooks? hooks = null)
	{
		// Null directories throw here, so every later Path.Combine works on non-null values.
		_userDirectory = userDirectory ?? throw new ArgumentNullException(nameof(userDirectory));
		_legacyDirectory = legacyDirectory ?? throw new ArgumentNullException(nameof(legacyDirectory));
		_hooks = hooks;
	}

	/// <summary>本番の格納先(<see cref="ProfilePaths.UserConfigDirectory"/> と <see cref="ProfilePaths.LegacyConfigDirectory"/>)を使う。</summary>
	public static ConfigFileResolver CreateDefault() => new(ProfilePaths.UserConfigDirectory, ProfilePaths.LegacyConfigDirectory);

	public string MigrationDirectory => Path.Combine(_userDirectory, MigrationDirectoryName);

	/// <summary>
	/// 使用する設定ファイルを解決する。状態別の挙動は以下の通り。
	/// <list type="bullet">
	/// <item>新パスに存在する: 新パスを使う。旧パスにも残っていた場合は削除せず、必要であれば移行マーカーのみ作成する。</item>
	/// <item>新パスに無く移行マーカーが存在する: 設定ファイルがないものとして正常継続する(再移行しない、起動失敗にしない)。</item>
	/// <item>新パスに無く旧パスに存在する: 確認 → 検証 → 一時 → 配置。検証・コピーに失敗したら旧パスで継続し、新パスへ部分ファイルを残さない。</item>
	/// <item>どちらにも無い: 「設定未登録」でアプリ本体は正常動作する。</item>
	/// </list>
	/// この関数はアプリ本体を停止させる形では例外を投げず、最終的に使用パスを返す。
	/// </summary>
	public ConfigResolution Resolve(ConfigFileSpec spec)
	{
		ArgumentNullException.ThrowIfNull(spec);

		// spec.FileName is combined as-is with both directories, so it is expected to be a bare
		// file name.
		string userPath = Path.Combine(_userDirectory, spec.FileName);
		string legacyPath = Path.Combine(_legacyDirectory, spec.FileName);

		try
		{
			if (File.Exists(userPath))
			{
				// When both copies exist, the user copy wins, and the marker records the migration
				// so that deleting the user copy later does not trigger a re-copy.
				if (File.Exists(legacyPath))
				{
					TryWriteMarker(spec);
				}

				return new ConfigResolution(userPath, ConfigSource.User);
			}

			// 移行済みマーカーがあるのに新パスにファイルがない場合、ユーザーが意図的に削除したと扱い再移行しない。
			// (設定ファイルがないものとして正常継続する)
			if (File.Exists(MarkerPath(spec)))
			{
				return new ConfigResolution(userPath, ConfigSource.NotFound);
			}

			if (!File.Exists(legacyPath))
			{
				return new ConfigResolution(userPath, ConfigSource.NotFound);
			}

			return Migrate(spec, userPath, legacyPath);
		}
		catch (Exception exception)
		{
			// Any unexpected exception from the existence checks or from Migrate ends here, and
			// the result still names a path so the caller can continue.
			Trace.TraceError($"[{nameof(ConfigFileResolver)}] 設定ファイルの解決中に予期しないエラーが発生しました({spec.FileName}): {exception}");

			// 旧パスが有効であれば旧パスを使い、旧パスも無ければ新パス(無い前提のパス)を返す。
			return File.Exists(legacyPath)
				? new ConfigResolution(legacyPath, ConfigSource.LegacyFallback, "設定ファイルの移行中にエラーが発生したため、旧設定を使用します。")
				: new ConfigResolution(userPath, ConfigSource.NotFound);
		}
	}

	private ConfigResolution Migrate(ConfigFileSpec spec, string userPath, string legacyPath)
	{
		// Non-null only while a temp file may exist on disk; the finally block deletes whatever it
		// still names, so clearing it after a successful move is what keeps the placed file.
		string? temporaryPath = null;

		try
		{
			// 旧ファイルを読み込み、移行用ディレクトリ内の一時ファイルへ書き出して検証してから、新パスへ移動する。
			byte[] content;
			// The share flags let other processes keep reading, writing or deleting the legacy
			// file while it is copied.
			using (FileStream source = new(legacyPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
			{
				// Oversized legacy files are used in place: a 17 MiB file exceeds 16 × 1024 × 1024
				// = 16,777,216 bytes and returns LegacyFallback before anything is written.
				if (source.Length > MaxConfigFileBytes)
				{
					return Fallback(legacyPath, "旧設定が大きすぎるため、コピーせずに旧設定を使用します。");
				}

				content = new byte[source.Length];
				// ReadExactly throws if the file yields fewer bytes than the length read above;
				// the outer catch then falls back to the legacy path.
				source.ReadExactly(content);
			}

			string migrationDirectory = MigrationDirectory;
			Directory.CreateDirectory(migrationDirectory);

			// Cleanup runs before the new temp name is chosen, removing leftovers older than
			// StaleTempAge from earlier interrupted runs.
			CleanUpStaleTempFiles(migrationDirectory);

			// The name takes the form FileName.{32 lowercase hex}.tmp, the exact shape
			// IsOwnTempFileName accepts for cleanup.
			temporaryPath = Path.Combine(migrationDirectory, $"{spec.FileName}.{Guid.NewGuid():N}{TempFileExtension}");

			// CreateNew fails instead of overwriting if the name already exists.
			using (FileStream destination = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				_hooks?.AfterTempCreated?.Invoke(temporaryPath);
				destination.Write(content, 0, content.Length);
				// Flushed to disk before validation, so the validator and the later move both see
				// the full content.
				destination.Flush(flushToDisk: true);
			}

			// Validation reads the temp copy, not the legacy file, so what is checked is exactly
			// what gets moved; any status other than Loaded falls back, and finally removes the
			// temp file.
			if (spec.Validate(temporaryPath) != ProfileLoadStatus.Loaded)
			{
				return Fallback(legacyPath, "旧設定を正常に読み込めないため、新しい保存先へはコピーしません(旧設定はそのまま残します)。");
			}

			_hooks?.BeforePlace?.Invoke(temporaryPath);

			try
			{
				// With overwrite: false, a user file created concurrently is never replaced; the
				// move throws instead.
				File.Move(temporaryPath, userPath, overwrite: false);
				temporaryPath = null;
				TryWriteMarker(spec);
				return new ConfigResolution(userPath, ConfigSource.Migrated);
			}
			catch (IOException) when (File.Exists(userPath))
			{
				// 他経路による並行作成に負けた場合は、既に作成された新パスを使って継続する。
				TryWriteMarker(spec);
				// Losing the race still reports Migrated because a user file now exists; the
				// unused temp file is deleted in finally.
				return new ConfigResolution(userPath, ConfigSource.Migrated);
			}
		}
		catch (Exception exception)
		{
			// IOExceptions where no user file appeared, and every other failure, end here; the
			// legacy file is left untouched.
			Trace.TraceWarning($"[{nameof(ConfigFileResolver)}] 設定ファイルをコピーできませんでした({spec.FileName}): {exception}");
			return Fallback(legacyPath, "設定ファイルを新しい保存先へコピーできなかったため、旧設定を使用します(次回の起動時に再試行します)。");
		}
		finally
		{
			if (temporaryPath is not null)
			{
				TryDelete(temporaryPath);
			}
		}
	}

	/// <summary>
	/// Pairs the legacy path with LegacyFallback and a message the UI can show.
	/// </summary>
	private static ConfigResolution Fallback(string legacyPath, string message) => new(legacyPath, ConfigSource.LegacyFallback, message);

	private string MarkerPath(ConfigFileSpec spec)
	{
		// Markers sit beside temp files as FileName.migrated, for example partners.json.migrated.
		return Path.Combine(MigrationDirectory, spec.FileName + MarkerFileExtension);
	}

	/// <summary>
	/// 移行完了マーカーを作成する。ベストエフォート: 失敗しても例外を投げず、次回起動時に再試行する。
	/// マーカーが削除された場合は、新パスにファイルが無ければ旧ファイルから再移行される。
	/// </summary>
	private void TryWriteMarker(ConfigFileSpec spec)
	{
		// Only IOException and UnauthorizedAccessException are swallowed below; any other
		// exception type propagates to the caller.
		try
		{
			string markerPath = MarkerPath(spec);

			// An existing marker is left as it is, because Resolve only checks whether it exists.
			if (File.Exists(markerPath))
			{
				return;
			}

			Directory.CreateDirectory(MigrationDirectory);

			using FileStream marker = new(markerPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);

			// The content is a UTC round-trip timestamp written for people; the resolver never
			// reads it back.
			byte[] bytes = Encoding.UTF8.GetBytes($"migrated {DateTime.UtcNow:O}\n");
			marker.Write(bytes, 0, bytes.Length);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
		}
	}

	/// <summary>
	/// 自身が作成した形式に合う放置された一時ファイル(<c>{FileName}.{guid32桁}.tmp</c>)のみを安全な範囲で削除する。
	/// 再解析ポイントは対象外とする。
	/// </summary>
	private static void CleanUpStaleTempFiles(string migrationDirectory)
	{
		try
		{
			// The *.tmp pattern is only a pre-filter; the exact name check below decides what may
			// be deleted.
			foreach (string path in Directory.EnumerateFiles(migrationDirectory, $"*{TempFileExtension}"))
			{
				string name = Path.GetFileName(path);

				if (!IsOwnTempFileName(name))
				{
					continue;
				}

				FileInfo info = new(path);

				// Reparse points such as symbolic links are skipped and never deleted.
				if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
				{
					continue;
				}

				// A file is stale once its last write is more than one hour old, so a temp file
				// written 30 minutes ago survives.
				if (DateTime.UtcNow - info.LastWriteTimeUtc > StaleTempAge)
				{
					TryDelete(path);
				}
			}
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
		}
	}

	/// <summary><c>{FileName}.{guid32桁}.tmp</c> の形式に合うか。<see cref="ConfigFileSpecs"/> に登録されたFileName のみを対象とする。</summary>
	private static bool IsOwnTempFileName(string name)
	{
		// Every registered spec is tried because file names contain dots, so the prefix cannot be
		// split off without knowing the file name.
		foreach (ConfigFileSpec spec in ConfigFileSpecs.All)
		{
			string prefix = spec.FileName + ".";

			if (!name.StartsWith(prefix, StringComparison.Ordinal) || !name.EndsWith(TempFileExtension, StringComparison.Ordinal))
			{
				continue;
			}

			// middle spans the text between the "FileName." prefix and the .tmp suffix.
			ReadOnlySpan<char> middle = name.AsSpan(prefix.Length, name.Length - prefix.Length - TempFileExtension.Length);

			// Requires exactly 32 lowercase hex digits, matching Guid "N" output; other lengths
			// are rejected.
			if (middle.Length == 32 && IsHex(middle))
			{
				return true;
			}
		}

		return false;
	}

	private static bool IsHex(ReadOnlySpan<char> span)
	{
		foreach (char c in span)
		{
			// Only 0-9 and a-f count, so an uppercase A-F makes the whole name non-matching.
			bool hex = c is (>= '0' and <= '9') or (>= 'a' and <= 'f');

			if (!hex)
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Lock and permission failures are ignored, leaving the file where it is.
	/// </summary>
	private static void TryDelete(string path)
	{
		try
		{
			File.Delete(path);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
		}
	}
}
