/*
 * Draws a clickable banner in the lower strip of the window and opens a link when it is activated.
 * It has two modes: the promotion banner, or an update notice set through SetNotice. Mouse
 * presses, releases and Enter/Space keys all funnel into Activate, which picks the promotion URL
 * or the notice URL from the current state. The placement comes from TaltaRoPromotion.Layout and
 * is recomputed from the client size on every use. The painting code and the public geometry
 * methods share the same measuring rules, so the positions they compute match what is drawn.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using MailAnalyzer.App.WinForms.Presentation;

namespace MailAnalyzer.App.WinForms;

/// <summary>
/// 下部の広告帯（更新通知があるときは通知帯）を自前で描画するコントロール。
/// </summary>
/// <remarks>
/// クリックは「マウスを押して離したとき、押し始めもこのコントロール内だった」場合にだけ開く。
/// コンストラクタで本番の <see cref="ProcessUrlOpener"/> と失敗時の既定コールバックが付く。
/// </remarks>
public sealed class AdBannerControl : Control
{
    /// <summary>ネイビーのグラデーション。</summary>
    private static readonly Color NavyLeft = Color.FromArgb(0x0D, 0x25, 0x4C);

    /// <summary>
    /// The other navy shades are for the banner's right-hand gradient stop, the one-pixel rim, the
    /// PR marker, the catch copy, and the "more" link text.
    /// </summary>
    private static readonly Color NavyRight = Color.FromArgb(0x18, 0x45, 0x81);
    private static readonly Color Border = Color.FromArgb(0x08, 0x18, 0x34);
    private static readonly Color PrColor = Color.FromArgb(0xBE, 0xD0, 0xEB);
    private static readonly Color CatchColor = Color.FromArgb(0xE2, 0xEC, 0xFA);
    private static readonly Color MoreColor = Color.FromArgb(0xA0, 0xCD, 0xFF);

    /// <summary>キャッチコピーの px 候補。狭いときは小さくして帯の中に収める。</summary>
    public static readonly IReadOnlyList<float> CatchFontPxCandidates = [14.5f, 13.5f, 12.5f];

    /// <summary>更新通知帯・緑（通常の改版）。</summary>
    private static readonly Color NormalLeft = Color.FromArgb(0x12, 0x54, 0x4C);

    /// <summary>
    /// Right-hand gradient stop for the normal notice. The left stop, NormalLeft, also colours the
    /// text on the notice chip.
    /// </summary>
    private static readonly Color NormalRight = Color.FromArgb(0x1C, 0x78, 0x68);

    /// <summary>更新通知帯・赤（重要な改版）。帯と右端のチップの文字が同じ赤になる。</summary>
    private static readonly Color CriticalLeft = Color.FromArgb(0x78, 0x18, 0x18);

    /// <summary>
    /// Right-hand gradient stop for the critical notice. CriticalLeft supplies the chip text
    /// colour.
    /// </summary>
    private static readonly Color CriticalRight = Color.FromArgb(0xAC, 0x2C, 0x24);

    /// <summary>更新通知帯の本文テキストの px 候補（<see cref="CatchFontPxCandidates"/> と同じ拡縮）。</summary>
    public static readonly IReadOnlyList<float> NoticeTextFontPxCandidates = [14.5f, 13.5f, 12.5f];

    /// <summary>
    /// Opens the promotion URL. It is never null, because the constructor rejects null.
    /// </summary>
    private readonly IExternalUrlOpener _opener;
    /// <summary>
    /// Receives the failure message when opening throws one of the filtered exception types.
    /// </summary>
    private readonly Action<string> _notifyFailure;
    /// <summary>
    /// Created lazily in OnHandleCreated, so ApplyAccessibilityAndToolTip skips the tooltip until a
    /// handle exists.
    /// </summary>
    private ToolTip? _toolTip;
    private bool _hovering;
    /// <summary>
    /// Set only by a left press inside BannerBounds. It is cleared on every release and on every
    /// SetNotice, so a click opens a link only when the press and the release belong together.
    /// </summary>
    private bool _pressedInside;
    /// <summary>
    /// When non-null, painting, accessibility text and Activate all switch to notice mode.
    /// </summary>
    private UpdateNotice? _notice;
    /// <summary>
    /// Only used for notice links. It is null when SetNotice received no opener, and ActivateNotice
    /// then reports a failure.
    /// </summary>
    private IUpdateLinkOpener? _noticeOpener;

    // 高さ 36px（96dpi 基準）での px。実寸は帯の高さに合わせて拡縮する。
    private const float PrFontPx = 9f;
    /// <summary>
    /// Like PrFontPx, these are sizes for a 36px-high banner. They are multiplied by u, which is
    /// the banner height divided by 36.
    /// </summary>
    private const float NameFontPx = 16f;
    private const float MoreFontPx = 12f;

    // 更新通知帯のチップ（「vX.Y.Z」）と「確認する ›」の px。
    private const float NoticeChipFontPx = 11f;
    private const float NoticeMoreFontPx = 12f;

    // ホバー時に帯の色を明るくする量と、文字の描画矩形に足す余白。
    private const int HoverLightenAmount = 14;
    private const float WidenExtra = 2f;

    /// <summary>本番向け。既定でブラウザを開き、失敗は MessageBox で知らせる。</summary>
    public AdBannerControl()
        : this(new ProcessUrlOpener(), notifyFailure: null)
    {
    }

    /// <summary>テスト向け。弾き手は <see cref="IExternalUrlOpener"/> だけ。</summary>
    /// <param name="notifyFailure">開けなかったときに渡す文言。null のときは MessageBox で出す。</param>
    public AdBannerControl(IExternalUrlOpener opener, Action<string>? notifyFailure)
    {
        // A null opener fails immediately rather than on the first click.
        _opener = opener ?? throw new ArgumentNullException(nameof(opener));
        // A null callback falls back to the message box in DefaultNotifyFailure.
        _notifyFailure = notifyFailure ?? DefaultNotifyFailure;

        // ダブルバッファ＋クライアント矩形全体の再描画（OnPaint でグラデーションを使うため Opaque は立てない）。
        SetStyle(ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.Selectable
            | ControlStyles.ResizeRedraw, true);
        // A transparent BackColor works because SupportsTransparentBackColor is set above. The
        // area outside the rounded banner shows the parent.
        BackColor = Color.Transparent;
        Dock = DockStyle.Fill;
        Margin = Padding.Empty;
        TabStop = true;
        // These initial accessibility values are the same ones ApplyAccessibilityAndToolTip writes
        // when there is no notice.
        AccessibleName = "TALTARO の広告。クリックすると公式サイトを既定のブラウザで開きます";
        AccessibleDescription = TaltaRoPromotion.Url;
        AccessibleRole = AccessibleRole.Link;
    }

    /// <summary>現在のクライアント幅・高さ・DPI から算出した配置情報。</summary>
    public AdBannerLayout CurrentLayout => TaltaRoPromotion.Layout(
        ClientSize.Width, ClientSize.Height, DpiScale);

    /// <summary>画面の DPI の倍率(96dpi で 1)。Mono の Windows Forms には Control.DeviceDpi がないため Graphics から読む。</summary>
    private float DpiScale
    {
        get
        {
            // Without a handle, CreateGraphics cannot be used, so layout falls back to 96 dpi
            // (scale 1).
            if (!IsHandleCreated)
            {
                return 1f;
            }

            // A new Graphics is created and disposed on every read. CurrentLayout, and so
            // BannerBounds and OnPaint, pay this cost each time they are called.
            using var graphics = CreateGraphics();
            return graphics.DpiX / 96f;
        }
    }

    /// <summary>右端に寄せて縦中央に置く帯の矩形。表示しない配置では <see cref="Rectangle.Empty"/>。</summary>
    public Rectangle BannerBounds
    {
        get
        {
            // The rectangle is right-aligned and vertically centred. Example: a 400x40 client area
            // with a 300x36 layout gives X = 100, Y = (40 - 36) / 2 = 2.
            var layout = CurrentLayout;
            return layout.Mode == AdBannerMode.Hidden
                ? Rectangle.Empty
                : new Rectangle(ClientSize.Width - layout.Width, (ClientSize.Height - layout.Height) / 2,
                    layout.Width, layout.Height);
        }
    }

    /// <summary>
    /// 帯を開きます。
    /// 通知が出ているときは通知のリンク先を、出ていないときは <see cref="TaltaRoPromotion.Url"/>
    /// を開きます。クリックと Enter/Space の両方がこの入口を使います。配置が「表示しない」なら何もしません。
    /// </summary>
    public void Activate()
    {
        // When the layout is hidden nothing is drawn, so keyboard activation must not open a link
        // either.
        if (CurrentLayout.Mode == AdBannerMode.Hidden)
        {
            return;
        }

        // Notice mode takes priority. The promotion opener is not used while a notice is set.
        if (_notice is not null)
        {
            ActivateNotice(_notice);
            return;
        }

        // Only the listed exception types become a failure message. Any other exception propagates
        // to the caller.
        try
        {
            _opener.Open(TaltaRoPromotion.Url);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or ArgumentException
            or PlatformNotSupportedException or IOException or UnauthorizedAccessException)
        {
            _notifyFailure(TaltaRoPromotion.OpenFailedMessage);
        }
    }

    /// <summary>現在の通知。null なら通知なし。</summary>
    public UpdateNotice? CurrentNotice => _notice;

    /// <summary>
    /// 更新確認の結果（<see cref="UpdateNotice"/>）を受け取り、通常の広告帯と入れ替えます。
    /// null を渡すと広告帯へ戻します。<paramref name="opener"/> は通知のリンクを開くためのもので、
    /// <see cref="TaltaRoPromotion.Url"/> へのリンクには使いません。
    /// </summary>
    public void SetNotice(UpdateNotice? notice, IUpdateLinkOpener? opener = null)
    {
        // Passing null here returns the control to promotion mode. A previously wrapped notice
        // opener is also dropped, because the opener argument is null.
        _notice = notice;
        // 開く前に必ずリンク先の検査を通すため、渡された opener をラップする。
        _noticeOpener = opener is null ? null : new ValidatedUpdateLinkOpener(opener);
        // A press that began before the mode change must not open the new target when it is
        // released.
        _pressedInside = false;
        // The tooltip is only updated if the handle already exists. Otherwise OnHandleCreated
        // applies the texts later.
        ApplyAccessibilityAndToolTip();
        Invalidate();
    }

    /// <summary>通知モードの開口。リンク先は <see cref="UpdateNotice.Url"/> を開く。</summary>
    private void ActivateNotice(UpdateNotice notice)
    {
        try
        {
            // Throwing an InvalidOperationException here lets the catch below report the usual
            // notice failure message, instead of silently doing nothing.
            if (_noticeOpener is null)
            {
                // 通知つきの SetNotice が opener を渡していない経路。ブラウザは開かない。
                throw new InvalidOperationException("更新通知のリンクを開く処理が設定されていません。");
            }

            _noticeOpener.Open(notice.Url);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or ArgumentException
            or PlatformNotSupportedException or IOException or UnauthorizedAccessException)
        {
            // The failure text is built from the notice URL, not from the promotion message.
            _notifyFailure(UpdateNotice.OpenFailedMessage(notice.Url));
        }
    }

    /// <summary>
    /// Keeps the screen-reader name, the description and the tooltip consistent with the current
    /// mode. It is called from SetNotice and from OnHandleCreated.
    /// </summary>
    private void ApplyAccessibilityAndToolTip()
    {
        // A notice supplies its own accessible name. Only the promotion has a fixed fallback.
        AccessibleName = _notice?.AccessibleName ?? "TALTARO の広告。クリックすると公式サイトを既定のブラウザで開きます";
        AccessibleDescription = _notice is null ? TaltaRoPromotion.Url : "公式サイトのダウンロードページ";
        if (_toolTip is not null)
        {
            _toolTip.SetToolTip(this, _notice is null ? TaltaRoPromotion.ToolTip : "公式のダウンロードページを開きます");
        }
    }

    // --- 入力: OnMouse*／OnKeyDown は分岐なしの転送だけ。 ---

    /// <summary>マウスを押したとき。押し始めが帯の内側だった場合にだけ開く印を付ける。</summary>
    public void HandleMouseDown(Point location, MouseButtons button)
    {
        // Right and middle presses, and presses in the transparent margin outside BannerBounds,
        // all leave the flag false.
        _pressedInside = button == MouseButtons.Left && BannerBounds.Contains(location);
        // A qualifying press also focuses the control, so the dotted focus frame appears, but only
        // when focus is allowed.
        if (_pressedInside && CanFocus)
        {
            Focus();
        }
    }

    /// <summary>マウスを離したとき。印が残っていて、離したのも帯の内側なら開く。</summary>
    public void HandleMouseUp(Point location, MouseButtons button)
    {
        // The flag is read and then cleared before the check, so one press can open at most once.
        // A release after dragging out and back in still opens.
        var armed = _pressedInside;
        _pressedInside = false;
        if (button == MouseButtons.Left && armed && BannerBounds.Contains(location))
        {
            Activate();
        }
    }

    /// <summary>
    /// キー。Enter／Space のどちらも <see cref="Activate"/> に合流する。
    /// Enter／Space なら true を返し、呼び出し側に処理済みの印を付けさせる。
    /// </summary>
    public bool HandleKeyDown(Keys key)
    {
        // Other keys are left unhandled so the form can process them.
        if (key is not (Keys.Enter or Keys.Space))
        {
            return false;
        }

        Activate();
        return true;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        HandleMouseDown(e.Location, e.Button);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        HandleMouseUp(e.Location, e.Button);
        Invalidate();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // SuppressKeyPress also drops the KeyPress that would otherwise follow, for example the
        // space character.
        if (HandleKeyDown(e.KeyCode))
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The hit test uses the same rectangle as clicks, so the hand cursor and the hover
        // highlight match the clickable area.
        var inside = BannerBounds.Contains(e.Location);
        // 手形は帯の上だけ。外へ出たら既定の矢印へ戻す。
        Cursor = inside ? Cursors.Hand : Cursors.Default;

        // The control repaints only when the hover state flips, not on every mouse move.
        if (inside != _hovering)
        {
            _hovering = inside;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hovering = false;
        Cursor = Cursors.Default;
        Invalidate(); // ホバーの明るさを既定へ戻す。
    }

    /// <summary>フォーカスの出入りでフォーカス枠を塗り直す。</summary>
    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // 表示しない配置のときはタブ順に載せない。
        TabStop = CurrentLayout.Mode != AdBannerMode.Hidden;
        Invalidate();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        Invalidate();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // ??= avoids creating a second tooltip when the handle is recreated.
        _toolTip ??= new ToolTip();
        ApplyAccessibilityAndToolTip();
    }

    /// <summary>
    /// Only the tooltip is owned here. The openers passed in are not disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _toolTip?.Dispose();
        }

        base.Dispose(disposing);
    }

    private static void DefaultNotifyFailure(string message) =>
        MessageBox.Show(message, "広告リンク", MessageBoxButtons.OK, MessageBoxIcon.Information);

    // --- 描画 ---

    /// <summary>
    /// 広告帯の実寸。左から「PR」マーカー・名前・キャッチコピーを並べ、「詳しく見る ›」を右端に置く。
    /// キャッチコピーは Full のときだけ、入る大きさの候補を選んで載せる（どれも入らなければ切り詰める）。
    /// </summary>
    public static AdBannerGeometry ComputeGeometry(Graphics g, Rectangle rect, AdBannerMode mode)
    {
        // u scales everything from the 36px design height. Example: height 54 gives u = 1.5, padX
        // = 15, and a 16 * 1.5 = 24px name font.
        float u = rect.Height / 36f;
        float padX = 10f * u;

        // Width is measured with the same typographic format used for drawing, so measured and
        // drawn widths agree.
        static float Width(Graphics g, StringFormat format, string text, Font font) =>
            g.MeasureString(text, font, PointF.Empty, format).Width;

        using var measure = MeasureFormat();
        using var prFont = new Font("Yu Gothic UI", PrFontPx * u, FontStyle.Regular, GraphicsUnit.Pixel);
        using var nameFont = new Font("Yu Gothic UI", NameFontPx * u, FontStyle.Bold, GraphicsUnit.Pixel);
        using var moreFont = new Font("Yu Gothic UI", MoreFontPx * u, FontStyle.Bold, GraphicsUnit.Pixel);
        float centerY = rect.Y + rect.Height / 2f;
        float left = rect.X + padX;

        // The "more" link is placed first, at the right edge, so the catch copy can only use the
        // space left of it.
        float moreW = Width(g, measure, "詳しく見る ›", moreFont);
        var more = new RectangleF(rect.Right - padX - moreW, rect.Y, moreW, rect.Height);

        // The PR box is the text width plus 4u padding on each side. It is 14u high and centred
        // vertically, followed by an 8u gap.
        float prW = Width(g, measure, "PR", prFont) + 8f * u;
        float prH = 14f * u;
        var pr = new RectangleF(left, centerY - prH / 2f, prW, prH);
        left += prW + 8f * u;

        // The name gets the full banner height so that vertical centring in MeasureFormat lines it
        // up. A 12u gap follows it.
        float nameW = Width(g, measure, "TALTARO", nameFont);
        var name = new RectangleF(left, rect.Y, nameW, rect.Height);
        left += nameW + 12f * u;

        RectangleF? catchRect = null;
        float catchPx = 0f;
        bool truncated = false;
        if (mode == AdBannerMode.Full)
        {
            // room is the free width between the name and the "more" link, minus a 12u gap.
            float room = more.X - 12f * u - left;
            // At 24u or less the catch copy is skipped entirely. catchRect stays null and catchPx
            // stays 0.
            if (room > 24f * u)
            {
                // The candidates are tried from largest to smallest, and the first one that fits
                // wins. If none fits, the loop ends with catchPx set to the smallest candidate
                // times u.
                foreach (float px in CatchFontPxCandidates)
                {
                    catchPx = px * u;
                    using var catchFont = new Font("Yu Gothic UI", catchPx, FontStyle.Regular, GraphicsUnit.Pixel);
                    float catchW = Width(g, measure, "AIに任せず、AIを使いこなす。", catchFont);
                    if (catchW <= room)
                    {
                        catchRect = new RectangleF(left, rect.Y, catchW, rect.Height);
                        break;
                    }
                }

                // 最小候補でも入らないときは残り幅で切り詰めて載せる。
                if (catchRect is null)
                {
                    // The rectangle takes the full room width. Drawing then trims the copy with an
                    // ellipsis because Widen adds nothing when truncated.
                    catchRect = new RectangleF(left, rect.Y, room, rect.Height);
                    truncated = true;
                }
            }
        }

        // The font sizes are returned in pixels so OnPaint can build fonts of exactly the measured
        // size.
        return new AdBannerGeometry(pr, name, catchRect, more, PrFontPx * u, NameFontPx * u, catchPx, MoreFontPx * u,
            truncated);
    }

    /// <summary>
    /// A new instance is created on each call, and every caller disposes it with using. NoWrap
    /// keeps the text on one line, and trimming only applies when the rectangle is too narrow.
    /// </summary>
    private static StringFormat MeasureFormat() =>
        new(StringFormat.GenericTypographic)
        {
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces,
        };

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var layout = CurrentLayout;
        // Hidden draws nothing. The transparent background is already handled by base painting.
        if (layout.Mode == AdBannerMode.Hidden)
        {
            return;
        }

        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        var rect = BannerBounds;
        // The banner height equals layout.Height, so this u matches the u computed inside
        // ComputeGeometry.
        float u = layout.Height / 36f;
        if (_notice is not null)
        {
            PaintNotice(g, rect, layout.Mode, u, _notice);
            return;
        }

        var geometry = ComputeGeometry(g, rect, layout.Mode);
        // When hovering, each RGB component is raised by 14 and capped at 255 by Lighten.
        int lighten = _hovering ? HoverLightenAmount : 0;
        // The half-pixel inset and the one-pixel shrink place the 1px rim on pixel centres inside
        // the client area.
        using (var frame = RoundedRect(new RectangleF(rect.X + 0.5f, rect.Y + 0.5f, rect.Width - 1f, rect.Height - 1f), 4f * u))
        using (var fill = new LinearGradientBrush(rect, Lighten(NavyLeft, lighten), Lighten(NavyRight, lighten), LinearGradientMode.Horizontal))
        using (var rim = new Pen(Border, 1f))
        {
            g.FillPath(fill, frame);
            g.DrawPath(rim, frame);
        }

        using var measure = MeasureFormat();
        using var centered = new StringFormat(measure) { Alignment = StringAlignment.Center };
        using var prFont = new Font("Yu Gothic UI", geometry.PrFontPx, FontStyle.Regular, GraphicsUnit.Pixel);
        using var nameFont = new Font("Yu Gothic UI", geometry.NameFontPx, FontStyle.Bold, GraphicsUnit.Pixel);
        using var moreFont = new Font("Yu Gothic UI", geometry.MoreFontPx,
            _hovering ? FontStyle.Bold | FontStyle.Underline : FontStyle.Bold, GraphicsUnit.Pixel);

        using (var moreBrush = new SolidBrush(MoreColor))
        {
            // The extra 2px of width stops rounding in the measured width from triggering ellipsis
            // trimming.
            g.DrawString("詳しく見る ›", moreFont, moreBrush, Widen(geometry.More, WidenExtra), measure);
        }

        // The PR marker is outlined, not filled. Its text is centred horizontally inside the same
        // rectangle.
        using (var prPath = RoundedRect(geometry.Pr, 3f * u))
        using (var prPen = new Pen(PrColor, 1f))
        using (var prBrush = new SolidBrush(PrColor))
        {
            g.DrawPath(prPen, prPath);
            g.DrawString("PR", prFont, prBrush, geometry.Pr, centered);
        }

        using (var nameBrush = new SolidBrush(Color.White))
        {
            g.DrawString("TALTARO", nameFont, nameBrush, Widen(geometry.Name, WidenExtra), measure);
        }

        // The catch copy is drawn only when ComputeGeometry reserved a rectangle for it, which can
        // only happen in Full mode.
        if (geometry.Catch is { } catchRect)
        {
            using var catchFont = new Font("Yu Gothic UI", geometry.CatchFontPx, FontStyle.Regular, GraphicsUnit.Pixel);
            using var catchBrush = new SolidBrush(CatchColor);
            g.DrawString("AIに任せず、AIを使いこなす。", catchFont, catchBrush,
                Widen(catchRect, geometry.CatchTruncated ? 0f : WidenExtra), measure);
        }

        // フォーカス枠（全体、点線）。
        if (Focused && ShowFocusCues)
        {
            using var focusPen = new Pen(Color.White, 1f) { DashStyle = DashStyle.Dot };
            var inset = 2f * u;
            // Subtracting 1 keeps the right and bottom edges of the outline inside the inset area.
            g.DrawRectangle(focusPen, rect.X + inset, rect.Y + inset, rect.Width - 2f * inset - 1f, rect.Height - 2f * inset - 1f);
        }
    }

    // --- 更新通知モード ---

    private void PaintNotice(Graphics g, Rectangle rect, AdBannerMode mode, float u, UpdateNotice notice)
    {
        // The geometry is recomputed on every paint, so a resize or a DPI change takes effect
        // without any cached state.
        var geometry = ComputeNoticeGeometry(g, rect, mode, notice);
        var critical = notice.Kind == UpdateNoticeKind.Critical;
        var left = critical ? CriticalLeft : NormalLeft;
        // The critical kind selects the red pair. Any other kind uses the green pair.
        var right = critical ? CriticalRight : NormalRight;

        int lighten = _hovering ? HoverLightenAmount : 0;
        using (var frame = RoundedRect(new RectangleF(rect.X + 0.5f, rect.Y + 0.5f, rect.Width - 1f, rect.Height - 1f), 4f * u))
        using (var fill = new LinearGradientBrush(rect, Lighten(left, lighten), Lighten(right, lighten), LinearGradientMode.Horizontal))
        using (var rim = new Pen(Border, 1f))
        {
            g.FillPath(fill, frame);
            g.DrawPath(rim, frame);
        }

        using var measure = MeasureFormat();
        using var chipFormat = new StringFormat(measure) { Alignment = StringAlignment.Center };
        using var chipFont = new Font("Yu Gothic UI", geometry.ChipFontPx, FontStyle.Bold, GraphicsUnit.Pixel);
        using var textFont = new Font("Yu Gothic UI", geometry.TextFontPx, FontStyle.Bold, GraphicsUnit.Pixel);
        // The chip is a white filled pill, and its text uses the left gradient colour of the
        // current kind.
        using (var chipPath = RoundedRect(geometry.Chip, 3f * u))
        using (var chipBrush = new SolidBrush(Color.White))
        using (var chipText = new SolidBrush(critical ? CriticalLeft : NormalLeft))
        {
            g.FillPath(chipBrush, chipPath);
            g.DrawString(notice.Chip, chipFont, chipText, geometry.Chip, chipFormat);
        }

        using (var textBrush = new SolidBrush(Color.White))
        {
            // geometry.Text is the Full or short notice text chosen during measuring. Truncated
            // text gets no slack so the ellipsis falls at the available width.
            g.DrawString(geometry.Text, textFont, textBrush, Widen(geometry.TextRect, geometry.Truncated ? 0f : WidenExtra), measure);
        }

        // More is null outside Full mode, so the "check" link only appears in the wide layout.
        if (geometry.More is { } r)
        {
            using var moreFont = new Font("Yu Gothic UI", geometry.MoreFontPx, _hovering ? FontStyle.Bold | FontStyle.Underline : FontStyle.Bold, GraphicsUnit.Pixel);
            using var moreBrush = new SolidBrush(MoreColor);
            g.DrawString("確認する ›", moreFont, moreBrush, Widen(r, WidenExtra), measure);
        }

        if (Focused && ShowFocusCues)
        {
            // 広告帯と同じ点線のフォーカス枠。
            using var focusPen = new Pen(Color.White, 1f) { DashStyle = DashStyle.Dot };
            var inset = 2f * u;
            g.DrawRectangle(focusPen, rect.X + inset, rect.Y + inset, rect.Width - 2f * inset - 1f, rect.Height - 2f * inset - 1f);
        }
    }

    /// <summary>
    /// 更新通知帯の実寸。<see cref="ComputeGeometry"/> と同じ考え方で、左に「vX.Y.Z」チップ、Full のときは右端に
    /// 「確認する ›」を置き、その間に本文を入る大きさの候補で載せる（どれも入らなければ切り詰める）。
    /// </summary>
    public static UpdateNoticeGeometry ComputeNoticeGeometry(Graphics g, Rectangle rect, AdBannerMode mode, UpdateNotice notice)
    {
        float u = rect.Height / 36f;
        float padX = 10f * u;

        static float Width(Graphics g, StringFormat format, string text, Font font) =>
            g.MeasureString(text, font, PointF.Empty, format).Width;

        using var measure = MeasureFormat();
        using var chipFont = new Font("Yu Gothic UI", NoticeChipFontPx * u, FontStyle.Bold, GraphicsUnit.Pixel);
        using var moreFont = new Font("Yu Gothic UI", NoticeMoreFontPx * u, FontStyle.Bold, GraphicsUnit.Pixel);
        float centerY = rect.Y + rect.Height / 2f;
        float left = rect.X + padX;

        // 「vX.Y.Z」チップ。
        float chipTextW = Width(g, measure, notice.Chip, chipFont) + 12f * u;
        // The chip is as tall as the promotion banner's name font, 16u, and centred vertically.
        var namePx = NameFontPx * u;
        var chip = new RectangleF(left, centerY - namePx / 2f, chipTextW, namePx);
        left += chipTextW + 8f * u;

        // Full 時は「確認する ›」を右端に予約してから残りへ本文を置く。
        RectangleF? more = null;
        // Without Full mode, the text may run to the right padding. With Full mode, it stops 12u
        // before the reserved link.
        float textRight = rect.Right - padX;
        if (mode == AdBannerMode.Full)
        {
            float moreW = Width(g, measure, "確認する ›", moreFont);
            more = new RectangleF(rect.Right - padX - moreW, rect.Y, moreW, rect.Height);
            textRight = more.Value.X - 12f * u;
        }

        string text = mode == AdBannerMode.Full ? notice.FullText : notice.ShortText;
        // The width is clamped at 0, so a very narrow banner still yields a valid, empty-width
        // text rectangle instead of a negative one.
        float maxTextWidth = Math.Max(0f, textRight - left);
        float noticeTextPx = 0f;
        bool truncated = false;
        // This full-width default is kept only when no candidate fits, which is exactly the
        // truncated case.
        var textRect = new RectangleF(left, rect.Y, maxTextWidth, rect.Height);
        // Unlike the promotion banner, the notice text is always drawn. When nothing fits,
        // noticeTextPx ends at the smallest candidate times u.
        foreach (float px in NoticeTextFontPxCandidates)
        {
            noticeTextPx = px * u;
            using var testFont = new Font("Yu Gothic UI", noticeTextPx, FontStyle.Bold, GraphicsUnit.Pixel);
            float textW = Width(g, measure, text, testFont);
            if (textW <= maxTextWidth)
            {
                textRect = new RectangleF(left, rect.Y, textW, rect.Height);
                break;
            }

            // 最小候補でも入らないときは切り落として載せる。
            if (px == NoticeTextFontPxCandidates[NoticeTextFontPxCandidates.Count - 1])
            {
                truncated = true;
            }
        }

        // The returned chip and link sizes are the fixed constants scaled by u. Only the body text
        // size varies.
        return new UpdateNoticeGeometry(chip, textRect, more, text, NoticeChipFontPx * u, noticeTextPx, NoticeMoreFontPx * u,
            truncated);
    }

    /// <summary>
    /// Only the width grows. The X position and the vertical centring are unchanged.
    /// </summary>
    private static RectangleF Widen(RectangleF r, float by) => new(r.X, r.Y, r.Width + by, r.Height);

    /// <summary>
    /// Alpha is dropped, giving an opaque colour. Each channel is capped, so 250 + 14 becomes 255.
    /// </summary>
    private static Color Lighten(Color c, int amount) =>
        Color.FromArgb(Math.Min(255, c.R + amount), Math.Min(255, c.G + amount), Math.Min(255, c.B + amount));

    private static GraphicsPath RoundedRect(RectangleF r, float radius)
    {
        // The diameter is at least 1, so a radius of 0 still gives a 1-pixel arc.
        float diameter = Math.Max(1f, radius * 2f);
        var path = new GraphicsPath();
        // The four arcs go clockwise from the top-left corner. CloseFigure adds the final left
        // edge, and the caller disposes the path.
        path.AddArc(r.X, r.Y, diameter, diameter, 180f, 90f);
        path.AddArc(r.Right - diameter, r.Y, diameter, diameter, 270f, 90f);
        path.AddArc(r.Right - diameter, r.Bottom - diameter, diameter, diameter, 0f, 90f);
        path.AddArc(r.X, r.Bottom - diameter, diameter, diameter, 90f, 90f);
        path.CloseFigure();
        return path;
    }
}
