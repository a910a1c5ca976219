/*
 * Holds normalized host names and checks membership after normalizing the queried name the same
 * way.
 */
namespace MailAnalyzer.Core.MailTime;

/// <summary>
/// 信頼済み受信サーバーの正規化済みホスト名一覧。
/// 資格情報などの機密情報は持たない。
/// </summary>
public sealed class TrustedReceivingHosts
{
    private readonly HashSet<string> _hosts;

    public TrustedReceivingHosts(IEnumerable<string> hosts)
    {
        // Names failing normalization are silently dropped and variants differing only by case or
        // trailing dot collapse; ordinal comparison suffices since stored names are lower-case.
        _hosts = new HashSet<string>(
            hosts.Select(ReceivedHeaderParser.NormalizeHostName).OfType<string>(),
            StringComparer.Ordinal);
    }

    public static TrustedReceivingHosts Empty { get; } = new(Array.Empty<string>());

    public bool IsEmpty => _hosts.Count == 0;

    public IReadOnlyCollection<string> Hosts => _hosts;

    public bool IsTrusted(string? host)
    {
        var normalized = ReceivedHeaderParser.NormalizeHostName(host);
        return normalized is not null && _hosts.Contains(normalized);
    }
}
