/*
 * Holds one company's identity lists as an init-only object; every list defaults to an empty array
 * and CompanyName may stay null.
 */
namespace MailAnalyzer.Core.Models;

/// <summary>
/// Company-owned domains, executives, employees, trusted partners, and brand groups.
/// </summary>
public sealed class CompanyProfile
{
    public string? CompanyName { get; init; }
    public IReadOnlyList<string> OfficialDomains { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Executives { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Employees { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> TrustedPartners { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Each brand carries its own trusted domains, kept apart from OfficialDomains.
    /// </summary>
    public IReadOnlyList<BrandDefinition> Brands { get; init; } = Array.Empty<BrandDefinition>();
}
