/*
 * Lists the configuration files the resolver may migrate, pairing each bare file name with a
 * validator that loads a candidate path through its profile loader and returns the status. All
 * holds the three specs, and the resolver iterates it to recognise its own temp files.
 */
namespace MailAnalyzer.Core.Profiles;

/// <summary>設定ファイルの解決方針(移行対象を列挙で明示し、任意のファイル移動を防ぐ)。</summary>
/// <param name="FileName">ファイル名(ディレクトリを含まない)。<see cref="ConfigFileResolver.MigrationDirectoryName"/> と一致してはならない。</param>
/// <param name="Validate"><see cref="ProfileLoadStatus.Loaded"/> のときだけ安全に新パスへコピーする。</param>
public sealed record ConfigFileSpec(string FileName, Func<string, ProfileLoadStatus> Validate);

/// <summary>移行対象の設定ファイルの一覧。列挙にないファイルは移行しない。</summary>
public static class ConfigFileSpecs
{
	/// <summary>
	/// During migration the validator runs against the temp copy's path, and only Loaded lets that
	/// copy be placed.
	/// </summary>
	public static readonly ConfigFileSpec OwnCompany = new(
		"own-company.json",
		path => OwnCompanyProfileLoader.Load(path).Status);

	public static readonly ConfigFileSpec Partners = new(
		"partners.json",
		path => PartnerProfileLoader.Load(path).Status);

	public static readonly ConfigFileSpec TrustedReceivingHosts = new(
		"trusted-receiving-hosts.json",
		path => MailAnalyzer.Core.MailTime.TrustedReceivingHostsLoader.Load(path).Status);

	public static IReadOnlyList<ConfigFileSpec> All { get; } = [OwnCompany, Partners, TrustedReceivingHosts];
}
