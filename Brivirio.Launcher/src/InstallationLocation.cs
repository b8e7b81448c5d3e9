/*
 * Picks the installation root from the launcher directory and an optional saved path, using the
 * launcher directory when no path is saved or when the saved path is the per-user default folder
 * holding no game or patch state.
 */
namespace Brivirio.Launcher;

internal static class InstallationLocation
{
    internal static string Resolve(string launcherDirectory, string localApplicationData, string? savedPath)
    {
        var applicationRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(launcherDirectory));
        if (string.IsNullOrWhiteSpace(savedPath)) return applicationRoot;
        var saved = Path.TrimEndingDirectorySeparator(Path.GetFullPath(savedPath));
        var perUserApplicationRoot = Path.Combine(localApplicationData, "Brivirio");
        // Both sides are full paths with trailing separators trimmed and compared
        // case-insensitively; any game folder, patch stage, chunks folder or transaction file
        // keeps the saved path.
        return string.Equals(
            saved,
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(perUserApplicationRoot)),
            StringComparison.OrdinalIgnoreCase)
            && !Directory.Exists(Path.Combine(saved, "game"))
            && !Directory.Exists(Path.Combine(saved, ".patch", "stage"))
            && !Directory.Exists(Path.Combine(saved, ".patch", "chunks"))
            && !File.Exists(Path.Combine(saved, ".patch", "transaction.json"))
            ? applicationRoot
            : saved;
    }
}
