/*
 * Shows the launcher's news area: a header with two page buttons, an overview page holding a hero
 * panel for one featured note, and a journal page that pairs an owner-drawn release list with a
 * formatted article view. The host pushes state in through SetNotes, SetGameVersion and
 * SetReadArticles, which feed the featured-note choice (the note matching the game version, else
 * the first) and the NEW marker. Showing the journal, or changing the selection while it is
 * visible, renders the selected note and raises ArticleRead. The panel never adds to its read set
 * itself, so the marker clears only when the host calls SetReadArticles again.
 */
using System.Runtime.InteropServices;
using Brivirio.Patching;

namespace Brivirio.Launcher;

internal sealed class LauncherNewsPanel : UserControl
{
    private readonly LauncherButton latest, history;
    private readonly TableLayoutPanel overview, journal;
    private readonly UpdateHeroPanel hero;
    private readonly ListBox releases;
    private readonly RichTextBox article;
    private readonly Panel content;
    private ReleaseNotesFeed? feed;
    private string? preferredVersion;
    /// <summary>
    /// ContentVersion strings the host reports as read, compared ordinally. SetReadArticles
    /// replaces the whole set; nothing here adds to it.
    /// </summary>
    private HashSet<string> read = new(StringComparer.Ordinal);
    /// <summary>
    /// True while the journal page is visible. List selection changes only render an article when
    /// this is set.
    /// </summary>
    private bool showingHistory;
    /// <summary>
    /// True while the list is being repopulated, so clearing, refilling and reselecting items does
    /// not render or mark an article as read.
    /// </summary>
    private bool updatingList;

    internal event Action<ReleaseNote>? ArticleRead;
    /// <summary>
    /// Null when nothing is selected. SetNotes reads it before clearing the list so the same
    /// version can be reselected afterwards.
    /// </summary>
    internal string? SelectedVersion =>
        (releases.SelectedItem as ReleaseListEntry)?.Note.ContentVersion;

