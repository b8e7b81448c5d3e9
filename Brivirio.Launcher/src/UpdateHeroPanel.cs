/*
 * Paints a cover-scaled landscape under two darkening gradients, with a kicker, title and summary
 * for one release note, or fixed welcome text when none is set. A button near the bottom raises
 * ReadNotes. SetArticle stores the note, enables the button only for a non-null note, updates the
 * accessible name and repaints. OnResize places the button, and OnPaint fits the summary into the
 * space above the button's top edge.
 */
namespace Brivirio.Launcher;

internal sealed class UpdateHeroPanel : Panel
{
    private readonly Bitmap landscape = Theme.Image("Launcher.Harbour.png");
    private readonly LauncherButton read = new()
    {
        Text = "Read patch notes   →",
        Primary = true,
        PlayGlyph = false,
        Enabled = false
    };
    private Brivirio.Patching.ReleaseNote? article;
    internal event Action? ReadNotes;

    public UpdateHeroPanel()
    {
        // The background image rescales with the panel, so the whole surface is repainted on every
        // resize and painted off-screen.
        DoubleBuffered = true; ResizeRedraw = true;
        Controls.Add(read);
        read.Click += (_, _) => ReadNotes?.Invoke();
        AccessibleRole = AccessibleRole.Grouping;
    }

    internal void SetArticle(Brivirio.Patching.ReleaseNote? note)
    {
        article = note; read.Enabled = note is not null;
        AccessibleName = note is null
            ? "Stonewake. An untamed world."
            : note.FeatureTitle + " " + note.Summary;
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        var s = DeviceDpi / 96f;
        // Places the button 36 from the left and 76 above the bottom, scaled by DPI. Math.Max
        // keeps it from going above the top on short panels.
        read.SetBounds((int)(36 * s), Math.Max(0, Height - (int)(76 * s)), (int)(230 * s), (int)(42 * s));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Panels smaller than 2 by 2 pixels draw nothing.
        if (Width < 2 || Height < 2) return;

        var g = e.Graphics;
        var s = DeviceDpi / 96f;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;


        // Uses the larger ratio so the image covers both dimensions, centred and cropped. For
        // example, an 800x400 panel with a 1600x1200 image gives ratios 0.5 and 0.333, so the
        // image is drawn at 800x600 with y = -100.
        var scale = Math.Max((float)Width / landscape.Width, (float)Height / landscape.Height);
        var w = landscape.Width * scale; var h = landscape.Height * scale;
        g.DrawImage(landscape, (Width - w) / 2f, (Height - h) / 2f, w, h);
        // At angle 0 the shade runs from almost opaque background on the left to faint on the
        // right, behind the text. The second brush, at 90 degrees, darkens towards the bottom.
        using var shade = new System.Drawing.Drawing2D.LinearGradientBrush(
            ClientRectangle,
            Color.FromArgb(245, Theme.Background),
            Color.FromArgb(45, Theme.Background),
            0f);
        g.FillRectangle(shade, ClientRectangle);
        using var foreground = new System.Drawing.Drawing2D.LinearGradientBrush(
            ClientRectangle,
            Color.Transparent,
            Color.FromArgb(150, Theme.Background),
            90f);
        g.FillRectangle(foreground, ClientRectangle);

        var left = (int)(36 * s);
        var textWidth = Math.Min((int)(620 * s), Width - left * 2);
        using var kicker = new Font("Segoe UI", 9, FontStyle.Bold);
        // Uses the smaller title size when the panel is under 300 logical pixels tall.
        using var title = new Font("Georgia", Height / s < 300 ? 25 : 31);
        using var body = new Font("Segoe UI", 11);
        var kickerLabel = article is null
            ? "WELCOME TO STONEWAKE"
            : $"LATEST UPDATE {LauncherNewsPanel.Version(article)}   ·   {article.PublishedUtc.ToLocalTime():dd MMMM yyyy}";
        TextRenderer.DrawText(g, kickerLabel, kicker,
            new Rectangle(left, (int)(30 * s), textWidth, (int)(25 * s)), Theme.Gold,
            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        var titleText = article?.FeatureTitle ?? "Your next adventure awaits.";
        // Measures the wrapped title height so the summary starts 18 below it, however many lines
        // the title takes.
        var titleHeight = TextRenderer.MeasureText(
            g, titleText, title, new(textWidth, int.MaxValue),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
        TextRenderer.DrawText(g, titleText, title,
            new Rectangle(left, (int)(69 * s), textWidth, titleHeight),
            Theme.Text, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        var bodyTop = (int)(69 * s) + titleHeight + (int)(18 * s);
        // The summary gets the height left above the button, minus an 18 gap, clamped at 0. Text
        // that does not fit ends in an ellipsis.
        TextRenderer.DrawText(g, article?.Summary ?? "An untamed world. A place to call home.",
            body, new Rectangle(left, bodyTop, Math.Min(textWidth, (int)(500 * s)), Math.Max(0, read.Top - bodyTop - (int)(18 * s))),
            Theme.Text, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
    }

    protected override void Dispose(bool disposing)
    {
        // The bitmap is disposed together with the panel.
        if (disposing) landscape.Dispose();
        base.Dispose(disposing);
    }
}
