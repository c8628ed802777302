/*
 * Tests the update engine end to end against a feed served over loopback HTTP. Each test publishes
 * releases into the feed folder, runs Program.Update or the launcher window against a fresh
 * install root, and then checks the files, active.txt and the progress steps. The LAUNCHER_FEED
 * environment variable points the engine at the current Server. Each test gets its own folders and
 * server, and Dispose clears the variable.
 */
using System.Diagnostics;
using System.Text.Json;
using FeedStandIn;

/// <summary>
/// The update engine against the feed stand-in, served in-process on a free loopback port.
/// </summary>
public class UpdateTests : IDisposable
{
    /// <summary>
    /// root is the install root the engine writes into, and feed is the folder the Server publishes
    /// from.
    /// </summary>
    readonly string dir = Ui.Folder();
    readonly string root, feed;
    Server server;
    /// <summary>
    /// Progress reports as the engine gives them, in order, for the progress assertions.
    /// </summary>
    readonly List<(string Text, int Percent)> steps = [];

    public UpdateTests()
    {
        root = Path.Combine(dir, "root");
        feed = Path.Combine(dir, "feed");
        Directory.CreateDirectory(root);
        // Sets the language to English, which the asserted step texts such as "Ready to play" are
        // written in.
        File.WriteAllText(Path.Combine(root, "launcher-language.txt"), "en");
        Serve(0);
    }

    public void Dispose()
    {
        // LAUNCHER_FEED is process-wide, so it is cleared here as well as the server being
        // stopped.
        server.Dispose();
        Environment.SetEnvironmentVariable("LAUNCHER_FEED", null);
    }

    void Serve(int delay)
    {
        // Replaces any running server, so a test can restart the feed with a different delay and
        // the variable follows the new port.
        server?.Dispose();
        server = new Server(feed, delay: delay);
        Environment.SetEnvironmentVariable("LAUNCHER_FEED", "http://127.0.0.1:" + server.Port + "/channel.json");
    }

