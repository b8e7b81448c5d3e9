/*
 * Runs the launcher's self-update in three roles that meet through files in a job directory
 * (plan.json, journal.json, ack.json and failure.txt). ApplyAsync runs as a separate host process
 * inside the job directory. It waits for the old launcher to exit, commits the job and starts the
 * new launcher with a nonce, then waits for a matching acknowledgement before completing, or else
 * rolls back. AcknowledgeAsync is the new launcher's side: it checks its own sequence and hash,
 * publishes ack.json and waits for the journal to settle. RecoverAsync later settles jobs whose
 * host has died, keeps only the newest finished job and prunes bulky files from it.
 */
using System.Diagnostics;
using System.Reflection;
using Brivirio.Patching;

namespace Brivirio.Launcher;

internal static class LauncherSelfUpdate
{
    /// <summary>
    /// Read on every access from the assembly's "LauncherUpdateSequence" metadata. Single throws
    /// unless exactly one such attribute exists, and parsing uses the invariant culture so a
    /// non-numeric value throws instead of varying by locale.
    /// </summary>
    internal static long Sequence => long.Parse(Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "LauncherUpdateSequence").Value!, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// With no job, the executable name is CanonicalExecutableName when the running process has
    /// that file name (case-insensitive), else ExecutableName. With a job, the plan's
    /// TargetExecutable replaces that choice, and plan.json is only read after the job directory
    /// passes GuardJob and the 64 KiB size check.
    /// </summary>
    internal static LauncherUpdater Engine(string root, string? job = null)
    {
        var trust = LauncherUpdater.ReadTrust(root);
        string executable = string.Equals(Path.GetFileName(Environment.ProcessPath), LauncherUpdater.CanonicalExecutableName,
            StringComparison.OrdinalIgnoreCase)
            ? LauncherUpdater.CanonicalExecutableName : LauncherUpdater.ExecutableName;
        if (job is not null)
        {
            // A throwaway updater exists only to run GuardJob before anything in the job directory
            // is trusted or read.
            new LauncherUpdater(root, trust.PatchBaseUrl, trust.PublicKeyPem, Sequence, LauncherUpdater.ExecutableName).GuardJob(job);
            string plan = Path.Combine(job, "plan.json");
            if (new FileInfo(plan).Length > 65536)
            {
                throw new IOException("Invalid launcher plan size.");
            }
            executable = Format.Read<LauncherUpdatePlan>(File.ReadAllBytes(plan)).TargetExecutable;
        }
        return new(root, trust.PatchBaseUrl, trust.PublicKeyPem, Sequence, executable);
    }

