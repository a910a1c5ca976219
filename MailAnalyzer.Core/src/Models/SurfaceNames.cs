namespace MailAnalyzer.Core.Models;

/// <summary>AnalysisFinding.Category に使う、所見が現れた面の名前。</summary>
public static class SurfaceNames
{
    public const string Intent = "Intent";
    public const string Body = "Body";
    public const string Url = "Url";
    public const string Interaction = "Interaction";
}
