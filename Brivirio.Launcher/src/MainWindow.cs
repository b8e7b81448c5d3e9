/*
 * Runs the launcher in one of three roles: the self-update host, a launcher acknowledging a
 * finished update, or a normal start that first recovers any interrupted update. In the normal
 * role, MainWindow reads the trust configuration and builds an Installer and a ReleaseNotesClient
 * from it. When first shown, the window tries a launcher self-update before it checks the game.
 * After that, status refreshes run on a timer and around each game session, and one busy flag
 * keeps refreshes and clicks from starting a second install. Exceptions of the kinds accepted by
 * Expected are shown in the footer, while any other kind still propagates.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Brivirio.Patching;

namespace Brivirio.Launcher;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread. The return value is the
    /// process exit code, and 1 is used only when an acknowledgement fails.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // The self-extracting bundle reports its extraction folder as the base directory; the
        // launcher folder is the one holding the executable.
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Path.GetDirectoryName(Environment.ProcessPath) + Path.DirectorySeparatorChar);
        // The self-update host is a copy of this executable run from its job folder.
        if (string.Equals(Path.GetFileName(Environment.ProcessPath), LauncherUpdater.HostName, StringComparison.OrdinalIgnoreCase))
            return LauncherSelfUpdate.ApplyAsync(Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar)).GetAwaiter().GetResult();
        // Carries a startup failure into the window so that it is shown instead of silently ending
        // the process.
        string? error = null;
        try
        {
            // The list pattern matches exactly three arguments: the flag, the job and the nonce.
            if (args is ["--launcher-update-ack", var job, var nonce])
            {
                LauncherSelfUpdate.AcknowledgeAsync(job, nonce).GetAwaiter().GetResult();
                // A true result ends this process with code 0 before any window is created.
                if (LauncherExecutableMigration.RedirectAfterAcknowledgementAsync(job).GetAwaiter().GetResult()) return 0;
            }
            else
            {
                // Recovery runs before the redirect check and before the window reads any launcher
                // files.
                LauncherSelfUpdate.RecoverAsync().GetAwaiter().GetResult();
                if (LauncherExecutableMigration.RedirectAsync(args).GetAwaiter().GetResult()) return 0;
            }
        }
        catch (Exception exception) when (MainWindow.Expected(exception))
        {
            // Without an acknowledgement the update host rolls back, so this launcher steps aside.
            if (args is ["--launcher-update-ack", ..]) return 1;
            // Only exception kinds accepted by Expected reach this point; any other kind ends the
            // process.
            error = exception.Message;
        }
        // This must run before the first form is created.
        ApplicationConfiguration.Initialize();
        // The flag may appear anywhere in the arguments, and it disables only this run's launcher
        // update check.
        Application.Run(new MainWindow(error, args.Contains("--skip-launcher-update-once")));
        return 0;
    }
}

/// <summary>
/// The launcher window: artwork or news above, and a footer with the game's state and its action.
/// </summary>
internal sealed class MainWindow : Form
{
    /// <summary>
    /// Selects the installer's channel, the release-notes cache file name and the label on the news
    /// panel.
    /// </summary>
    private const string Channel = "live";
    /// <summary>
    /// Main resets the base directory, so this is the folder of the executable and not a bundle's
    /// extraction folder.
    /// </summary>
    private readonly string launcherFolder = Path.GetFullPath(AppContext.BaseDirectory);
    /// <summary>
    /// Holds the saved installation folder, the read-article marks and the release-notes cache.
    /// </summary>
    private readonly string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brivirio");
    /// <summary>
    /// One client is shared by the launcher update, the notes refresh and the game status checks,
    /// and it is disposed with the form.
    /// </summary>
    private readonly HttpClient http = new();
    private readonly LandscapePanel landscape = new() { Dock = DockStyle.Fill };
    private readonly LauncherNewsPanel news;
    private readonly ReadyPanel ready = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly Label status = Theme.Label("", 10, Theme.Muted);
    private readonly LauncherButton action = new() { Primary = true, Text = "&Install", Dock = DockStyle.Fill, Enabled = false };
    /// <summary>
    /// 120,000 ms is two minutes, and the timer is started only after the first refresh in OnShown.
    /// </summary>
    private readonly System.Windows.Forms.Timer poll = new() { Interval = 120_000 };
    private readonly bool skipLauncherUpdate;
    /// <summary>
    /// These three stay null when the trust configuration cannot be read, and every method checks
    /// them before use.
    /// </summary>
    private readonly LauncherTrust? trust;
    private readonly Installer? installer;
    private readonly ReleaseNotesClient? notes;
    /// <summary>
    /// Holds the last status read from the installer; it is null until the first refresh succeeds.
    /// </summary>
    private GameUpdateStatus? game;
    /// <summary>
    /// True while InstallAsync runs. RefreshAsync and InstallAsync both return early while it is
    /// set, so timer ticks and clicks cannot start overlapping installs.
    /// </summary>
    private bool busy;

    /// <summary>
    /// Lists the failures treated as recoverable. Every catch in this file filters on it, so
    /// programming errors outside this list are not swallowed.
    /// </summary>
    internal static bool Expected(Exception exception) => exception is IOException or UnauthorizedAccessException or
        InvalidDataException or HttpRequestException or JsonException or CryptographicException or ArgumentException or
        InvalidOperationException or System.ComponentModel.Win32Exception or TaskCanceledException;

    public MainWindow(string? startError, bool skipLauncherUpdate)
    {
        this.skipLauncherUpdate = skipLauncherUpdate;
        Text = "Stonewake";
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        ClientSize = new Size(1120, 700);
        MinimumSize = new Size(860, 560);
        StartPosition = FormStartPosition.CenterScreen;
        // Created here rather than in a field initializer because its label is built from Channel.
        news = new LauncherNewsPanel(Theme.Label(Channel.ToUpperInvariant(), 9, Theme.Muted)) { Dock = DockStyle.Fill, Visible = false };

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The footer row is fixed at 100 pixels, and the content row takes the rest of the height.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
        var content = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        // The landscape and news panels share one area, and ShowGame shows exactly one of them.
        content.Controls.Add(landscape);
        content.Controls.Add(news);
        root.Controls.Add(content, 0, 0);
        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Theme.Panel,
            Padding = new Padding(32, 20, 32, 20),
            Margin = Padding.Empty
        };
        footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The action button gets a fixed 220-pixel column, and the state area takes the rest of
        // the width.
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
        var state = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        // The ready panel and the status label overlap, and ShowStatus or ShowGame makes exactly
        // one of them visible.
        state.Controls.Add(ready);
        state.Controls.Add(status);
        footer.Controls.Add(state, 0, 0);
        footer.Controls.Add(action, 1, 0);
        root.Controls.Add(footer, 0, 1);
        Controls.Add(root);

        action.Click += async (_, _) => await ActAsync();
        // Re-reads the marks from disk, adds the article's version and saves them before updating
        // the panel, so marks survive restarts.
        news.ArticleRead += note => { var read = ReadArticles(); read.Add(note.ContentVersion); SaveReadArticles(read); news.SetReadArticles(read); };
        poll.Tick += async (_, _) => await RefreshAsync();
        try
        {
            // A failure here leaves trust, installer and notes all null, so OnShown then does
            // nothing beyond showing the error.
            trust = LauncherUpdater.ReadTrust(launcherFolder);
            installer = new Installer(GameRoot(), new HttpPatchSource(trust.PatchBaseUrl), trust.PublicKeyPem, Channel);
            notes = new ReleaseNotesClient(Path.Combine(userData, "release-notes-" + Channel + ".json"), trust.PatchBaseUrl, trust.PublicKeyPem, Channel);
            news.SetReadArticles(ReadArticles());
            news.SetNotes(notes.ReadSaved());
        }
        catch (Exception exception) when (Expected(exception))
        {
            // The ??= keeps an error already passed in from Main rather than replacing it.
            startError ??= "The launcher configuration cannot be read: " + exception.Message;
        }
        if (startError is not null) ShowError(startError);
    }

    private string SavedFolderPath => Path.Combine(userData, "installation-folder.txt");

    /// <summary>
    /// Passes the saved folder trimmed, or null when no folder was ever saved.
    /// </summary>
    private string GameRoot() => InstallationLocation.Resolve(launcherFolder,
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        File.Exists(SavedFolderPath) ? File.ReadAllText(SavedFolderPath).Trim() : null);

    private string ReadArticlesPath => Path.Combine(userData, "read-articles.json");

    private HashSet<string> ReadArticles()
    {
        // A missing, unreadable or malformed file gives an empty set, so damage only clears the
        // read marks.
        try { return File.Exists(ReadArticlesPath) ? Format.Read<HashSet<string>>(File.ReadAllBytes(ReadArticlesPath)) : []; }
        catch (Exception exception) when (Expected(exception)) { return []; }
    }

    private void SaveReadArticles(HashSet<string> read)
    {
        // Write failures are ignored, so the marks are kept only for this session.
        try { Format.AtomicWrite(ReadArticlesPath, Format.Serialize(read)); }
        catch (Exception exception) when (Expected(exception)) { }
    }

    /// <summary>
    /// An async void override, because the form event cannot await. With no trust nothing runs, and
    /// the poll timer never starts.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (trust is null) return;
        // A true result means the window is already closing for the update host, so no refresh
        // follows.
        if (!skipLauncherUpdate && await UpdateLauncherAsync()) return;
        await RefreshAsync();
        poll.Start();
    }

    /// <summary>
    /// Prepares a newer signed launcher, hands it to the update host and closes; false when there
    /// is nothing to update or the update could not be prepared.
    /// </summary>
    private async Task<bool> UpdateLauncherAsync()
    {
        try
        {
            var updater = LauncherSelfUpdate.Engine(launcherFolder);
            var release = await updater.LatestAsync(http, CancellationToken.None);
            // A null release means nothing newer exists. FailedBefore skips a release whose
            // manifest already rolled back, so a broken release is not retried on every start.
            if (release is null || updater.FailedBefore(release.ManifestHash)) return false;
            ShowStatus("Updating the launcher to " + release.Release.LauncherVersion + "…");
            using var self = Process.GetCurrentProcess();
            // The process id and start time together identify this process instance, since an id
            // alone can be reused after the process exits.
            var job = await updater.PrepareAsync(release, http, self.Id, self.StartTime.ToUniversalTime().Ticks);
            // Program.Main recognises the host by this file name and runs it from the job folder.
            using var host = Process.Start(new ProcessStartInfo(Path.Combine(job, LauncherUpdater.HostName)) { WorkingDirectory = job, UseShellExecute = false });
            Close();
            return true;
        }
        catch (Exception exception) when (Expected(exception))
        {
            ShowError("The launcher could not update itself: " + exception.Message);
            return false;
        }
    }

    private async Task RefreshAsync()
    {
        // Notes refresh even while an install is busy; only the game status part is skipped then.
        if (notes is not null) news.SetNotes(await notes.RefreshAsync(http, CancellationToken.None));
        if (installer is null || busy) return;
        try
        {
            game = await installer.StatusAsync();
            ShowGame();
            // Tests show this is false for a first install, so only updates and resumes of pending
            // installs start without a click.
            if (game.CanAutomaticallyInstall) await InstallAsync();
        }
        catch (Exception exception) when (Expected(exception))
        {
            ShowError(exception.Message);
        }
    }

    private void ShowGame()
    {
        if (game is null) return;
        news.Visible = game.Installed is not null;
        landscape.Visible = game.Installed is null;
        news.SetGameVersion(game.Installed?.ContentVersion);
        // The label is Install with no game installed, Update when an update is needed or pending,
        // and Play otherwise.
        action.Text = game.Installed is null ? "&Install" : game.NeedsUpdate || game.Pending ? "&Update" : "&Play";
        // The && binds before the ||, so the button is enabled when the game is ready, or when the
        // realm matches and the game is not running.
        action.Enabled = game.Ready || game.RealmMatches && game.RunningMessage is null;
        // The order sets priority: ready, then running, then realm mismatch, then not installed,
        // and otherwise an update waiting.
        if (game.Ready)
        {
            ready.SetContent("Ready to play", "Version " + game.Installed!.ContentVersion);
            ready.Visible = true;
            status.Visible = false;
        }
        else if (game.RunningMessage is not null) ShowStatus(game.RunningMessage);
        else if (!game.RealmMatches)
            ShowStatus("Release " + game.Latest.Manifest.ContentVersion + " is not yet open on the realm, which runs " + game.Realm.ContentVersion + ".");
        else if (game.Installed is null && !game.Pending) ShowStatus("Stonewake is not installed yet.");
        else ShowStatus("Update " + game.Latest.Manifest.ContentVersion + " is ready to install.");
    }

    private async Task ActAsync()
    {
        // Every click that is not a Play click installs or updates.
        if (game?.Ready == true) await PlayAsync();
        else await InstallAsync();
    }

    private async Task InstallAsync()
    {
        if (installer is null || game is null || busy) return;
        busy = true;
        action.Enabled = false;
        try
        {
            Directory.CreateDirectory(userData);
            // The root is recorded before installing, so GameRoot resolves the same folder on the
            // next start even if this install is interrupted.
            await File.WriteAllTextAsync(SavedFolderPath, installer.Root);
            var progress = new Progress<PatchProgress>(p => ShowStatus(
                $"{p.Phase} {p.File}  ·  {(p.Total > 0 ? 100 * p.Completed / p.Total : 100)}%  ·  {p.Downloaded / 1_048_576.0:0.0} MB downloaded"));
            await installer.InstallAsync(game.Latest, progress);
            // The status is re-read instead of assuming that the install succeeded.
            game = await installer.StatusAsync();
            ShowGame();
        }
        catch (Exception exception) when (Expected(exception))
        {
            ShowError(exception.Message);
            // The button is re-enabled only on failure; on success ShowGame decides its state.
            action.Enabled = true;
        }
        finally { busy = false; }
    }

    private async Task PlayAsync()
    {
        // The pattern both checks that a game is installed and binds its manifest.
        if (installer is null || game?.Installed is not { } manifest) return;
        try
        {
            // The executable path comes from the manifest, resolved through Format.Under against
            // the game folder.
            using var process = Process.Start(new ProcessStartInfo(Format.Under(installer.Game, manifest.Executable))
            { WorkingDirectory = installer.Game, UseShellExecute = false });
            // The first refresh shows the running game and disables the button; the one after exit
            // restores Play.
            await RefreshAsync();
            // Process.Start can return null, and in that case there is nothing to wait for.
            if (process is not null) await process.WaitForExitAsync();
            await RefreshAsync();
        }
        catch (Exception exception) when (Expected(exception))
        {
            ShowError(exception.Message);
        }
    }

    /// <summary>
    /// Resets the colour to muted, so ShowError must set its colour after calling this.
    /// </summary>
    private void ShowStatus(string text)
    {
        ready.Visible = false;
        status.Visible = true;
        status.ForeColor = Theme.Muted;
        status.Text = text;
    }

    private void ShowError(string text)
    {
        ShowStatus(text);
        status.ForeColor = Theme.Error;
    }

    /// <summary>
    /// The timer and HTTP client belong to the form; the controls are disposed by the base class.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            poll.Dispose();
            http.Dispose();
        }
        base.Dispose(disposing);
    }
}
