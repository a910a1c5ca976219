using MailAnalyzer.Core.MailTime;
using MimeKit.Utils;

namespace MailAnalyzer.Readers.Eml;

/// <summary>
/// IReceivedDateParser の MimeKit 実装(DateUtils.TryParse へ委譲)。
/// Readers.Eml が MimeKit を参照するのと同じ理由で、Core 側ではなくここを実装場所とする。
/// </summary>
public sealed class MimeKitReceivedDateParser : IReceivedDateParser
{
    public bool TryParse(string dateText, out DateTimeOffset value)
    {
        // Null, empty or whitespace text returns false with a default value, without calling
        // DateUtils.
        if (string.IsNullOrWhiteSpace(dateText))
        {
            value = default;
            return false;
        }

        return DateUtils.TryParse(dateText, out value);
    }
}
