/*
 * Reports whether the version named by root's active.txt exists under versions, reads its build
 * number from GraphicsBenchmark.json, and totals the size of all files under root. Read does the
 * lookup first, then an iterative folder walk, and returns both results in a Snapshot whose
 * Complete flag drops to false on any skipped link, I/O or access error, or the entry cap.
 * FormatBytes turns a byte total into a short decimal-unit label.
 */
using System.Globalization;
using System.Text.Json;

internal static class LauncherInstallationInfo
{
    internal const string Version = "1.0.9.0";
    /// <summary>
    /// Counts files and folders alike; reaching it stops the walk with a partial total.
    /// </summary>
    private const int InstallationEntryLimit = 100000;

    internal static Snapshot Read(string root, CancellationToken token)
    {
        bool installed = false, complete = true;
        int? build = null;
        long bytes = 0;
        try
        {
            string pointer = Path.Combine(root, "active.txt");
            if (File.Exists(pointer))
            {
                string name = File.ReadAllText(pointer).Trim();
                // The allowed characters exclude path separators, and "." and ".." are refused, so
                // the name can only point at a direct child of versions.
                if (name.Length is > 0 and <= 200 && name != "." && name != ".." &&
                    name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
                {
                    string versions = Path.Combine(root, "versions"), version = Path.Combine(versions, name);
                    installed = Directory.Exists(version);
                    string metadata = Path.Combine(version, "GraphicsBenchmark.json");
                    // Build stays null if the metadata is missing, any path in the chain is a
                    // reparse point, or "build" is not an integer from 1 to 1000000.
                    if (installed && File.Exists(metadata) &&
                        new[] { root, versions, version, metadata }.All(path => (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) &&
                        JsonDocument.Parse(File.ReadAllText(metadata)) is { } document)
                        using (document)
                            if (document.RootElement.TryGetProperty("build", out JsonElement value) &&
                                value.TryGetInt32(out int parsed) && parsed >= 1 && parsed <= 1000000)
                                build = parsed;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { complete = false; }

        // Uses a stack, not recursion, so deep trees cannot exhaust the call stack.
        Stack<string> folders = new();
        folders.Push(root);
        int entries = 0;
        while (folders.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            string folder = folders.Pop();
            try
            {
                // Links are never followed; they only clear Complete.
                if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) complete = false;
                else foreach (FileSystemInfo item in new DirectoryInfo(folder).EnumerateFileSystemInfos())
                {
                    token.ThrowIfCancellationRequested();
                    // Clearing the stack also ends the outer loop.
                    if (++entries > InstallationEntryLimit) { complete = false; folders.Clear(); break; }
                    if ((item.Attributes & FileAttributes.ReparsePoint) != 0) complete = false;
                    else if (item is DirectoryInfo directory) folders.Push(directory.FullName);
                    else try { checked { bytes += ((FileInfo)item).Length; } }
                        catch (IOException) { complete = false; }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { complete = false; }
        }
        return new Snapshot(installed, build, bytes, complete);
    }

    /// <summary>
    /// Uses powers of 1000, so 1234567 gives "1.2 MB" and 999 gives "999 B".
    /// </summary>
    internal static string FormatBytes(long bytes) =>
        bytes >= 1000000000 ? (bytes / 1000000000d).ToString("0.00", CultureInfo.CurrentCulture) + " GB" :
        bytes >= 1000000 ? (bytes / 1000000d).ToString("0.0", CultureInfo.CurrentCulture) + " MB" :
        bytes >= 1000 ? (bytes / 1000d).ToString("0.0", CultureInfo.CurrentCulture) + " KB" : bytes + " B";

    internal sealed record Snapshot(bool Installed, int? Build, long Bytes, bool Complete);
}
