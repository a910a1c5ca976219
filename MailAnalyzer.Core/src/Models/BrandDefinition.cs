namespace MailAnalyzer.Core.Models;

/// <summary>
/// A company-owned brand group: a display name plus the domains trusted for that brand.
/// </summary>
public sealed record BrandDefinition(string Name, IReadOnlyList<string> TrustedDomains);
