/*
 * Attention levels in ascending order; None is zero and the default.
 */
namespace MailAnalyzer.Core.Models;

public enum AttentionLevel
{
    None,
    Caution,
    Warning,
    HighWarning,
}
