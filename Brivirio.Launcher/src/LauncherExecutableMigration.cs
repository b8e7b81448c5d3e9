/*
 * Moves a launcher running under the retired executable name onto the canonical executable.
 * RedirectAsync has the self-update engine ensure the canonical copy exists, retargets known
 * shortcuts, starts that copy with the same arguments and returns true so the caller can exit. A
 * process already running canonically only retargets shortcuts. The acknowledgement path polls an
 * update job's journal for up to 45 seconds and redirects once the job reports complete.
 */
using System.Diagnostics;
using Brivirio.Patching;

namespace Brivirio.Launcher;

internal static class LauncherExecutableMigration
{
    /// <summary>
    /// A null ProcessPath gives a null file name, which compares unequal, so such a process counts
    /// as not legacy.
    /// </summary>
    internal static bool IsLegacyProcess =>
        string.Equals(
            Path.GetFileName(Environment.ProcessPath),
            LauncherUpdater.ExecutableName,
            StringComparison.OrdinalIgnoreCase);

    internal static async Task<bool> RedirectAsync(string[] args)
    {
        if (!IsLegacyProcess)
        {
            UpdateKnownShortcuts();
            return false;
        }
        // The engine is built without a job, only to produce the canonical executable and supply
        // Root as the working directory.
        var updater = LauncherSelfUpdate.Engine(AppContext.BaseDirectory, null);
        var executable = await updater.EnsureCanonicalExecutableAsync(CancellationToken.None);
        UpdateKnownShortcuts();
        var startInfo = new ProcessStartInfo(executable)
        {
            WorkingDirectory = updater.Root,
            UseShellExecute = false,
        };
        foreach (var argument in args) startInfo.ArgumentList.Add(argument);
        // The handle is disposed at once without waiting for the child; a null result from
        // Process.Start becomes an IOException.
        using var process = Process.Start(startInfo)
            ?? throw new IOException("Stonewake launcher did not start.");
        return true;
    }

    /// <summary>
    /// A canonical process returns false here without building an engine.
    /// </summary>
    internal static async Task<bool> RedirectAfterAcknowledgementAsync(string job) =>
        IsLegacyProcess && await RedirectAfterAcknowledgementAsync(
            LauncherSelfUpdate.Engine(AppContext.BaseDirectory, job),
            job);

    private static async Task<bool> RedirectAfterAcknowledgementAsync(LauncherUpdater updater, string job)
    {
        // Each pass waits 200 ms; an IOException while reading the journal, such as a missing or
        // locked file, is retried instead of ending the wait.
        var deadline = Stopwatch.StartNew();
        while (deadline.Elapsed < TimeSpan.FromSeconds(45))
        {
            updater.GuardJob(job);
            LauncherUpdateJournal journal;
            try { journal = await ReadJournalAsync(job); }
            catch (IOException) { await Task.Delay(200); continue; }
            // A rolled-back job ends the wait with false; a complete job starts the canonical
            // launcher with only the skip flag, and an IOException from that start leaves polling
            // to continue until the deadline.
            if (journal.State == "rolled-back") return false;
            if (journal.State == "complete")
            {
                try { return await RedirectAsync(["--skip-launcher-update-once"]); }
                catch (IOException) { }
            }
            await Task.Delay(200);
        }
        return false;
    }

    internal static async Task<LauncherUpdateJournal> ReadJournalAsync(string job)
    {
        await using var stream = new FileStream(
            Path.Combine(job, "journal.json"),
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            4096,
            FileOptions.Asynchronous);
        // Journals over 64 KiB are rejected before allocating, so the checked cast cannot
        // overflow.
        if (stream.Length > 65536)
            throw new InvalidDataException("Invalid launcher journal size.");
        var bytes = new byte[checked((int)stream.Length)];
        await stream.ReadExactlyAsync(bytes);
        return Format.Read<LauncherUpdateJournal>(bytes);
    }

    private static void UpdateKnownShortcuts()
    {
        var root = Path.GetFullPath(AppContext.BaseDirectory);
        // Both the retired and canonical paths sit in the launcher's own directory; nothing is
        // changed unless the canonical executable exists there.
        var retired = Path.Combine(root, LauncherUpdater.ExecutableName);
        var executable = Path.Combine(root, LauncherUpdater.CanonicalExecutableName);
        if (!File.Exists(executable)) return;
        var startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var shortcuts = new[]
        {
            Path.Combine(startMenu, "Stonewake", "Stonewake.lnk"),
            Path.Combine(startMenu, "Brivirio", "Brivirio.lnk"),
            Path.Combine(desktop, "Stonewake.lnk"),
            Path.Combine(desktop, "Brivirio.lnk"),
        };
        const string shellProgramId = "WScript.Shell";
        // Shortcuts are edited through the WScript.Shell COM object by late binding; an
        // unregistered ProgID returns silently.
        var shellType = Type.GetTypeFromProgID(shellProgramId);
        if (shellType is null) return;
        object? shell = null;
        try
        {
            shell = Activator.CreateInstance(shellType);
            if (shell is null) return;
            dynamic dynamicShell = shell;
            foreach (var shortcutPath in shortcuts)
            {
                if (!File.Exists(shortcutPath)) continue;
                object? shortcut = null;
                try
                {
                    shortcut = dynamicShell.CreateShortcut(shortcutPath);
                    dynamic link = shortcut!;
                    // Only shortcuts whose resolved target is the retired executable are
                    // rewritten; others are skipped, and per-shortcut COM, IO, access or argument
                    // errors are swallowed so the remaining shortcuts are still tried.
                    if (!string.Equals(
                            Path.GetFullPath((string)link.TargetPath),
                            retired,
                            StringComparison.OrdinalIgnoreCase)) continue;
                    link.TargetPath = executable;
                    link.WorkingDirectory = root;
                    link.Save();
                }
                catch (Exception exception) when (
                    exception is System.Runtime.InteropServices.COMException or IOException or
                    UnauthorizedAccessException or ArgumentException) { }
                finally
                {
                    // COM references are released in finally so each shortcut and the shell are
                    // freed even when a step throws.
                    if (shortcut is not null && System.Runtime.InteropServices.Marshal.IsComObject(shortcut))
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
                }
            }
        }
        catch (Exception exception) when (
            exception is System.Runtime.InteropServices.COMException or UnauthorizedAccessException) { return; }
        finally
        {
            if (shell is not null && System.Runtime.InteropServices.Marshal.IsComObject(shell))
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }
}
