/*
 * Moves an installed game's registration and shortcuts from one folder to another, or removes
 * shortcuts that point into a moved install. Activate works in stages. It first checks that the
 * existing uninstall registry entry points at the source and plans shortcut edits without writing
 * anything. It then runs an embedded registration helper against the destination, checks the new
 * registry entry, and rewrites and re-reads each planned shortcut. Every write is recorded with a
 * hash so that the returned rollback delegate, or the catch path on failure, can undo only what
 * this code itself wrote. RemoveMovedShortcuts acts only when a version-2 receipt in the given
 * folder names that same folder as its destination.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

internal static class LauncherMoveIntegration
{
    /// <summary>
    /// Uninstall entry that Activate reads and rewrites, opened under HKCU in the 32-bit registry
    /// view; tests can supply another key.
    /// </summary>
    internal const string AppKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{4F7A91C2-3E6B-4D58-9A1F-2C8E5B7D0A43}_is1";

    private static string Full(string value) => LauncherRelocation.Full(value);
    /// <summary>
    /// Path equality after normalising both sides with Full, ignoring case.
    /// </summary>
    private static bool Same(string a, string b) => Full(a).Equals(Full(b), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True only for a fully qualified path strictly below root: the trailing separator stops
    /// "C:\Games\AB\x" from matching root "C:\Games\A", and root itself does not count as inside.
    /// </summary>
    private static bool Inside(string path, string root) => Path.IsPathFullyQualified(path) &&
                                                          Full(path).StartsWith(Full(root) + Path.DirectorySeparatorChar,
                                                              StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Replaces every case-insensitive occurrence of source, not just a leading prefix, so a source
    /// folder named again inside arguments is rewritten too.
    /// </summary>
    private static string Mapped(string value, string source, string destination) =>
        value.Replace(source, destination, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// SHA-256 of the file's current bytes as uppercase hex; rollback uses it to tell whether a
    /// file still holds exactly what this code wrote.
    /// </summary>
    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Only folders that exist are kept, and duplicates are dropped case-insensitively so no tree
    /// is walked twice from the same start.
    /// </summary>
    private static string[] ShortcutDirectories() =>
        new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft\\Internet Explorer\\Quick Launch\\User Pinned"),
        }.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Lazy depth-first walk using an explicit stack. The seen set skips any directory whose
    /// normalised path was already visited. Reparse points are neither followed nor returned. The
    /// 30,000 cap counts every entry across all roots, and the IOException surfaces in the caller's
    /// foreach, partway through enumeration.
    /// </summary>
    private static IEnumerable<string> Links(IEnumerable<string> roots)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pending = new Stack<string>(roots);
        var count = 0;
        while (pending.TryPop(out var directory))
            if (seen.Add(Full(directory)))
            {
                LauncherRelocation.Plain(directory);
                foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
                {
                    if (++count > 30_000)
                        throw new IOException("Too many shortcut entries to check.");
                    if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) continue;
                    if (Directory.Exists(entry)) pending.Push(entry);
                    else if (entry.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) yield return entry;
                }
            }
    }

    /// <summary>
    /// Deletes shortcuts whose target lies strictly inside root and is one of the three launcher
    /// executables or starts with "unins". It returns how many files were deleted, or 0 when no
    /// usable receipt is found.
    /// </summary>
    internal static int RemoveMovedShortcuts(string root, string[]? directories = null)
    {
        var movePath = Path.Combine(root, LauncherRelocation.ReceiptName);
        LauncherRelocation.Plain(movePath);
        // A missing receipt, or one over 8 KiB, is treated as nothing to do and is not read.
        if (!File.Exists(movePath) || new FileInfo(movePath).Length > 8 * 1024) return 0;
        var move = JsonSerializer.Deserialize<LauncherRelocation.Receipt>(File.ReadAllBytes(movePath));
        // The receipt must deserialize, be version 2 and name root as its destination; otherwise
        // nothing is deleted.
        if (move is null || move.Version != 2 || !Same(move.Destination, root)) return 0;
        var removed = 0;
        // Uses the WScript.Shell COM object on Windows and the ShellStandIn.Shell type elsewhere;
        // a null type becomes an IOException before any link is opened.
        dynamic shell = Activator.CreateInstance((OperatingSystem.IsWindows() ? Type.GetTypeFromProgID("WScript.Shell") : typeof(ShellStandIn.Shell)) ??
                                                 throw new IOException("Shortcut service unavailable."))!;
        try
        {
            foreach (string file in Links(directories ?? ShortcutDirectories()))
            {
                dynamic link = shell.CreateShortcut(file);
                string? target;
                try
                {
                    // The target string is copied out before the COM link object is released in
                    // the finally block.
                    target = (string)link.TargetPath;
                }
                finally
                {
                    if (Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
                }

                if (Inside(target, root) &&
                    (new[] { "MoS2Release.exe", "MoS2Launcher.exe", "MoS2.exe" }.Contains(
                         Path.GetFileName(target), StringComparer.OrdinalIgnoreCase) ||
                     Path.GetFileName(target).StartsWith("unins", StringComparison.OrdinalIgnoreCase)))
                {
                    File.Delete(file);
                    removed++;
                }
            }

            return removed;
        }
        finally
        {
            if (Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Test hooks: a replacement registry key name, a helper executable to run instead of the
    /// embedded one, and shortcut folders to scan; the first of those folders also receives any new
    /// shortcut.
    /// </summary>
    internal sealed record TestOptions(string RegistryKey, string RegistrationExecutable, string[] ShortcutDirectories);
    private sealed record Value(string Name, object Data, RegistryValueKind Kind);
    /// <summary>
    /// Before holds the shortcut's bytes when it was planned, or null for a shortcut that is to be
    /// created.
    /// </summary>
    private sealed record LinkChange(string Path, byte[]? Before, string Target, string Arguments, string WorkingDirectory,
        string Icon);

    /// <summary>
    /// Returns a rollback delegate once registration and all shortcut writes have succeeded. If any
    /// step fails, it rolls back itself and rethrows.
    /// </summary>
    internal static Action Activate(string source, string destination, TestOptions? test = null)
    {
        source = Full(source);
        destination = Full(destination);
        var keyName = test?.RegistryKey ?? AppKey;
        using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
        var existing = root.OpenSubKey(keyName);
        try
        {
            var hadRegistry = existing is not null;
            // Values are snapshotted unexpanded, together with their kinds, so rollback can
            // recreate the key exactly.
            var values = existing?.GetValueNames().Select(n => new Value(n,
                    existing.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames)!, existing.GetValueKind(n)))
                .ToArray() ?? Array.Empty<Value>();
            if (existing is not null)
            {
                string installLocation = (string?)existing.GetValue("InstallLocation") ??
                                         (string?)existing.GetValue("Inno Setup: App Path") ?? "";
                // Refuses to move unless the current registration, found by InstallLocation or
                // else the app-path value, names the source folder.
                if (!Path.IsPathFullyQualified(installLocation) || !Same(installLocation, source))
                    throw new LauncherRelocation.MoveException("move_registration");
            }

            // Only the planning pass up to here reads from this key; the outer finally also
            // disposes it on paths that throw first.
            existing?.Dispose();

            var shortcutDirectories = test?.ShortcutDirectories ?? ShortcutDirectories();
            var changes = new List<LinkChange>();
            var shellType = (OperatingSystem.IsWindows() ? Type.GetTypeFromProgID("WScript.Shell") : typeof(ShellStandIn.Shell)) ??
                            throw new IOException("Shortcut service unavailable.");
            dynamic shell = Activator.CreateInstance(shellType)!;
            var targetLauncher = Path.Combine(destination, "MoS2Release.exe");
            try
            {
                // Planning pass only: it reads each shortcut and builds a LinkChange, but writes
                // nothing.
                foreach (string link in Links(shortcutDirectories))
                {
                    dynamic shortcut = shell.CreateShortcut(link);
                    try
                    {
                        string target = (string)shortcut.TargetPath;
                        if (!Inside(target, source))
                            continue;
                        // Shortcuts to other files under source keep their own names with the
                        // folder part mapped. For example, source "C:\Old" and destination
                        // "D:\New" turn "C:\Old\doc\a.txt" into "D:\New\doc\a.txt".
                        string mappedTarget = Mapped(target, source, destination);
                        string arguments = Mapped((string)shortcut.Arguments, source, destination);
                        string workingDirectory = Mapped((string)shortcut.WorkingDirectory, source, destination);
                        string icon = Mapped((string)shortcut.IconLocation, source, destination);
                        // Any of the three launcher names is retargeted to MoS2Release.exe with
                        // fixed install-root arguments. For example, "C:\Old\MoS2.exe" becomes
                        // "D:\New\MoS2Release.exe" with arguments launch --install-root "D:\New"
                        // and the icon "D:\New\mos2.ico".
                        if (new[] { "MoS2Release.exe", "MoS2Launcher.exe", "MoS2.exe" }.Contains(
                                Path.GetFileName(target), StringComparer.OrdinalIgnoreCase))
                        {
                            mappedTarget = targetLauncher;
                            arguments = $"launch --install-root \"{destination}\"";
                            workingDirectory = destination;
                            icon = Path.Combine(destination, "mos2.ico");
                        }

                        // The uninstaller path is only known after registration has run, so a
                        // marker target is stored here and resolved when the shortcuts are
                        // written.
                        if (Path.GetFileName(target).StartsWith("unins", StringComparison.OrdinalIgnoreCase))
                            mappedTarget = "@uninstaller";
                        changes.Add(new LinkChange(link, File.ReadAllBytes(link), mappedTarget, arguments,
                            workingDirectory, icon));
                    }
                    finally
                    {
                        if (Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
                    }
                }
            }
            finally
            {
                if (Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
            }

            // If no planned shortcut points at the new launcher, one is added. Its name is
            // numbered from (2) upward until an unused name is found.
            if (!changes.Any(x => x.Target == targetLauncher))
            {
                string desktop = test?.ShortcutDirectories.FirstOrDefault() ??
                                 Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                LauncherRelocation.Plain(desktop);
                var created = Path.Combine(desktop, "Soma Reborn Launcher.lnk");
                var copy = 2;
                while (File.Exists(created))
                    created = Path.Combine(desktop, $"Soma Reborn Launcher ({copy++}).lnk");
                changes.Add(new LinkChange(created, null, targetLauncher,
                    $"launch --install-root \"{destination}\"", destination, Path.Combine(destination, "mos2.ico")));
            }

            // Snapshot of the top-level files in destination, so the uninstaller files the helper
            // writes can be told apart from files that were already there.
            var preexistingFiles = Directory.GetFiles(destination).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var writtenLinks = new List<(LinkChange Change, string Hash)>();
            var registrationFiles = new Dictionary<string, string>();
            var registryTouched = false;
            // Undoes changes in reverse order and keeps going past individual errors. Any error is
            // reported as a single move_recovery MoveException once every step has been tried.
            Action rollback = () =>
            {
                var failure = new List<Exception>();
                foreach (var written in writtenLinks.AsEnumerable().Reverse())
                    try
                    {
                        LauncherRelocation.Plain(written.Change.Path);
                        // A file that has vanished, or whose hash differs from what was written,
                        // was changed by something else and is left alone.
                        if (!File.Exists(written.Change.Path) || Hash(written.Change.Path) != written.Hash)
                            continue;
                        if (written.Change.Before is null)
                            File.Delete(written.Change.Path);
                        else if (!File.ReadAllBytes(written.Change.Path).SequenceEqual(written.Change.Before))
                            File.WriteAllBytes(written.Change.Path, written.Change.Before);
                    }
                    catch (Exception ex)
                    {
                        failure.Add(ex);
                    }

                try
                {
                    if (registryTouched)
                    {
                        using var rollbackRoot = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                            RegistryView.Registry32);
                        // The key is deleted even if it did not exist before, then rebuilt from
                        // the snapshot only when there was one.
                        rollbackRoot.DeleteSubKeyTree(keyName, false);
                        if (hadRegistry)
                        {
                            using var restored = rollbackRoot.CreateSubKey(keyName);
                            foreach (Value value in values)
                                restored.SetValue(value.Name, value.Data, value.Kind);
                        }
                    }
                }
                catch (Exception ex)
                {
                    failure.Add(ex);
                }

                foreach (KeyValuePair<string, string> file in registrationFiles)
                    try
                    {
                        LauncherRelocation.Plain(file.Key);
                        // Only registration files that are still byte-identical to what the helper
                        // produced are deleted.
                        if (File.Exists(file.Key) && Hash(file.Key) == file.Value)
                            File.Delete(file.Key);
                    }
                    catch (Exception ex)
                    {
                        failure.Add(ex);
                    }

                if (failure.Count > 0) throw new LauncherRelocation.MoveException("move_recovery");
            };
            // A fresh GUID-named temporary folder per call, so CreateNew below cannot collide with
            // an earlier run.
            var helperDirectory = Path.Combine(Path.GetTempPath(),
                "SomaMoveRegistration-" + Guid.NewGuid().ToString("N"));
            LauncherRelocation.Plain(helperDirectory);
            Directory.CreateDirectory(helperDirectory);
            try
            {
                // In tests the given executable is run as is and nothing is extracted.
                var helper = test?.RegistrationExecutable ?? Path.Combine(helperDirectory, "MoveRegistration.exe");
                if (test is null)
                {
                    using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                                             "SomaMoveRegistration") ??
                                         throw new IOException("Move registration helper missing.");
                    using var output = new FileStream(helper, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    resource.CopyTo(output);
                    output.Flush(true);
                }

                var registration = new ProcessStartInfo(helper) { UseShellExecute = false, CreateNoWindow = true };
                // ArgumentList quotes each argument itself, so a destination containing spaces
                // stays one /DIR argument.
                foreach (var argument in new[]
                         {
                             "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", $"/DIR={destination}",
                             $"/LOG={Path.Combine(helperDirectory, "Registration.log")}",
                         })
                    registration.ArgumentList.Add(argument);
                // Set before the process starts, so a helper that fails partway still gets its
                // registry changes reverted.
                registryTouched = true;
                using (var process = Process.Start(registration) ??
                                  throw new IOException("Cannot register moved game."))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new LauncherRelocation.MoveException("move_registration");
                }

                // Only unins* files that were not present before registration are recorded, each
                // with its hash, for rollback.
                foreach (var written in Directory.GetFiles(destination, "unins*"))
                    if (!preexistingFiles.Contains(written))
                        registrationFiles[written] = Hash(written);
                using var newUninstall = root.OpenSubKey(keyName) ??
                                         throw new LauncherRelocation.MoveException("move_registration");
                // UninstallString may be quoted; surrounding quotes are trimmed before the path
                // checks below.
                var uninstaller = ((string?)newUninstall.GetValue("UninstallString") ?? "").Trim('"');
                // Registration counts only if both location values name the destination and the
                // uninstaller exists inside it.
                if (!Same((string?)newUninstall.GetValue("InstallLocation") ?? "", destination) ||
                    !Same((string?)newUninstall.GetValue("Inno Setup: App Path") ?? "", destination) ||
                    !Inside(uninstaller, destination) || !File.Exists(uninstaller))
                    throw new LauncherRelocation.MoveException("move_registration");

                // The planning shell was already released, so a new instance is created for the
                // writing pass.
                shell = Activator.CreateInstance(shellType)!;
                try
                {
                    foreach (LinkChange change in changes)
                    {
                        LauncherRelocation.Plain(change.Path);
                        // Conflict check: a planned new shortcut must still be absent, and an
                        // existing one must still match its planned bytes. Otherwise the move
                        // stops before overwriting.
                        if (change.Before is null
                                ? File.Exists(change.Path)
                                : !File.ReadAllBytes(change.Path).SequenceEqual(change.Before))
                            throw new IOException("Shortcut changed during the move.");
                        dynamic shortcut = shell.CreateShortcut(change.Path);
                        try
                        {
                            shortcut.TargetPath = change.Target == "@uninstaller" ? uninstaller : change.Target;
                            shortcut.Arguments = change.Arguments;
                            shortcut.WorkingDirectory = change.WorkingDirectory;
                            shortcut.IconLocation = change.Icon;
                            shortcut.Save();
                        }
                        finally
                        {
                            if (Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
                            // Recorded in finally, so even a partly failed save whose file now
                            // exists is hashed and can be reverted.
                            if (File.Exists(change.Path))
                                writtenLinks.Add((change, Hash(change.Path)));
                        }

                        dynamic check = shell.CreateShortcut(change.Path);
                        try
                        {
                            // Re-opens the saved file and compares the target with Same and the
                            // arguments exactly, catching saves that did not persist as intended.
                            if (!Same((string)check.TargetPath, change.Target == "@uninstaller" ? uninstaller : change.Target) ||
                                (string)check.Arguments != change.Arguments)
                                throw new IOException("Moved shortcut verification failed.");
                        }
                        finally
                        {
                            if (Marshal.IsComObject(check)) Marshal.FinalReleaseComObject(check);
                        }
                    }
                }
                finally
                {
                    if (Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
                }

                return rollback;
            }
            catch
            {
                // Failures can happen before the earlier scan ran, so new unins* files are
                // collected again here; the indexer overwrites entries already recorded.
                foreach (var written in Directory.GetFiles(destination, "unins*"))
                    if (!preexistingFiles.Contains(written))
                        registrationFiles[written] = Hash(written);
                rollback();
                throw;
            }
            finally
            {
                try
                {
                    // Only the two known files are removed, then the folder is deleted
                    // non-recursively. IO and access errors during this cleanup are ignored and do
                    // not hide the method's result.
                    foreach (var file in new[] { "MoveRegistration.exe", "Registration.log" })
                    {
                        var candidate = Path.Combine(helperDirectory, file);
                        LauncherRelocation.Plain(candidate);
                        if (File.Exists(candidate)) File.Delete(candidate);
                    }

                    Directory.Delete(helperDirectory, false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        finally
        {
            existing?.Dispose();
        }
    }
}
