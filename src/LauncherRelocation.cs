/*
 * Relocates a game install folder to an empty folder on a local drive, copying and hashing each
 * file before deleting any original. Move validates both paths, takes exclusive lock files in the
 * source, then walks the tree and opens every file for reading, which blocks writers during the
 * copy. It checks free space and FAT32 limits, copies into the destination with SHA-256 checks,
 * and runs the caller's verify callback. After writing a receipt and calling activate, it deletes
 * only originals whose hashes still match and counts the rest as retained. On failure before
 * activation, the finally block deletes whatever files and empty folders it created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;

internal static class LauncherRelocation
{
    internal sealed record Receipt(int Version, string MoveId, string Source, string Destination);
    /// <summary>
    /// Bytes is the total source size, and RetainedFiles also counts lock files and a source folder
    /// that could not be deleted.
    /// </summary>
    internal sealed record Result(string Destination, long Bytes, int Files, int RetainedFiles, bool OriginalFolderRemoved);
    /// <summary>
    /// Reason is the short code given at the throw site; Move matches on "move_recovery" to skip
    /// its cleanup.
    /// </summary>
    internal sealed class MoveException(string reason) : IOException(reason) { internal string Reason => Message; }
    /// <summary>
    /// Input is opened during the scan and kept open until deletion. Hash stays empty until the
    /// file has been copied.
    /// </summary>
    private sealed record Copy(string Relative, string Source, string Target, FileStream Input, long Length, string Hash);
    internal const string ReceiptName = ".game-move-receipt.json";
    /// <summary>
    /// Files with these names are never copied; Move creates fresh ones at the destination instead.
    /// </summary>
    internal static readonly string[] Locks = [".relocate.lock", ".update.lock", ".install.lock", ".launcher-upgrade.lock", ".launcher-session.lock"];
    internal static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    private static bool Same(string a, string b) => Full(a).Equals(Full(b), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The separator suffix keeps a sibling such as C:\Games2 from counting as inside C:\Games.
    /// </summary>
    private static bool Within(string path, string parent) => Same(path, parent) || Full(path).StartsWith(Full(parent) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    internal static void Plain(string path)
    {
        // Walks from the path up to its root and rejects any existing component that is a reparse
        // point; components that do not exist are skipped.
        for (string? p = Full(path); p != null; p = Path.GetDirectoryName(p))
            if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                throw new MoveException("move_linked");
    }
    internal static void ValidateDestination(string source, string destination)
    {
        source = Full(source); destination = Full(destination); Plain(source); Plain(destination);
        // Rejects UNC paths, drive roots, and either folder nested inside the other.
        if (source.StartsWith(@"\\") || destination.StartsWith(@"\\") || Same(source, Path.GetPathRoot(source)!) || Same(destination, Path.GetPathRoot(destination)!)
            || Within(source, destination) || Within(destination, source)) throw new MoveException("move_location");
        // The source must exist, and the destination may exist only as an empty folder.
        if (!Directory.Exists(source) || File.Exists(destination) || (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any()))
            throw new MoveException("move_empty");
    }
    /// <summary>
    /// While a stream returned here is open, Move's FileShare.None open of the same lock file
    /// fails, so a running session blocks a move.
    /// </summary>
    internal static FileStream Session(string root) { Plain(root); string p = Path.Combine(root, ".launcher-session.lock"); Plain(p); return new FileStream(p, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite); }
    /// <summary>
    /// Top-level uninstaller files and an old receipt are redirected under
    /// .launcher-history\&lt;moveId&gt; rather than the destination root.
    /// </summary>
    private static bool Archive(string relative) => !relative.Contains(Path.DirectorySeparatorChar) && (relative.StartsWith("unins", StringComparison.OrdinalIgnoreCase) || relative == ReceiptName);
    private static string Hash(string path) { using FileStream f = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(f)); }
    /// <summary>
    /// CreateNew refuses to overwrite, and Flush(true) pushes the data to disk before returning.
    /// </summary>
    private static void NewJson<T>(string path, T value) { using FileStream f = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); JsonSerializer.Serialize(f, value); f.Flush(true); }
    internal static Result Move(string source, string destination, Action<string> verify, Action requireClosed, CancellationToken token, Action<int> progress, Func<Action>? activate = null)
    {
        source = Full(source); destination = Full(destination); ValidateDestination(source, destination);
        // preexisting records whether the destination folder already existed, so cleanup removes
        // only a folder this call made.
        bool preexisting = Directory.Exists(destination), activated = false, recovery = false; List<FileStream> locks = []; List<Copy> sources = []; List<string> created = [], dirs = []; HashSet<string> createdDirs = [];
        Action? rollback = null; long total = 0; int retained = 0; string moveId = Guid.NewGuid().ToString("N");
        try
        {
            // Exclusive opens throw if another process holds any of these files, which keeps
            // updates and installs out for the whole move.
            foreach (string lockName in Locks) { string p = Path.Combine(source, lockName); Plain(p); locks.Add(new FileStream(p, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)); }
            requireClosed(); token.ThrowIfCancellationRequested();
            if (File.Exists(Path.Combine(source, ".repair-journal.json"))) throw new MoveException("move_repair");
            verify(source);
            if (!File.Exists(Path.Combine(source, "MoS2Release.exe"))) throw new MoveException("move_repair");
            // Depth-first walk with an explicit stack. Folders are recorded even when empty so the
            // tree is recreated exactly.
            Stack<string> stack = new(); stack.Push(source);
            while (stack.TryPop(out string? folder))
                foreach (string p in Directory.EnumerateFileSystemEntries(folder))
                {
                    token.ThrowIfCancellationRequested(); Plain(p); string relative = Path.GetRelativePath(source, p);
                    if (Directory.Exists(p)) { stack.Push(p); dirs.Add(relative); }
                    else if (!Locks.Contains(relative))
                    {
                        if (sources.Count >= 16000) throw new MoveException("move_many_files");
                        FileStream input = new(p, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
                        string target = Path.Combine(destination, Archive(relative) ? Path.Combine(".launcher-history", moveId, relative) : relative);
                        // checked makes an overflowing byte total throw instead of wrapping.
                        sources.Add(new Copy(relative, p, target, input, input.Length, "")); total = checked(total + input.Length);
                    }
                }
            DriveInfo di = new(Path.GetPathRoot(destination)!);
            // Requires a 64 MiB margin: copying 10 GiB needs at least 10 GiB plus 64 MiB free.
            if (!di.IsReady || di.AvailableFreeSpace < total + (64L << 20)) throw new MoveException("move_space");
            if (di.DriveFormat.Equals("FAT32", StringComparison.OrdinalIgnoreCase) && sources.Any(c => c.Length >= uint.MaxValue)) throw new MoveException("move_large_file");
            // Validation is repeated because the destination may have gained entries while the
            // source was being scanned.
            ValidateDestination(source, destination); Directory.CreateDirectory(destination);
            // CreateNew fails if the files already exist. They are listed in created so a failed
            // move deletes them.
            foreach (string lockName in Locks) { string p = Path.Combine(destination, lockName); Plain(p); locks.Add(new FileStream(p, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)); created.Add(p); }
            foreach (string relative in dirs) createdDirs.Add(Path.Combine(destination, relative));
            foreach (Copy item in sources) for (string? p = Path.GetDirectoryName(item.Target); p != null && !Same(p, destination); p = Path.GetDirectoryName(p)) createdDirs.Add(p);
            // Ordering by length creates each parent before its children, since a parent path is
            // always shorter.
            foreach (string p in createdDirs.OrderBy(x => x.Length)) { Plain(p); Directory.CreateDirectory(p); }
            byte[] buffer = new byte[1 << 20]; long done = 0;
            for (int i = 0; i < sources.Count; i++)
            {
                Copy item = sources[i]; token.ThrowIfCancellationRequested(); Plain(item.Target);
                using IncrementalHash hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                using (FileStream output = new(item.Target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.SequentialScan))
                {
                    created.Add(item.Target); int n;
                    // Copy progress covers 0 to 85; with 500 of 1000 bytes done it reports 42.
                    // Math.Max avoids dividing by zero when every file is empty.
                    while ((n = item.Input.Read(buffer)) > 0) { token.ThrowIfCancellationRequested(); output.Write(buffer, 0, n); hasher.AppendData(buffer, 0, n); done += n; progress((int)(done * 85 / Math.Max(1L, total))); }
                    output.Flush(true);
                }
                string fileHash = Convert.ToHexString(hasher.GetHashAndReset());
                sources[i] = item with { Hash = fileHash };
                // Re-reads the written file from disk and compares its length and hash with what
                // was streamed.
                if (new FileInfo(item.Target).Length != item.Length || Hash(item.Target) != fileHash) throw new MoveException("move_verify");
            }
            token.ThrowIfCancellationRequested(); requireClosed(); verify(destination); progress(92);
            string receipt = Path.Combine(destination, ReceiptName); NewJson(receipt, new Receipt(2, moveId, source, destination)); created.Add(receipt); token.ThrowIfCancellationRequested(); progress(95);
            // From here on, the finally block no longer deletes the copy, even if a later step
            // throws.
            rollback = activate?.Invoke(); activated = true;
            foreach (Copy item in sources)
            {
                // Releases the scan handle, then reopens the source with Delete sharing so it can
                // be removed.
                item.Input.Dispose();
                try
                {
                    Plain(item.Source); Plain(item.Target);
                    using FileStream sourceStream = new(item.Source, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                    using FileStream copyStream = new(item.Target, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // A source whose hash changed since the copy is kept and counted as retained
                    // rather than deleted.
                    if (Convert.ToHexString(SHA256.HashData(sourceStream)) == item.Hash && Convert.ToHexString(SHA256.HashData(copyStream)) == item.Hash) File.Delete(item.Source);
                    else retained++;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { retained++; }
            }
            // Longest paths first removes children before parents, and only folders that are
            // already empty are deleted.
            foreach (string relative in dirs.OrderByDescending(x => x.Length))
                try { string p = Path.Combine(source, relative); Plain(p); if (!Directory.EnumerateFileSystemEntries(p).Any()) Directory.Delete(p, false); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            // Lock streams must be closed before their files can be deleted; only zero-length lock
            // files are removed.
            foreach (FileStream stream in locks) stream.Dispose(); locks.Clear();
            foreach (string lockName in Locks)
                try { string p = Path.Combine(source, lockName); Plain(p); if (File.Exists(p) && new FileInfo(p).Length == 0) File.Delete(p); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { retained++; }
            try { Plain(source); if (!Directory.EnumerateFileSystemEntries(source).Any()) Directory.Delete(source, false); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { retained++; }
            progress(100); return new Result(destination, total, sources.Count, retained, !Directory.Exists(source));
        }
        catch (MoveException error) when (error.Reason == "move_recovery") { recovery = true; throw; }
        finally
        {
            foreach (Copy item in sources) item.Input.Dispose();
            foreach (FileStream stream in locks) stream.Dispose();
            // Cleanup runs only when the move failed before activation and was not a recovery
            // failure.
            if (!activated && !recovery)
            {
                if (rollback != null) rollback();
                // Deletes in reverse creation order. The Within guard limits deletion to paths
                // under the destination.
                foreach (string p in ((IEnumerable<string>)created).Reverse())
                    try { Plain(p); if (Within(p, destination) && File.Exists(p)) File.Delete(p); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
                foreach (string p in createdDirs.OrderByDescending(x => x.Length))
                    try { Plain(p); if (Directory.Exists(p) && !Directory.EnumerateFileSystemEntries(p).Any()) Directory.Delete(p, false); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
                // The destination folder is removed only if this call created it and it is now
                // empty.
                if (!preexisting) try { Plain(destination); if (Directory.Exists(destination) && !Directory.EnumerateFileSystemEntries(destination).Any()) Directory.Delete(destination, false); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
        }
    }
}
