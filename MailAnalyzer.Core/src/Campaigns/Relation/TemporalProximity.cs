/*
 * Time-closeness grades, closest first, then Distant, then Unknown.
 */
namespace MailAnalyzer.Core.Campaigns.Relation;

/// <summary>時刻近さの段階。</summary>
public enum TemporalProximity
{
    VeryClose,
    Close,
    Nearby,

    SameWeek,

    Distant,

    Unknown,
}