    /// <summary>
    /// A PID can be reused, so a process counts as alive only if its UTC start ticks also match. A
    /// missing or exited process surfaces as one of the caught exceptions and counts as not alive.
    /// </summary>
    private static bool Alive(int pid, long ticks)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.StartTime.ToUniversalTime().Ticks == ticks && !process.HasExited;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Processes are matched by name without extension, and then only those whose main module path
    /// equals the expected path (case-insensitive) abort the update. A process whose module cannot
    /// be read with InvalidOperationException is skipped.
    /// </summary>
    private static void EnsureStopped(string expected)
    {
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(expected)))
        {
            using (process)
            {
                try
                {
                    if (string.Equals(process.MainModule?.FileName, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Close other launcher windows before updating.");
                    }
                }
                catch (InvalidOperationException) { }
            }
        }
    }

    /// <summary>
    /// UseShellExecute is off so ArgumentList passes each argument separately. The caller owns the
    /// returned Process.
    /// </summary>
    private static Process Restart(string executable, string root, params string[] arguments)
    {
        var start = new ProcessStartInfo(executable) { WorkingDirectory = root, UseShellExecute = false };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return Process.Start(start) ?? throw new IOException("Launcher restart failed.");
    }

    /// <summary>
    /// Returns 0 only after an acknowledged, completed update, and 1 otherwise. The inner catch
    /// handles failures after the parent has exited: it stops the child, rolls back and restarts
    /// with the skip flag. The outer catch handles everything earlier, such as a bad location or
    /// the 60 s wait timing out, and does so best-effort.
    /// </summary>
    internal static async Task<int> ApplyAsync(string job)
    {
        LauncherUpdater? updater = null;
        Process? child = null;
        try
        {
            // The trailing separator is trimmed so root can equal Path.GetFullPath(job).
            var root = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
            var host = new DirectoryInfo(root);
            // The host must be HostName running from the job directory itself, and that
            // directory's parent must be ".launcher-update". For example, host root
            // C:\Game\.launcher-update\j1 makes C:\Game the install root.
            if (Path.GetFileName(Environment.ProcessPath) != LauncherUpdater.HostName ||
                host.Parent?.Name != ".launcher-update" ||
                host.Parent.Parent is null ||
                !string.Equals(root, Path.GetFullPath(job), StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Invalid update host location.");
            }
            updater = Engine(host.Parent.Parent.FullName, job);
            updater.GuardJob(job);
            // The lock is held until the end of this try block, which covers the inner rollback
            // and restart but not the outer catch.
            using var handle = updater.AcquireLock();
            var (plan, release) = updater.ReadJob(job);
            updater.WriteJournal(job, "waiting");
            // Waiting is skipped if the parent has already gone. If it outlives 60 s,
            // WaitForExitAsync throws into the outer catch, which sees the parent still alive and
            // returns 1 without restarting anything.
            if (Alive(plan.ParentPid, plan.ParentStartTicks))
            {
                using var parent = Process.GetProcessById(plan.ParentPid);
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                await parent.WaitForExitAsync(timeout.Token);
            }
            EnsureStopped(updater.Executable);
            try
            {
                // CommitAsync sits inside the inner try so that its failure is also rolled back.
                await updater.CommitAsync(job);
                child = Restart(updater.Executable, updater.Root, "--launcher-update-ack", job, plan.Nonce);
                var wait = Stopwatch.StartNew();
                var acknowledged = false;
                // Polls every 100 ms for up to 45 s and stops early if the child exits without
                // acknowledging.
                while (wait.Elapsed < TimeSpan.FromSeconds(45) && !child.HasExited)
                {
                    var path = Path.Combine(job, "ack.json");
                    if (File.Exists(path))
                    {
                        updater.GuardJob(job);
                        LauncherUpdateAck ack;
                        // A read that fails with IOException is retried on the next poll rather
                        // than failing the update.
                        try { ack = Format.Read<LauncherUpdateAck>(File.ReadAllBytes(path)); }
                        catch (IOException) { await Task.Delay(100); continue; }
                        // Nonce, sequence and hash must all match the plan and release, so an
                        // acknowledgement cannot come from a different launcher or an older job.
                        if (ack.Nonce != plan.Nonce || ack.Sequence != release.Release.Sequence ||
                            ack.ExecutableHash != release.Release.ExecutableSha256)
                        {
                            throw new IOException("Updated launcher acknowledgement rejected.");
                        }
                        acknowledged = true;
                        break;
                    }
                    await Task.Delay(100);
                }
                if (!acknowledged) throw new IOException("Updated launcher did not finish starting.");
                await updater.CompleteAsync(job);
                return 0;
            }
            catch (Exception error)
            {
                // The child is asked to close and given 10 s before being killed, and it has
                // exited before RollbackAsync runs.
                if (child is not null && !child.HasExited)
                {
                    child.CloseMainWindow();
                    using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    try { await child.WaitForExitAsync(stop.Token); }
                    catch (OperationCanceledException)
                    {
                        child.Kill();
                        await child.WaitForExitAsync();
                    }
                }
                await updater.RollbackAsync(job);
                File.WriteAllText(Path.Combine(job, "failure.txt"), error.Message);
                // Disposing the Process only releases the handle, and the restarted launcher keeps
                // running.
                using var restarted = Restart(updater.Executable, updater.Root, "--skip-launcher-update-once");
                return 1;
            }
        }
        catch (Exception error)
        {
            // Every exception here is swallowed, because failing to report must not change the
            // exit code of 1.
            try
            {
                if (updater is not null)
                {
                    updater.GuardJob(job);
                    await File.WriteAllTextAsync(Path.Combine(job, "failure.txt"), error.Message);
                    var (plan, _) = updater.ReadJob(job);
                    // The original launcher is restarted only if the parent is gone and the
                    // executable still hashes to plan.OriginalHash.
                    if (!Alive(plan.ParentPid, plan.ParentStartTicks) &&
                        await Installer.HashFileAsync(updater.Executable) == plan.OriginalHash)
                    {
                        EnsureStopped(updater.Executable);
                        using var _ = Restart(updater.Executable, updater.Root, "--skip-launcher-update-once");
                        return 1;
                    }
                }
            }
            catch { }
            return 1;
        }
        finally { child?.Dispose(); }
    }

    /// <summary>
    /// Runs in the new launcher from its own base directory. It throws unless the nonce, its own
    /// Sequence and the executable's hash all match the job's release.
    /// </summary>
    internal static async Task AcknowledgeAsync(string job, string nonce)
    {
        var updater = Engine(AppContext.BaseDirectory, job);
        var (plan, release) = updater.ReadJob(job);
        if (nonce != plan.Nonce || Sequence != release.Release.Sequence ||
            await Installer.HashFileAsync(updater.Executable) != release.Release.ExecutableSha256)
        {
            throw new IOException("Updated launcher identity mismatch.");
        }
        var temporary = Path.Combine(job, "ack.json.tmp");
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await stream.WriteAsync(Format.Serialize(new LauncherUpdateAck(nonce, Sequence, release.Release.ExecutableSha256)));
            await stream.FlushAsync();
            // Flush(true) forces the bytes to disk before the file is renamed into place.
            stream.Flush(true);
        }
        // Keeps a read handle on the temporary file until the method returns; FileShare.Delete
        // lets the following move proceed.
        using var final = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        // Publishing by rename with overwrite means the host sees either no ack.json or a complete
        // one.
        File.Move(temporary, Path.Combine(job, "ack.json"), true);
        var wait = Stopwatch.StartNew();
        // Waits up to 45 s for the host to record "complete" or "rolled-back", ignoring journal
        // reads that fail with IOException.
        while (wait.Elapsed < TimeSpan.FromSeconds(45))
        {
            try
            {
                var state = (await LauncherExecutableMigration.ReadJournalAsync(job)).State;
                if (state is "complete" or "rolled-back") break;
            }
            catch (IOException) { }
            await Task.Delay(100);
        }
        // Fire-and-forget: after 5 s, RecoverAsync tidies the work directory, and its IOExceptions
        // are ignored.
        _ = Task.Run(async () =>
        {
            await Task.Delay(5000);
            try { await RecoverAsync(); } catch (IOException) { }
        });
    }

    /// <summary>
    /// Returns quietly if there is no work directory or if another holder has the lock.
    /// </summary>
    internal static async Task RecoverAsync()
    {
        var updater = Engine(AppContext.BaseDirectory);
        if (!Directory.Exists(updater.Work)) return;
        FileStream handle;
        try { handle = updater.AcquireLock(); }
        catch (IOException) { return; }
        using var owned = handle;
        var finished = new List<string>();
        foreach (var job in Directory.EnumerateDirectories(updater.Work))
        {
            updater.GuardJob(job);
            var journal = Path.Combine(job, "journal.json");
            if (!File.Exists(journal))
            {
                // A job without a journal is deleted once its directory was last written over a
                // day ago (for example, 30 hours ago), and is otherwise left alone and not counted
                // as finished.
                if (Directory.GetLastWriteTimeUtc(job) < DateTime.UtcNow.AddDays(-1)) updater.DeleteJob(job);
                continue;
            }
            var state = Format.Read<LauncherUpdateJournal>(File.ReadAllBytes(journal));
            // A job whose host is still running is skipped as active.
            if (Alive(state.HostPid, state.HostStartTicks)) continue;
            if (state.State is not ("complete" or "rolled-back"))
            {
                // A per-job engine is used so the executable checked is the one named in that
                // job's plan.
                var jobUpdater = Engine(AppContext.BaseDirectory, job);
                var (_, release) = jobUpdater.ReadJob(job);
                // The job is completed only if this running launcher already has the release's
                // sequence and its executable hashes to the release hash; otherwise it is rolled
                // back.
                var complete = Sequence == release.Release.Sequence &&
                               await Installer.HashFileAsync(jobUpdater.Executable) == release.Release.ExecutableSha256;
                if (complete) await jobUpdater.CompleteAsync(job);
                else await jobUpdater.RollbackAsync(job);
            }
            finished.Add(job);
        }
        // Picks the job with the latest journal write time. When the list is empty this is null
        // and the loop below does nothing.
        var newest = finished.OrderByDescending(j => File.GetLastWriteTimeUtc(Path.Combine(j, "journal.json"))).FirstOrDefault();
        foreach (var job in finished)
        {
            if (job != newest) { updater.DeleteJob(job); continue; }
            // The newest job keeps its journal and other records, while the package, host copy and
            // acknowledgement are removed. File.Delete ignores files that are missing.
            foreach (var name in new[] { "package.zip", LauncherUpdater.HostName, "ack.json" })
            {
                File.Delete(Path.Combine(job, name));
            }
            var stage = Path.Combine(job, "stage");
            if (Directory.Exists(stage))
            {
                foreach (var path in Directory.EnumerateFiles(stage))
                {
                    var name = Path.GetFileName(path);
                    if (name is LauncherUpdater.ExecutableName or "launcher.json" or "README.txt") File.Delete(path);
                }
                // The stage directory is removed only when nothing else remains in it.
                if (!Directory.EnumerateFileSystemEntries(stage).Any()) Directory.Delete(stage);
            }
        }
    }
}
