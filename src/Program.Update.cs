using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal static partial class Program
{
    private const string ManifestName = "manifest.json";
    private const string SignatureName = "manifest.sig";

    /// <summary>
    /// Whether the signed channel names another release than the installed one, and its build.
    /// </summary>
    internal static async Task<(bool, int)> LatestRelease(Dictionary<string, string> o, CancellationToken token)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        var feed = Feed(o);
        var channel = DecodeChannel(await GetSmall(http, feed, token), o, feed);
        return (channel.Release != Active(Need(o, "install-root")), channel.Build);
    }

    /// <summary>
    /// Brings the install root to the channel's release: nothing when every file is in place,
    /// else a patch when the installed release allows one, else the full package. A repair checks
    /// every hash and restores the damaged or missing files from the full package. The installed
    /// release stays untouched until the finished release is switched in.
    /// </summary>
    internal static async Task Update(Dictionary<string, string> o, bool repair, Action<string, int> progress, CancellationToken token)
    {
        var root = Need(o, "install-root");
        Directory.CreateDirectory(root);
        using var updateLock = new FileStream(Path.Combine(root, ".update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // An interrupted switch is finished or rolled back; an interrupted repair runs again.
        InstallJournal.Recover(root);
        var repairJournal = Path.Combine(root, InstallJournal.RepairName);
        repair |= File.Exists(repairJournal);
        progress("Checking for updates", 0);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var feed = Feed(o);
        var envelope = await GetSmall(http, feed, token);
        var channel = DecodeChannel(envelope, o, feed);

        progress("Checking files", 2);
        var active = Active(root);
        var folder = Path.Combine(root, "versions", active ?? channel.Release);
        var installed = active == null ? null : ReadManifest(folder);
        // The installed files still in place: a repair checks every hash, otherwise the size.
        var present = installed?.Files.Where(item => Intact(folder, item, repair)).ToArray() ?? [];
        if (active == channel.Release && installed != null && present.Length == installed.Files.Length)
        {
            File.Delete(repairJournal);
            progress("Ready", 100);
            return;
        }

        progress("Tidying", 3);
        var work = Path.Combine(root, ".update");
        if (Directory.Exists(work)) Directory.Delete(work, true);
        Directory.CreateDirectory(work);
        var journal = new InstallJournal(channel.Release, ".update/stage", ".update/backup",
            Directory.Exists(Path.Combine(root, "versions", channel.Release)),
            File.Exists(Path.Combine(root, "versions", channel.Release, ManifestName)),
            File.Exists(Path.Combine(root, "versions", channel.Release, SignatureName)),
            active ?? "", false, active != null && active != channel.Release);
        if (repair) journal.Save(repairJournal);

        OnlineArtifact? patch = null;
        if (active != null && active != channel.Release && installed != null && channel.FromReleases.Contains(active))
            patch = await ChoosePatch(http, feed, channel, envelope, present, o, token);
        Diagnostic("Update to " + channel.Release + (patch == null ? ": full package" : ": patch from " + active));
        // Installed files of this very release stay when their hash is right.
        var keep = active == channel.Release ? present.Where(item => repair || Intact(folder, item, true)).ToArray() : [];
        if (patch is { } chosen)
            try
            {
                await Install(http, feed, o, root, journal, chosen, folder, keep, true, progress, token);
                return;
            }
            catch (MissingReusableFileException error)
            {
                Diagnostic("Patch not usable, taking the full package: " + error.Message);
                if (Directory.Exists(Path.Combine(root, journal.Stage))) Directory.Delete(Path.Combine(root, journal.Stage), true);
            }
        await Install(http, feed, o, root, journal, channel.Full, folder, keep, false, progress, token);
    }

    /// <summary>
    /// The channel's patch when every file its signed reuse list names is present, else the first
    /// patch of the channel's patch set whose reused files are all present.
    /// </summary>
    private static async Task<OnlineArtifact?> ChoosePatch(HttpClient http, Uri feed, OnlineChannel channel, byte[] envelope, Item[] present, Dictionary<string, string> o, CancellationToken token)
    {
        if (await TryPatchInfo(http, feed, channel, o, token) is { } info && HasReusableFiles(present, info))
            return channel.Patch;
        try
        {
            var sha = Convert.ToHexString(SHA256.HashData(envelope)).ToLowerInvariant();
            var set = JsonSerializer.Deserialize<PatchSet>(await GetSmall(http, ObjectUri(feed, PatchSetPath(sha)), token), Json);
            if (set is not { Format: 1, Patches: not null } || set.Release != channel.Release || set.ChannelSha256 != sha)
                throw new InvalidDataException("Patch set does not match the channel.");
            foreach (var choice in set.Patches)
                if (choice is { Artifact: not null, Reuse: not null } && HasFiles(present, choice.Reuse))
                {
                    ValidateArtifact(choice.Artifact, feed);
                    return choice.Artifact;
                }
        }
        catch (Exception error) when (error is HttpRequestException or InvalidDataException or JsonException && !token.IsCancellationRequested)
        {
            Diagnostic("Patch set unavailable: " + error.Message);
        }
        return null;
    }

    /// <summary>
    /// Downloads and checks the package, builds the release in the stage from the files the
    /// package carries and the kept or reused installed files, then switches it in.
    /// </summary>
    private static async Task Install(HttpClient http, Uri feed, Dictionary<string, string> o, string root, InstallJournal journal,
        OnlineArtifact artifact, string from, Item[] keep, bool patch, Action<string, int> progress, CancellationToken token)
    {
        var package = Path.Combine(root, ".update", "package.zip");
        await Download(http, feed, artifact, package, progress, token);
        using var zip = ZipFile.OpenRead(package);
        var lease = new StageLease(Entry(zip, ManifestName), Entry(zip, SignatureName));
        using (var rsa = RSA.Create())
        {
            rsa.ImportFromPem(PublicKey(o));
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes(lease.Manifest), Convert.FromBase64String(lease.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new InvalidDataException("Manifest signature failed.");
        }
        var manifest = JsonSerializer.Deserialize<Manifest>(lease.Manifest, Json) ?? throw new InvalidDataException("Missing manifest.");
        if (manifest.Format != 1 || manifest.Release != journal.Release || manifest.Files == null || manifest.Payload == null)
            throw new InvalidDataException("Manifest does not match the channel.");
        // A patch built on one release applies only to that release, unless it is cumulative.
        if (patch && !manifest.Cumulative && (manifest.BaseRelease != journal.Pointer || manifest.BaseTreeHash != TreeHash(ReadManifest(from)?.Files ?? [])))
            throw new MissingReusableFileException("The patch is for another release.");
        Space(root, manifest.Files.Sum(item => item.Size));
        var stage = Path.Combine(root, journal.Stage);
        var payload = new HashSet<string>(manifest.Payload, StringComparer.Ordinal);
        Directory.CreateDirectory(stage);
        int done = 0;
        foreach (var item in manifest.Files)
        {
            token.ThrowIfCancellationRequested();
            CheckPath(item.Path);
            if (!IsHash(item.Sha256)) throw new InvalidDataException("Invalid manifest.");
            var target = Path.Combine(stage, item.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            bool carried = payload.Contains(item.Path) && !keep.Contains(item);
            if (carried)
            {
                using var input = (zip.GetEntry(item.Path) ?? throw new InvalidDataException("Missing file in update: " + item.Path)).Open();
                using var output = File.Create(target);
                input.CopyTo(output);
            }
            else if (File.Exists(Path.Combine(from, item.Path)))
                File.Copy(Path.Combine(from, item.Path), target);
            if (!File.Exists(target) || new FileInfo(target).Length != item.Size || HashFile(target) != item.Sha256)
                throw carried ? new InvalidDataException("Damaged file in update: " + item.Path) : new MissingReusableFileException("Changed or missing file: " + item.Path);
            progress("Verifying files", 88 + 6 * ++done / manifest.Files.Length);
        }
        File.WriteAllText(Path.Combine(stage, ManifestName), lease.Manifest);
        File.WriteAllText(Path.Combine(stage, SignatureName), lease.Signature);
        token.ThrowIfCancellationRequested();

        progress("Installing", 95);
        try { LauncherPreferences.RequireClosed(); }
        catch (IOException) { throw new GameOpenException("A game window is open."); }
        using (new FileStream(Path.Combine(root, ".install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            journal.Switch(root);
        zip.Dispose();
        Directory.Delete(Path.Combine(root, ".update"), true);
        try { CreateUpdatedShortcut(root, Environment.ProcessPath!); }
        catch (Exception error) { Diagnostic("Shortcut not updated: " + error.Message); }
        progress("Ready", 100);
    }

    /// <summary>
    /// Joins the package's chunks into one file, checking each chunk and the whole package.
    /// </summary>
    private static async Task Download(HttpClient http, Uri feed, OnlineArtifact artifact, string file, Action<string, int> progress, CancellationToken token)
    {
        Space(Path.GetDirectoryName(file)!, artifact.Bytes);
        long done = 0, total = (artifact.Bytes + (1 << 20) - 1) >> 20;
        var buffer = new byte[81920];
        using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using (var output = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
            foreach (var chunk in artifact.Chunks)
            {
                using var part = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                using var response = await http.GetAsync(ObjectUri(feed, chunk.Path), HttpCompletionOption.ResponseHeadersRead, token);
                response.EnsureSuccessStatusCode();
                using var input = await response.Content.ReadAsStreamAsync(token);
                long read = 0;
                int n;
                while ((n = await input.ReadAsync(buffer, token)) > 0)
                {
                    if ((read += n) > chunk.Bytes) throw new InvalidDataException("Update chunk is too large.");
                    part.AppendData(buffer, 0, n);
                    whole.AppendData(buffer, 0, n);
                    await output.WriteAsync(buffer, 0, n, token);
                    long before = done;
                    done += n;
                    // Progress is told only when the whole MB or the percent moves on.
                    if (before >> 20 != done >> 20 || before * 81 / artifact.Bytes != done * 81 / artifact.Bytes)
                        progress($"Downloading update · {done >> 20} / {total} MB", 5 + (int)(done * 81 / artifact.Bytes));
                }
                if (read != chunk.Bytes || Convert.ToHexString(part.GetHashAndReset()).ToLowerInvariant() != chunk.Sha256)
                    throw new InvalidDataException("Update chunk failed verification.");
            }
        progress("Verifying update", 87);
        if (Convert.ToHexString(whole.GetHashAndReset()).ToLowerInvariant() != artifact.Sha256)
            throw new InvalidDataException("Update package failed verification.");
    }

    private static string Entry(ZipArchive zip, string name)
    {
        using var reader = new StreamReader((zip.GetEntry(name) ?? throw new InvalidDataException("Missing " + name + " in update.")).Open(), new UTF8Encoding(false));
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The drive holding the folder must keep 64 MiB free beyond what is needed.
    /// </summary>
    private static void Space(string folder, long need)
    {
        // The drive is the longest mount point the folder lies in.
        var full = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        var drive = DriveInfo.GetDrives().Where(d => full.StartsWith(d.Name.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(d => d.Name.Length).First();
        if (drive.AvailableFreeSpace < need + (64L << 20))
            throw new InstallSpaceException("Not enough free space: the update needs " + LauncherInstallationInfo.FormatBytes(need + (64L << 20) - drive.AvailableFreeSpace) + " more on " + drive.Name + ".");
    }

    /// <summary>
    /// The release active.txt names, or null when none is installed.
    /// </summary>
    private static string? Active(string root)
    {
        var pointer = Path.Combine(root, "active.txt");
        if (!File.Exists(pointer)) return null;
        var release = File.ReadAllText(pointer).Trim();
        CheckRelease(release);
        return release;
    }

    /// <summary>
    /// An unreadable manifest counts as none, so the full package restores the release.
    /// </summary>
    private static Manifest? ReadManifest(string folder)
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllBytes(Path.Combine(folder, ManifestName)), Json);
            foreach (var item in manifest?.Files ?? throw new InvalidDataException("Empty manifest."))
                CheckPath(item.Path);
            return manifest;
        }
        catch (Exception error) when (error is IOException or JsonException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// A release's tree hash, the base a patch names: the SHA-256 of its file list, a
    /// "path size sha256" line a file in path order.
    /// </summary>
    private static string TreeHash(IEnumerable<Item> files) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Concat(files.OrderBy(item => item.Path, StringComparer.Ordinal)
            .Select(item => $"{item.Path} {item.Size} {item.Sha256}\n"))))).ToLowerInvariant();

    private static bool Intact(string folder, Item item, bool hash)
    {
        var file = Path.Combine(folder, item.Path);
        return File.Exists(file) && new FileInfo(file).Length == item.Size && (!hash || HashFile(file) == item.Sha256);
    }

    /// <summary>
    /// Stage and Backup are relative to the install root; Pointer is the release active before the
    /// switch ("" for none), and Clean removes that release once the switch is committed.
    /// </summary>
    private sealed partial record InstallJournal
    {
        internal const string Name = ".install-journal.json", RepairName = ".repair-journal.json";

        internal void Save(string path)
        {
            File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(this, Json));
            Replace(path + ".tmp", path);
        }

        /// <summary>
        /// A folder already holding this release goes to the backup and the stage takes its place;
        /// once active.txt names the new release the switch is committed and the backup goes, and
        /// with Clean the previous release too.
        /// </summary>
        internal void Switch(string root)
        {
            var path = Path.Combine(root, Name);
            var target = Path.Combine(root, "versions", Release);
            Save(path);
            if (HadTarget) Directory.Move(target, Path.Combine(root, Backup));
            Directory.CreateDirectory(Path.Combine(root, "versions"));
            Directory.Move(Path.Combine(root, Stage), target);
            Point(root, Release);
            var committed = this with { Committed = true };
            committed.Save(path);
            committed.Finish(root);
        }

        void Finish(string root)
        {
            Remove(Path.Combine(root, Backup));
            if (Clean) Remove(Path.Combine(root, "versions", Pointer));
            File.Delete(Path.Combine(root, Name));
            File.Delete(Path.Combine(root, RepairName));
        }

        /// <summary>
        /// A committed switch is finished; any other is undone: the new folder goes, the backup
        /// comes back and active.txt names the old release again. A repair's journal stays, so the
        /// repair runs again.
        /// </summary>
        internal static void Recover(string root)
        {
            foreach (var name in new[] { Name, RepairName })
            {
                var path = Path.Combine(root, name);
                if (!File.Exists(path)) continue;
                var journal = JsonSerializer.Deserialize<InstallJournal>(File.ReadAllBytes(path), Json) ?? throw new InvalidDataException("Empty install journal.");
                CheckRelease(journal.Release);
                Diagnostic("Install journal of " + journal.Release + (journal.Committed ? ": finishing" : ": rolling back"));
                if (journal.Committed)
                {
                    journal.Finish(root);
                    continue;
                }
                string target = Path.Combine(root, "versions", journal.Release), backup = Path.Combine(root, journal.Backup);
                if (Directory.Exists(backup))
                {
                    Remove(target);
                    Directory.Move(backup, target);
                }
                else if (!journal.HadTarget) Remove(target);
                if (journal.Pointer.Length > 0) Point(root, journal.Pointer);
                else File.Delete(Path.Combine(root, "active.txt"));
                Remove(Path.Combine(root, journal.Stage));
                if (name == Name) File.Delete(path);
            }
        }

        static void Point(string root, string release)
        {
            var pointer = Path.Combine(root, "active.txt");
            File.WriteAllText(pointer + ".tmp", release);
            Replace(pointer + ".tmp", pointer);
        }

        static void Replace(string from, string to)
        {
            if (File.Exists(to)) File.Replace(from, to, null);
            else File.Move(from, to);
        }

        static void Remove(string folder)
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