    /// <summary>
    /// Publishes a release of three files: the game (its bytes from game), the build file and a
    /// data file that stays the same in every release.
    /// </summary>
    void Publish(string release, int build, string game, int days = 30)
    {
        var files = Path.Combine(dir, "files-" + release);
        Directory.CreateDirectory(Path.Combine(files, "data"));
        // MoS2.exe starts with the release's own text and world.pak never changes, so a patch can
        // reuse world.pak from the installed release.
        File.WriteAllText(Path.Combine(files, "MoS2.exe"), game + new string('x', 9000));
        File.WriteAllText(Path.Combine(files, "GraphicsBenchmark.json"), "{\"build\": " + build + "}");
        File.WriteAllText(Path.Combine(files, "data", "world.pak"), new string('w', 20000));
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "en: Release " + release);
        Publisher.Publish(feed, Path.Combine(dir, "keys"), files, release, build, Path.Combine(dir, "notes.txt"), 4096, days);
        // Puts the publisher's release-key.pem into the install root, overwriting the copy from an
        // earlier release.
        File.Copy(Path.Combine(dir, "keys", "release-key.pem"), Path.Combine(root, "release-key.pem"), true);
    }

    // The tests stay on one thread, as the windows of every test need, and wait for the engine.
    static T Run<T>(Func<Task<T>> job) => Task.Run(job).GetAwaiter().GetResult();

    /// <summary>
    /// The progress callback takes the lock because the engine may report from a pool thread while
    /// the test thread waits.
    /// </summary>
    void Update(bool repair = false, CancellationToken token = default) =>
        Task.Run(() => Program.Update(new() { ["install-root"] = root }, repair, (text, percent) => { lock (steps) steps.Add((text, percent)); }, token)).GetAwaiter().GetResult();

    (bool, int) Latest() => Run(() => Program.LatestRelease(new() { ["install-root"] = root }, default));

    /// <summary>
    /// Reads a file of an installed release from versions/&lt;release&gt;.
    /// </summary>
    string Game(string release, string path = "MoS2.exe") => File.ReadAllText(Path.Combine(root, "versions", release, path));

    /// <summary>
    /// Names the release the launcher treats as installed.
    /// </summary>
    string Active => File.ReadAllText(Path.Combine(root, "active.txt"));

    /// <summary>
    /// The chunk paths of the channel's full or patch package.
    /// </summary>
    string[] Chunks(string kind)
    {
        // channel.json is an envelope whose payload is base64-encoded channel JSON, so it is
        // decoded twice.
        using var envelope = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(feed, "channel.json")));
        using var channel = JsonDocument.Parse(Convert.FromBase64String(envelope.RootElement.GetProperty("payload").GetString()!));
        return channel.RootElement.GetProperty(kind).GetProperty("chunks").EnumerateArray().Select(c => c.GetProperty("path").GetString()!).ToArray();
    }

    /// <summary>
    /// True only when the server was asked for every chunk of that package.
    /// </summary>
    bool Took(string kind) => Chunks(kind).All(server.Served.Contains);

    [Fact]
    public void InstallsTheFullPackageIntoAnEmptyRootShowingEachStep()
    {
        Publish("r1", 41, "one");
        // The first value says whether a newer release is available and the second gives its
        // build, so after the install the expected result becomes (false, 41).
        Assert.Equal((true, 41), Latest());
        Update();
        Assert.Equal("r1", Active);
        Assert.StartsWith("one", Game("r1"));
        Assert.Equal(new string('w', 20000), Game("r1", "data/world.pak"));
        Assert.True(File.Exists(Path.Combine(root, "versions", "r1", "manifest.sig")));
        Program.VerifyMovableGame(root);
        Assert.Equal((false, 41), Latest());
        Assert.Contains(("Downloading update · 0 / 1 MB", 86), steps);
        // The first reports are exactly 0, 2 and 3. Later ones fall in the 87–94 and 95–99 bands,
        // and the last is 100.
        Assert.Equal([0, 2, 3], steps.Take(3).Select(s => s.Percent));
        Assert.Contains(steps, s => s.Percent is >= 87 and <= 94);
        Assert.Contains(steps, s => s.Percent is >= 95 and <= 99);
        Assert.Equal(100, steps[^1].Percent);
        // Percentages never go down: the list equals its sorted copy.
        Assert.Equal(steps.Select(s => s.Percent).OrderBy(p => p), steps.Select(s => s.Percent));
    }

    [Fact]
    public void OpenLauncherInstallsAndItsTimedCheckTakesANewerRelease()
    {
        Publish("r1", 41, "one");
        using var window = Program.Window(new() { ["install-root"] = root });
        window.Show();
        var play = Ui.Find<Button>(window, "play");
        // Opening the window starts the install with no other call.
        Ui.Pump(() => play.Enabled && File.Exists(Path.Combine(root, "active.txt")));
        Assert.Equal("Ready to play", Ui.Find<Label>(window, "status").Text);
        Publish("r2", 42, "two");
        // Reads the private recheck timer by reflection, checks that it is 60 000 ms, and shortens
        // it to 200 ms so the timed check picks up r2 quickly.
        var recheck = (System.Windows.Forms.Timer)typeof(Program.LauncherWindow).GetField("recheck", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(window)!;
        Assert.Equal(60_000, recheck.Interval);
        recheck.Interval = 200;
        Ui.Pump(() => Active == "r2" && play.Enabled && Ui.Find<Label>(window, "installationInfo").Text.Contains("42"));
        Assert.Equal("Ready to play", Ui.Find<Label>(window, "status").Text);
        // The newer release arrived through the patch package.
        Assert.True(Took("patch"));
    }

    [Theory]
    [InlineData("patch", "patch")]
    [InlineData("reuse list gone: patch set", "patch")]
    [InlineData("reused file missing", "full")]
    [InlineData("reused file changed", "full")]
    [InlineData("installed release not in FromReleases", "full")]
    public void UpdateTakesThePatchOnlyWhenItsReusedFilesAreThere(string situation, string taken)
    {
        Publish("r1", 41, "one");
        Update();
        // Publishing r1b between r1 and r2 sets up the case where the installed release is not a
        // source of r2's patch, so the full package is expected.
        if (situation.StartsWith("installed")) Publish("r1b", 42, "one b");
        Publish("r2", 43, "two");
        var world = Path.Combine(root, "versions", "r1", "data", "world.pak");
        if (situation == "reused file missing") File.Delete(world);
        if (situation == "reused file changed") File.WriteAllText(world, new string('v', 20000));
        // Deletes the feed's reuse lists. The patch is still expected in this case.
        if (situation.StartsWith("reuse list")) foreach (var file in Directory.GetFiles(Path.Combine(feed, "objects"), "*.reuse.json")) File.Delete(file);
        Assert.Equal((true, 43), Latest());
        Update();
        Assert.Equal("r2", Active);
        Assert.StartsWith("two", Game("r2"));
        Assert.Equal(new string('w', 20000), Game("r2", "data/world.pak"));
        // The previous release's folder is removed after the switch.
        Assert.False(Directory.Exists(Path.Combine(root, "versions", "r1")));
        Assert.True(Took(taken));
        // The full package is fetched only in the cases that expect it.
        Assert.Equal(taken == "full", Took("full"));
        if (situation != "patch") return;
        // A release installed by a patch takes the next patch alone.
        Publish("r3", 44, "three");
        // Served is cleared under its lock so the next Took checks only what the r3 update
        // fetched.
        lock (server.Served) server.Served.Clear();
        Update();
        Assert.True(Took("patch"));
        Assert.False(Took("full"));
        // A folder's files in path order, without the installed manifest and its signature.
        static IEnumerable<(string, string)> Files(string folder) => Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
            .Where(file => !Path.GetFileName(file).StartsWith("manifest.")).OrderBy(file => file, StringComparer.Ordinal)
            .Select(file => (file.Substring(folder.Length), File.ReadAllText(file)));
        // Compares relative paths and file texts in ordinal path order, so a file that is missing,
        // extra or different fails the test.
        Assert.Equal(Files(Path.Combine(dir, "files-r3")), Files(Path.Combine(root, "versions", "r3")));
    }

    [Fact]
    public void RepairRestoresTheDamagedAndMissingFiles()
    {
        Publish("r1", 41, "one");
        Update();
        File.WriteAllText(Path.Combine(root, "versions", "r1", "MoS2.exe"), "bad" + new string('x', 9000));
        File.Delete(Path.Combine(root, "versions", "r1", "data", "world.pak"));
        // A changed MoS2.exe and a missing world.pak make verification throw before the repair and
        // pass after it.
        Assert.Throws<LauncherRelocation.MoveException>(() => Program.VerifyMovableGame(root));
        Update(repair: true);
        Assert.StartsWith("one", Game("r1"));
        Assert.Equal(new string('w', 20000), Game("r1", "data/world.pak"));
        Program.VerifyMovableGame(root);
        // A finished repair leaves no .repair-journal.json behind.
        Assert.False(File.Exists(Path.Combine(root, ".repair-journal.json")));
    }

    [Fact]
    public void CancelledDownloadLeavesTheInstalledReleaseAndRetryFinishes()
    {
        Publish("r1", 41, "one");
        Update();
        Publish("r2", 42, "two");
        File.Delete(Path.Combine(root, "versions", "r1", "data", "world.pak"));
        // Restarts the feed with a delay so the cancellation below arrives while chunks are still
        // downloading.
        Serve(100);
        using var cancel = new CancellationTokenSource();
        // Cancels at the first progress text starting with "Downloading". r1 must stay active and
        // no r2 folder may be left.
        Assert.ThrowsAny<OperationCanceledException>(() => Run(async () => { await Program.Update(new() { ["install-root"] = root }, false, (text, _) => { if (text.StartsWith("Downloading")) cancel.Cancel(); }, cancel.Token); return 0; }));
        Assert.Equal("r1", Active);
        Assert.StartsWith("one", Game("r1"));
        Assert.False(Directory.Exists(Path.Combine(root, "versions", "r2")));
        // The retry runs without the delay and must finish the switch to r2.
        Serve(0);
        Update();
        Assert.Equal("r2", Active);
    }

    [Theory]
    [InlineData("feed stopped")]
    [InlineData("bad signature")]
    [InlineData("channel expired")]
    [InlineData("changed chunk")]
    [InlineData("game open")]
    public void FailedUpdateGivesItsErrorAndInstallsNothing(string fault)
    {
        // A validity of 0 days makes the published channel already expired.
        Publish("r1", 41, "one", fault == "channel expired" ? 0 : 30);
        Process? game = null;
        if (fault == "feed stopped") server.Dispose();
        if (fault == "bad signature")
        {
            var channel = Path.Combine(feed, "channel.json");
            // Changes the first characters of the base64 payload, so the payload no longer matches
            // its signature.
            File.WriteAllText(channel, File.ReadAllText(channel).Replace("\"payload\":\"eyJ", "\"payload\":\"eyB"));
        }
        if (fault == "changed chunk")
        {
            var chunk = Path.Combine(feed, Chunks("full")[0]);
            var bytes = File.ReadAllBytes(chunk);
            // Flips one bit in the first chunk of the full package, so its content no longer
            // verifies.
            bytes[10] ^= 1;
            File.WriteAllBytes(chunk, bytes);
        }
        if (fault == "game open")
        {
            // Starts a process named MoS2 running sleep for 30 seconds, so a game process is
            // running during the update. The finally block kills it.
            File.Copy("/bin/sleep", Path.Combine(dir, "MoS2"));
            Process.Start("chmod", "+x " + Path.Combine(dir, "MoS2"))!.WaitForExit();
            game = Process.Start(Path.Combine(dir, "MoS2"), "30");
        }
        try
        {
            var error = Record.Exception(() => Update());
            // The exception type is compared by name, so GameOpenException needs no reference
            // here.
            Assert.Equal(fault switch
            {
                "feed stopped" => nameof(HttpRequestException),
                "game open" => "GameOpenException",
                _ => nameof(InvalidDataException),
            }, error.GetType().Name);
            // For "feed stopped" and "game open" the expected text is empty, so only the type is
            // checked.
            Assert.Contains(fault switch
            {
                "bad signature" => "signature failed",
                "channel expired" => "expired",
                "changed chunk" => "chunk failed verification",
                _ => "",
            }, error.Message);
        }
        finally { game?.Kill(); }
        // After a failure there is no active.txt and no r1 folder.
        Assert.False(File.Exists(Path.Combine(root, "active.txt")));
        Assert.False(Directory.Exists(Path.Combine(root, "versions", "r1")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void InterruptedSwitchIsRolledBackOrFinishedAtTheNextStart(bool committed)
    {
        Publish("r1", 41, "one");
        Update();
        Publish("r2", 42, "two");
        if (committed) Update();
        // The state a switch to r2 leaves when it stops after the stage moved in: before the
        // commit the old release is still there, after it the old release and backup still wait.
        Directory.CreateDirectory(Path.Combine(root, "versions", committed ? "r1" : "r2"));
        if (committed) Directory.CreateDirectory(Path.Combine(root, ".update", "backup"));
        File.WriteAllText(Path.Combine(root, "active.txt"), "r2");
        File.WriteAllText(Path.Combine(root, ".install-journal.json"),
            $$"""{"release":"r2","stage":".update/stage","backup":".update/backup","hadTarget":false,"hadManifest":false,"hadSignature":false,"pointer":"r1","committed":{{(committed ? "true" : "false")}},"clean":true}""");
        // The token is already cancelled, yet the journal is gone afterwards, so recovery runs
        // before cancellation stops the update.
        Assert.ThrowsAny<OperationCanceledException>(() => Update(token: new CancellationToken(true)));
        Assert.False(File.Exists(Path.Combine(root, ".install-journal.json")));
        Assert.False(Directory.Exists(Path.Combine(root, ".update", "backup")));
        Assert.Equal(committed ? "r2" : "r1", Active);
        // Only the release the recovery settled on is left under versions.
        Assert.Equal(committed ? ["r2"] : ["r1"], Directory.GetDirectories(Path.Combine(root, "versions")).Select(Path.GetFileName));
    }
}
