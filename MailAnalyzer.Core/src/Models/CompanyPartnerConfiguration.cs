/*
 * Init-only configuration shapes for the company and its partners: a company profile holds its
 * official domains and employees, and each partner profile holds its domains and contacts.
 */
namespace MailAnalyzer.Core.Models;

/// <summary>
/// 自社プロファイル。
/// </summary>
public sealed class OwnCompanyProfile
{
    public string? CompanyName { get; init; }

    /// <summary>
    /// Collections default to empty, so an unset list reads as zero entries rather than null.
    /// </summary>
    public IReadOnlyList<string> OfficialDomains { get; init; } = [];

    public IReadOnlyList<EmployeeProfile> Employees { get; init; } = [];
}

/// <summary>
/// 社員プロファイル。
/// </summary>
public sealed class EmployeeProfile
{
    public string EmployeeId { get; init; } = "";

    public string OfficialName { get; init; } = "";

    public IReadOnlyList<string> Aliases { get; init; } = [];

    public IReadOnlyList<string> EmailAddresses { get; init; } = [];

    /// <summary>
    /// Defaults to true, so a profile counts as enabled unless it sets false explicitly.
    /// </summary>
    public bool Enabled { get; init; } = true;

    public bool IsExecutive { get; init; }
}

/// <summary>
/// 外部関連先プロファイル。
/// </summary>
public sealed class PartnerProfile
{
    public string PartnerId { get; init; } = "";

    public string CompanyName { get; init; } = "";

    public IReadOnlyList<string> OfficialDomains { get; init; } = [];

    public IReadOnlyList<PartnerContact> Contacts { get; init; } = [];

    public bool Enabled { get; init; } = true;
}

/// <summary>
/// 関連先の連絡先情報。
/// </summary>
public sealed class PartnerContact
{
    public string Name { get; init; } = "";

    public IReadOnlyList<string> EmailAddresses { get; init; } = [];
}
