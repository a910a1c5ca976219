/*
 * Holds the settings passed to analysis rules: the own-company profiles and the partner list. The
 * partner list starts empty, and Empty is one shared instance.
 */
namespace MailAnalyzer.Core.Models;

/// <summary>
/// 解析ルールへ渡す解析条件。ユーザー情報（自社情報）とメール情報を明確に分ける。
/// </summary>
public sealed class AnalysisContext
{
    public CompanyProfile CompanyProfile { get; init; }

    public OwnCompanyProfile OwnCompanyProfile { get; init; }

    public IReadOnlyList<PartnerProfile> PartnerProfiles { get; init; } = Array.Empty<PartnerProfile>();

    public static AnalysisContext Empty { get; } = new();
}
