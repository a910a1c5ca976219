namespace MailAnalyzer.Core.Profiles;

/// <summary>設定ファイル移行の途中段階で呼び出される処理(主に検証用)。</summary>
public sealed class ConfigMigrationHooks
{
	/// <summary>一時ファイルの作成直後、内容の書き込み前に一時ファイルのパスを受け取る。</summary>
	public Action<string>? AfterTempCreated { get; init; }

	/// <summary>検証に成功し、新パスへ配置する直前に一時ファイルのパスを受け取る。</summary>
	public Action<string>? BeforePlace { get; init; }
}
