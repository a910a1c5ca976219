using MailAnalyzer.Core.Models;

namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>ListView/詳細表示へ渡す表示用の値。色はPresentation境界でのみ保持する。</summary>
public sealed record FindingDisplayItem(
    string Icon,
    string Title,
    string Description,
    string Evidence,
    FindingCategory Category,
    string CategoryLabel,
    Color CategoryBackColor,
    Color CategoryForeColor);
