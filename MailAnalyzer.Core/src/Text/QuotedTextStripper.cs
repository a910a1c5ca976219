/*
 * Separates a mail body into the sender's own lines and quoted or forwarded lines. Each line
 * starting with '>' after leading whitespace is moved on its own. A line that equals a forward
 * marker, after trimming and ignoring case, moves itself and every later line. Original line
 * endings are kept because the raw lines, including any '\r', are rejoined with '\n'.
 */
namespace MailAnalyzer.Core.Text;

/// <summary>
/// 本文から引用行(">"始まり)と「-----Original Message-----」以降を除去する。
/// フィッシング判定対象と誤タグを避けるために、引用部/転送部の発言は直接判定から外す。
/// </summary>
public static class QuotedTextStripper
{
    private static readonly string[] ForwardBoundaryMarkers =
    [
        "-----Original Message-----",
        "-----元のメッセージ-----",
        "------ Original Message ------"
    ];

    /// <summary>
    /// 引用/転送部を除去した本文だけを返す(現行発信者本文として扱う部分)。
    /// </summary>
    public static string StripQuotedAndForwarded(string? body)
        => SplitQuotedAndForwarded(body).Primary;

    /// <summary>
    /// 本文を「現在の送信者メッセージ」(引用/転送を除いた部分)と
    /// 「引用/転送部」(切り出しできなければnull)の2つに分離する。
    /// 署名検出の前段として直接利用しやすい形式になっている。
    /// </summary>
    public static (string? Primary, string? Quoted) SplitQuotedAndForwarded(string? body)
    {
        if (string.IsNullOrEmpty(body))
        {
            // A null or empty body is returned unchanged as the primary part, with no quoted part.
            return (body, null);
        }

        var lines = body.Split('\n');
        var primaryLines = new List<string>(lines.Length);
        var quotedLines = new List<string>();
        var inForwardedSection = false;

        foreach (var raw in lines)
        {
            var line = raw.TrimEnd('\r');

            if (!inForwardedSection && ForwardBoundaryMarkers.Any(marker =>
                    line.Trim().Equals(marker, StringComparison.OrdinalIgnoreCase)))
            {
                inForwardedSection = true;
            }

            if (inForwardedSection)
            {
                quotedLines.Add(raw);
                continue;
            }

            if (line.TrimStart().StartsWith(">", StringComparison.Ordinal))
            {
                quotedLines.Add(raw);
                continue;
            }

            primaryLines.Add(raw);
        }

        var primary = string.Join("\n", primaryLines);
        // Quoted is null when no line was moved. If every line was quoted, primary is an empty
        // string, not null.
        var quoted = quotedLines.Count > 0 ? string.Join("\n", quotedLines) : null;
        return (primary, quoted);
    }
}
