namespace MailAnalyzer.Core.Profiles;

/// <summary>設定ファイルの解決と移行の結果。</summary>
/// <param name="Path">実際に使用する設定ファイルの絶対パス。存在しない場合もある(その場合 <see cref="Source"/> は <see cref="ConfigSource.NotFound"/>)。</param>
/// <param name="Source">使用するパスの出所。</param>
/// <param name="Message">UIに表示できる補足(移行失敗の通知等)。</param>
public sealed record ConfigResolution(
	string Path,
	ConfigSource Source,
	string? Message = null);

/// <summary>使用する設定ファイルの出所。</summary>
public enum ConfigSource
{
	/// <summary>新パスに既に存在した。</summary>
	User,

	/// <summary>新パスへの移行直後。新パスに作成した。</summary>
	Migrated,

	/// <summary>移行しない(旧パスを使い続ける)。理由は Message で示す。</summary>
	LegacyFallback,

	/// <summary>使用できる設定ファイルがない。設定が未登録として扱う。</summary>
	NotFound
}
