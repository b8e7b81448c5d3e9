/*
 * Holds the launcher's dark palette and helpers for embedded artwork, labels and rounded paths,
 * plus three owner-drawn WinForms controls built on them. ReadyPanel paints a status dot above a
 * heading and version line. LandscapePanel paints harbour artwork scaled to cover the panel, with
 * gradient washes, a haloed crest and a shadowed wordmark. LauncherButton paints its own rounded
 * fill, border, text and optional play triangle from its hover, press, focus and enabled state.
 * All layout sizes are written for 96 DPI and multiplied by DeviceDpi / 96.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;

namespace Brivirio.Launcher;

internal static class Theme
{
    /// <summary>
    /// The controls below paint with these colours directly rather than inheriting them from their
    /// parent.
    /// </summary>
    public static readonly Color Background = Color.FromArgb(15, 20, 26);
    public static readonly Color Panel = Color.FromArgb(20, 27, 34);
    public static readonly Color Border = Color.FromArgb(48, 59, 68);
    public static readonly Color Gold = Color.FromArgb(205, 175, 113);
    public static readonly Color Text = Color.FromArgb(233, 231, 221);
    public static readonly Color Muted = Color.FromArgb(150, 163, 175);
    public static readonly Color Jade = Color.FromArgb(102, 195, 157);
    public static readonly Color Error = Color.FromArgb(237, 154, 137);

    /// <summary>
    /// Looks up a manifest resource by its full name and throws naming it when it is missing. The
    /// caller disposes the stream.
    /// </summary>
    public static Stream Resource(string name)
    {
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("Missing launcher artwork: " + name);
    }

    /// <summary>
    /// GDI+ needs the stream kept open for an image loaded from it, so the image is copied into a
    /// new Bitmap that stays valid after both are disposed here.
    /// </summary>
    public static Bitmap Image(string name)
    {
        using var stream = Resource(name);
        using var image = System.Drawing.Image.FromStream(stream);
        return new(image);
    }

    /// <summary>
    /// Builds a label that fills its layout cell, keeps one left-aligned line with an ellipsis when
    /// too long, and shows "&amp;" literally because UseMnemonic is off.
    /// </summary>
    public static Label Label(string text, float size, Color color, FontStyle style = FontStyle.Regular)
    {
        return new()
        {
            Text = text,
            Font = new("Segoe UI", size, style),
            ForeColor = color,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            UseMnemonic = false
        };
    }

    /// <summary>
    /// Joins four 90° corner arcs clockwise from the top-left, and AddArc connects them with
    /// straight edges. The diameter is clamped to the shorter side, so bounds of 100×20 with radius
    /// 12 give diameter 20 and fully round ends. The caller disposes the path.
    /// </summary>
    public static GraphicsPath RoundedRectangle(RectangleF bounds, float radius)
    {
        var diameter = Math.Min(radius * 2f, Math.Min(bounds.Width, bounds.Height));
        var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

}

internal sealed class ReadyPanel : Panel
{
    /// <summary>
    /// These are shown until SetContent is called.
    /// </summary>
    private string heading = "Ready to play";
    private string version = "";

    public ReadyPanel()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        AccessibleRole = AccessibleRole.Grouping;
    }

    /// <summary>
    /// The text is painted rather than held in child controls, so AccessibleName carries it for
    /// assistive tools, and Invalidate repaints it.
    /// </summary>
    public void SetContent(string title, string release)
    {
        heading = title;
        version = release;
        AccessibleName = title + ". " + release;
        Invalidate();
    }

    /// <summary>
    /// Centres a 64 px block vertically: the title sits in 36 px, and the version line starts 40 px
    /// down and is 22 px tall. The dot sits at the left edge 12 px below the block top, and the
    /// text starts 24 px in. At 144 DPI the scale is 1.5, giving a 36 px indent and a 96 px block.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Width < 2 || Height < 2) return;
        var graphics = e.Graphics;
        var scale = DeviceDpi / 96f;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var left = (int)(24 * scale);
        var width = Width - left;
        var top = (Height - (int)(64 * scale)) / 2;
        using var readyDot = new SolidBrush(Theme.Jade);
        graphics.FillEllipse(readyDot, 0, top + 12 * scale, 7 * scale, 7 * scale);
        using var titleFont = new Font("Segoe UI", 19, FontStyle.Bold);
        using var versionFont = new Font("Segoe UI", 10);
        TextRenderer.DrawText(graphics, heading, titleFont, new Rectangle(left, top, width, (int)(36 * scale)), Theme.Text,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(graphics, version, versionFont, new Rectangle(left, top + (int)(40 * scale), width, (int)(22 * scale)),
            Theme.Muted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }
}

internal sealed class LandscapePanel : Panel
{
    /// <summary>
    /// Both bitmaps live for the control's lifetime and are released in Dispose.
    /// </summary>
    private readonly Bitmap landscape = Theme.Image("Launcher.Harbour.png");
    private readonly Bitmap crest = Theme.Image("Launcher.Crest.png");

    public LandscapePanel()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        AccessibleName = "Stonewake name and crest over Human and Troll harbour battle artwork";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Width <= 0 || Height <= 0) return;
        var graphics = e.Graphics;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // Uses the larger of the two ratios so the image covers both dimensions, and centring
        // crops the overflow evenly. A 1600×900 image in an 800×600 panel scales by 0.667 to
        // 1067×600 and is drawn at x = -133.
        var scale = Math.Max((float)Width / landscape.Width, (float)Height / landscape.Height);
        var imageWidth = landscape.Width * scale;
        var imageHeight = landscape.Height * scale;
        graphics.DrawImage(landscape, (Width - imageWidth) / 2, (Height - imageHeight) / 2, imageWidth, imageHeight);
        // At angle 0 this wash fades horizontally from alpha 95 on the left to 5 on the right. The
        // next wash, at 90°, goes from transparent at the top to alpha 215 of Panel at the bottom.
        using var topWash = new LinearGradientBrush(ClientRectangle, Color.FromArgb(95, Theme.Background),
            Color.FromArgb(5, Theme.Background), 0f);
        graphics.FillRectangle(topWash, ClientRectangle);
        using var bottomWash = new LinearGradientBrush(ClientRectangle, Color.Transparent,
            Color.FromArgb(215, Theme.Panel), 90);
        graphics.FillRectangle(bottomWash, ClientRectangle);
        var dpi = DeviceDpi / 96f;
        // The crest is 128 px at 96 DPI but never more than 36% of the panel height. Its left edge
        // is 40 px in and its bottom is 48 px above the panel bottom.
        var size = Math.Min(128 * dpi, Height * 0.36f);
        var crestCenterX = 40 * dpi + size / 2;
        var crestCenterY = Height - size / 2 - 48 * dpi;
        // The halo is a circle 1.6 times the crest size, shading from translucent Background at
        // its centre to transparent at its rim.
        var halo = new RectangleF(crestCenterX - size * 0.8f, crestCenterY - size * 0.8f, size * 1.6f, size * 1.6f);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = new GraphicsPath())
        {
            path.AddEllipse(halo);
            using var haloBrush = new PathGradientBrush(path)
            {
                CenterColor = Color.FromArgb(140, Theme.Background),
                SurroundColors = [Color.Transparent]
            };
            graphics.FillEllipse(haloBrush, halo);
        }
        graphics.DrawImage(crest, crestCenterX - size / 2, crestCenterY - size / 2, size, size);
        using var wordmark = new Font("Georgia", 32, FontStyle.Bold);
        // The wordmark starts 0.12 × size past the crest's right edge, in an 84 px box centred on
        // the crest, and stops 32 px from the right.
        var textLeft = (int)(crestCenterX + size * 0.62f);
        var bounds = new Rectangle(textLeft, (int)(crestCenterY - 42 * dpi), Width - textLeft - (int)(32 * dpi), (int)(84 * dpi));
        // The shadow is drawn first, offset 2 px right and 3 px down in Background, so the gold
        // text lands on top of it.
        var shadow = bounds;
        shadow.Offset((int)(2 * dpi), (int)(3 * dpi));
        TextRenderer.DrawText(graphics, "STONEWAKE", wordmark, shadow, Theme.Background,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(graphics, "STONEWAKE", wordmark, bounds, Theme.Gold,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        using var border = new Pen(Theme.Border);
        graphics.DrawLine(border, 0, Height - 1, Width, Height - 1);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            landscape.Dispose();
            crest.Dispose();
        }
        base.Dispose(disposing);
    }
}

internal sealed class LauncherButton : Button
{
    /// <summary>
    /// Every change to these flags invalidates the control so the next paint reflects it.
    /// </summary>
    private bool hovered, pressed;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Primary { get; init; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Subtle { get; init; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool PlayGlyph { get; init; } = true;

    public LauncherButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.UserPaint, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Theme.Panel;
        ForeColor = Theme.Text;
        Cursor = Cursors.Hand;
        Font = new("Segoe UI", 9);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Leaving also clears pressed, so dragging off the button drops the pressed look.
        hovered = pressed = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        pressed = true;
        Invalidate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        pressed = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        Invalidate();
        base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        Invalidate();
        base.OnLostFocus(e);
    }

    /// <summary>
    /// Bounds are inset 1 px and shrunk by 3 so the antialiased border stays inside the control.
    /// For the fill, disabled overrides pressed, which overrides hover or focus.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        if (Width < 2 || Height < 2) return;
        var graphics = e.Graphics;
        graphics.Clear(Parent?.BackColor ?? Theme.Panel);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var scale = DeviceDpi / 96f;
        var bounds = new Rectangle(1, 1, Width - 3, Height - 3);
        var interactive = Enabled && (hovered || Focused);
        var fill = Primary ? Theme.Gold : Color.FromArgb(28, 37, 46);
        if (!Enabled) fill = Color.FromArgb(31, 39, 47);
        else if (pressed) fill = ControlPaint.Dark(fill, .1f);
        else if (interactive) fill = ControlPaint.Light(fill, .08f);
        using var path = Theme.RoundedRectangle(bounds, 6 * scale);
        // A Subtle button draws no fill or border until hovered or focused.
        if (!Subtle || interactive)
        {
            using var brush = new SolidBrush(fill);
            graphics.FillPath(brush, path);
        }
        if (!Subtle || interactive)
        {
            // The border is Gold when interactive. A Primary button otherwise uses its fill colour
            // so no outline shows, and other buttons use Border.
            using var border = new Pen(Enabled && interactive ? Theme.Gold : Primary ? fill : Theme.Border);
            graphics.DrawPath(border, path);
        }
        var textColor = !Enabled ? Theme.Muted : Primary ? Color.FromArgb(27, 26, 22) : (Subtle && !interactive ? Theme.Muted : Theme.Text);
        var textBounds = bounds;
        if (Primary && PlayGlyph)
        {
            // The "&" characters are removed so the measured width matches the label as drawn. The
            // triangle ends 6 px before the centred label begins: with Width 200 and a label 60
            // wide at scale 1, the glyph spans x 56 to 64.
            var text = Text.Replace("&", "");
            var labelWidth = TextRenderer.MeasureText(graphics, text, Font, Size.Empty,
                TextFormatFlags.NoPadding).Width;
            var glyphLeft = (Width - labelWidth) / 2f - 14 * scale;
            var glyphCenter = Height / 2f;
            using (var glyphBrush = new SolidBrush(textColor))
                graphics.FillPolygon(glyphBrush,
                    [new PointF(glyphLeft, glyphCenter - 5 * scale), new PointF(glyphLeft, glyphCenter + 5 * scale),
                     new PointF(glyphLeft + 8 * scale, glyphCenter)]);
            // The text box is shifted without being narrowed, so the centred label moves 10 px
            // right, clear of the glyph.
            textBounds.X += (int)(10 * scale);
        }
        var style = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
        // The mnemonic underline is drawn only when Windows is showing keyboard cues.
        if (!ShowKeyboardCues) style |= TextFormatFlags.HidePrefix;
        TextRenderer.DrawText(graphics, Text, Font, textBounds, textColor, style);
        if (Focused && ShowFocusCues)
        {
            ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(bounds, -5, -5), textColor, fill);
        }
    }
}
