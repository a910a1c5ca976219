/*
 * The display size choices for the ad banner, from none to full.
 */
namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>広告バナーの表示モード。ブランディングで非表示にでき、幅で小サイズへ落とせる。</summary>
public enum AdBannerMode
{
    Hidden,
    Compact,
    Full
}