    public LauncherNewsPanel(Label channel)
    {
        BackColor = Theme.Background; ForeColor = Theme.Text; Margin = Padding.Empty;
        latest = new LauncherButton
        {
            Text = "&Latest update",
            Subtle = true,
            Dock = DockStyle.Fill
        };
        // Starts disabled and is enabled by the first SetNotes that carries notes. ShowJournal
        // also returns early while no feed is loaded.
        history = new LauncherButton
        {
            Text = "Patch &notes",
            Subtle = true,
            Dock = DockStyle.Fill,
            Enabled = false
        };
        var root = new TableLayoutPanel
        { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(root);

        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 5,
            RowCount = 1,
            Padding = new Padding(24, 12, 24, 10),
            Margin = Padding.Empty
        };
        // Header columns are the crest (42), the wordmark (takes the remaining width), and then
        // latest (125), history (145) and the channel label (110).
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var width in new[] { 125, 145, 110 })
        {
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width));
        }

        header.Controls.Add(new PictureBox
        {
            Image = Theme.Image("Launcher.Crest.png"),
            SizeMode = PictureBoxSizeMode.Zoom,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 8, 0),
            AccessibleName = "Stonewake game icon"
        }, 0, 0);
        var wordmark = Theme.Label("STONEWAKE", 18, Theme.Gold, FontStyle.Regular);
        wordmark.Font = new Font("Georgia", 18f);
        header.Controls.Add(wordmark, 1, 0);
        header.Controls.Add(latest, 2, 0);
        header.Controls.Add(history, 3, 0);
        channel.Dock = DockStyle.Fill;
        channel.TextAlign = ContentAlignment.MiddleRight;
        header.Controls.Add(channel, 4, 0);
        root.Controls.Add(header, 0, 0);

        content = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        root.Controls.Add(content, 0, 1);

        overview = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, Margin = Padding.Empty };
        overview.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        hero = new UpdateHeroPanel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        overview.Controls.Add(hero, 0, 0);

        journal = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Visible = false, Margin = Padding.Empty };
        journal.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 245));
        journal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var list = new TableLayoutPanel
        { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Theme.Panel, Padding = new Padding(14,14,14,10), Margin = Padding.Empty };
        list.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        list.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        list.Controls.Add(Theme.Label("RELEASE HISTORY", 8, Theme.Gold, FontStyle.Bold), 0, 0);
        releases = new ListBox
        { Dock = DockStyle.Fill, BackColor = Theme.Panel, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 90, IntegralHeight = false, AccessibleName = "Release history" };
        list.Controls.Add(releases, 0, 1);
        journal.Controls.Add(list, 0, 0);

        article = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Background,
            ForeColor = Theme.Text,
            DetectUrls = false,
            WordWrap = true,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            AccessibleName = "Patch notes",
            Font = new("Segoe UI", 10.5f)
        };
        var articlePanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28, 20, 24, 12), Margin = Padding.Empty };
        articlePanel.Controls.Add(article);
        journal.Controls.Add(articlePanel, 1, 0);
        // Both pages fill the same panel. Visible and BringToFront decide which one shows, and the
        // journal starts hidden.
        content.Controls.Add(overview);
        content.Controls.Add(journal);

        releases.DrawItem += DrawRelease;
        releases.SelectedIndexChanged += (_, _) => { if (!updatingList && showingHistory) ShowSelectedArticle(markRead: true); };
        latest.Click += (_, _) => ShowOverview();
        history.Click += (_, _) => ShowJournal();
        hero.ReadNotes += ShowJournal;
        // With no note, the hero shows its welcome text and keeps its button disabled until a feed
        // arrives.
        hero.SetArticle(null);
        // Item height follows the device DPI. For example, at 144 DPI it becomes 90 * 144 / 96 =
        // 135.
        Resize += (_, _) => releases.ItemHeight = (int)(90 * DeviceDpi / 96f);
    }

    internal void SetReadArticles(IEnumerable<string> articles)
    {
        // The set is replaced, not merged, and matching is case-sensitive.
        read = new(articles, StringComparer.Ordinal);
        RefreshUnread();
        // Repaints the list so its NEW labels follow the new read set.
        releases.Invalidate();
    }

    internal void SetGameVersion(string? version)
    {
        preferredVersion = version;
        SelectFeatured();
        RefreshUnread();
    }

    internal void SetNotes(ReleaseNotesResult result)
    {
        // Results without notes, or with the same feed Revision as the current one, are ignored so
        // repeated polls do not rebuild the list.
        if (result.Notes is null || feed?.Revision == result.Notes.Feed.Revision) return;
        // Captured before Clear, because clearing the items drops the selection.
        var selected = SelectedVersion;
        feed = result.Notes.Feed;
        updatingList = true;
        releases.BeginUpdate();
        releases.Items.Clear();
        foreach (var note in feed.Articles)
        {
            releases.Items.Add(new ReleaseListEntry(note));
        }

        releases.EndUpdate();
        history.Enabled = true;
        // Reselects the previously selected version if the new feed still has it, otherwise the
        // first item.
        var index = Array.FindIndex(feed.Articles, n => n.ContentVersion == selected);
        releases.SelectedIndex = index >= 0 ? index : 0;
        // The flag is cleared before the explicit render below, which passes markRead false so a
        // feed refresh is not counted as a read.
        updatingList = false;
        SelectFeatured();
        RefreshUnread();
        if (showingHistory) ShowSelectedArticle(markRead: false);
    }

    /// <summary>
    /// Note whose ContentVersion equals the game version, else the first article, else null when
    /// there is no feed. For example, a preferred version missing from the feed yields the first
    /// article.
    /// </summary>
    private ReleaseNote? Featured => feed?.Articles
        .FirstOrDefault(n => n.ContentVersion == preferredVersion) ?? feed?.Articles.FirstOrDefault();

    private void SelectFeatured()
    {
        hero.SetArticle(Featured);
    }

    private void RefreshUnread()
    {
        // Only the featured note drives the marker; other unread notes do not set it.
        history.Text = Featured is { } note && !read.Contains(note.ContentVersion)
            ? "Patch &notes  ·  NEW"
            : "Patch &notes";
    }

    private void ShowOverview()
    {
        showingHistory = false;
        journal.Visible = false;
        overview.Visible = true;
        overview.BringToFront();
    }

    private void ShowJournal()
    {
        if (feed is null) return;
        showingHistory = true;
        overview.Visible = false;
        journal.Visible = true;
        journal.BringToFront();
        // Selects the featured note and falls back to index 0 when FindIndex returns -1. If the
        // index changes, the SelectedIndexChanged handler also renders and raises ArticleRead,
        // because showingHistory is already true. The explicit call below covers an unchanged
        // index.
        var index = Array.FindIndex(feed.Articles, n => n.ContentVersion == Featured?.ContentVersion);
        releases.SelectedIndex = Math.Max(0, index);
        ShowSelectedArticle(markRead: true);
        article.Focus();
    }

    private void ShowSelectedArticle(bool markRead)
    {
        // The positional pattern deconstructs the list record. With no selection, the previous
        // article text stays in place.
        if (releases.SelectedItem is not ReleaseListEntry(var note)) return;
        article.SuspendLayout();
        article.Clear();
        // Append adds its own newline, so a text ending in "\n" leaves a blank line after each
        // block.
        Append($"UPDATE {Version(note)}  ·  {note.PublishedUtc.ToLocalTime():dd MMMM yyyy}\n", "Segoe UI", 9, Theme.Gold);
        Append(note.Title + "\n", "Georgia", 23, Theme.Text);
        Append(note.Summary + "\n", "Segoe UI", 11, Theme.Muted);
        foreach (var section in note.Sections)
        {
            Append(section.Heading + "\n", "Segoe UI", 11, Theme.Gold, FontStyle.Bold);
            foreach (var paragraph in section.Paragraphs) Append(paragraph + "\n", "Segoe UI", 10.5f, Theme.Text);
            foreach (var bullet in section.Bullets) Append("•  " + bullet + "\n", "Segoe UI", 10.5f, Theme.Text);
        }

        Append("The Stonewake team", "Segoe UI", 9, Theme.Muted);
        // Puts the caret at the start and scrolls to it, so each article opens at its top.
        article.Select(0, 0); article.ScrollToCaret(); article.ResumeLayout();
        article.AccessibleDescription = "Update " + Version(note) + ": " + note.Title;
        if (markRead) ArticleRead?.Invoke(note);
    }

    /// <summary>
    /// Returns the first run of digits that is bounded by the string's start or end or by hyphens.
    /// For example, "patch-42-hotfix" gives "42", while "1.2.3" has no such run and is returned
    /// whole.
    /// </summary>
    internal static string Version(ReleaseNote note)
    {
        var match = System.Text.RegularExpressions.Regex.Match(
            note.ContentVersion, @"(?:^|-)(\d+)(?:-|$)");
        return match.Success ? match.Groups[1].Value : note.ContentVersion;
    }

    private sealed record ReleaseListEntry(ReleaseNote Note)
    {
        /// <summary>
        /// Item text that the ListBox exposes; the visible item is painted by DrawRelease instead.
        /// </summary>
        public override string ToString() => "Update " + Version(Note) + ": " + Note.Title;
    }

    private void DrawRelease(object? sender, DrawItemEventArgs e)
    {
        // The event can arrive with index -1 when the list has no items.
        if (e.Index < 0 || releases.Items[e.Index] is not ReleaseListEntry(var n)) return;
        var selected = (e.State & DrawItemState.Selected) != 0;
        var g = e.Graphics;
        using var fill = new SolidBrush(selected ? Color.FromArgb(32, 42, 47) : Theme.Panel);
        g.FillRectangle(fill, e.Bounds);
        var scale = DeviceDpi / 96f;
        var margin = (int)(12 * scale);
        // Selected rows get a gold bar on the left edge, 2 pixels wide at 96 DPI.
        if (selected) using (var bar = new SolidBrush(Theme.Gold)) g.FillRectangle(bar, e.Bounds.X, e.Bounds.Y, (int)(2 * scale), e.Bounds.Height);
        var x = e.Bounds.X + margin;
        var width = e.Bounds.Width - margin * 2;
        using var small = new Font("Segoe UI", 8); using var body = new Font("Segoe UI", 10);
        // Adds NEW under the same rule as RefreshUnread: only on the featured note, and only while
        // it is unread.
        var label = "UPDATE " + Version(n) + (n.ContentVersion == Featured?.ContentVersion && !read.Contains(n.ContentVersion) ? "  ·  NEW" : "");
        // The three text rows use offsets at 96 DPI scaled by DPI, so they fit the scaled 90-pixel
        // item height. The label sits at 10, the title at 30 with 35 of height for a wrapped
        // second line, and the date 23 above the bottom.
        TextRenderer.DrawText(g, label, small, new Rectangle(x, e.Bounds.Y + (int)(10 * scale), width, (int)(17 * scale)), Theme.Gold,
            TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, n.Title, body, new Rectangle(x, e.Bounds.Y + (int)(30 * scale), width, (int)(35 * scale)), Theme.Text,
            TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, n.PublishedUtc.ToLocalTime().ToString("dd MMM yyyy", System.Globalization.CultureInfo.CurrentCulture),
            small, new Rectangle(x, e.Bounds.Bottom - (int)(23 * scale), width, (int)(17 * scale)), Theme.Muted,
            TextFormatFlags.EndEllipsis);
        e.DrawFocusRectangle();
    }

    private void Append(string text, string family, float size, Color color, FontStyle style = FontStyle.Regular)
    {
        // Moves the caret to the end so the colour and font set next apply to the appended text.
        article.SelectionStart = article.TextLength;
        article.SelectionColor = color;
        using var font = new Font(family, size, style);
        article.SelectionFont = font;
        article.AppendText(text + "\n");
    }
}
