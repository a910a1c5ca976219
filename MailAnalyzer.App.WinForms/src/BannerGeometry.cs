/*
 * Two immutable value records hold precomputed layout rectangles and font pixel sizes for an
 * update notice and an ad banner, with nullable optional areas and truncation flags.
 */
namespace MailAnalyzer.App.WinForms;

public readonly record struct UpdateNoticeGeometry(System.Drawing.RectangleF Chip, System.Drawing.RectangleF TextRect,
    System.Drawing.RectangleF? More, string Text, float ChipFontPx, float TextFontPx, float MoreFontPx,
    bool Truncated);

public readonly record struct AdBannerGeometry(System.Drawing.RectangleF Pr, System.Drawing.RectangleF Name,
    System.Drawing.RectangleF? Catch, System.Drawing.RectangleF More,
    float PrFontPx, float NameFontPx, float CatchFontPx, float MoreFontPx,
    bool CatchTruncated);
