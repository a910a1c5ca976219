/*
 * Supplies a built-in profile whose two brand entries, one spelled in katakana and one in Latin
 * letters, share the same trusted domains.
 */
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Rules;

public static class DefaultCompanyProfile
{
    public static CompanyProfile CreateDefault() =>
        new()
        {
            Brands =
            [
                new BrandDefinition("アマゾン", ["amazon.co.jp", "amazon.com"]),
                new BrandDefinition("Amazon", ["amazon.co.jp", "amazon.com"])
            ]
        };
}
