/*
 * Checks moving an installed game to another folder, both in process through
 * LauncherRelocation.Move and by running the launcher exe as its own process under mono. Installed
 * lays out a release whose manifest hashes match its files, so Program.VerifyMovableGame accepts
 * it before a move and can be called on either folder afterwards. The refusal and rollback tests
 * compare hashes and file contents to show that a refused or failed move leaves both folders as
 * they were. The registration tests create a per-run registry key and always delete it in finally.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

public class MoveTests
{
    /// <summary>
    /// Returns the lowercase hex SHA-256 of the whole file, the same 64-digit form Program.IsHash
    /// accepts, so it can go straight into manifest entries.
    /// </summary>
    static string Hash(string file)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
    }

    // An installed game laid out by hand: active.txt, the release's files with their manifest,
    // and the launcher in the root.
    static string Installed()
    {
        var root = Ui.Folder();
        var release = Path.Combine(root, "versions", "r1");
        Directory.CreateDirectory(Path.Combine(release, "data"));
        File.WriteAllText(Path.Combine(release, "MoS2.exe"), "game");
        File.WriteAllText(Path.Combine(release, "data", "world.pck"), "world");
        // Size and Sha256 are taken from the files just written, so each manifest entry matches
        // its file. Changing a file afterwards makes the manifest disagree with what is on disk.
        var files = new[] { "MoS2.exe", "data/world.pck" }.Select(file => new { Path = file, Size = new FileInfo(Path.Combine(release, file)).Length, Sha256 = Hash(Path.Combine(release, file)) });
        // Serialized with Program.Json so property names follow the launcher's own serializer
        // settings.
        File.WriteAllText(Path.Combine(release, "manifest.json"), JsonSerializer.Serialize(new { Format = 1, Release = "r1", BaseRelease = "", BaseTreeHash = "", Files = files, Payload = new string[0] }, Program.Json));
        File.WriteAllText(Path.Combine(root, "active.txt"), "r1");
        // The test assembly is copied in as MoS2Release.exe so the folder carries a real launcher
        // exe. Its hash can later be compared with the assembly's to show the file was left
        // untouched.
        File.Copy(typeof(Program).Assembly.Location, Path.Combine(root, "MoS2Release.exe"));
        return root;
    }

    // The move as RelocationWindow runs it.
    static LauncherRelocation.Result Move(string source, string destination, Func<Action>? activate = null) =>
        LauncherRelocation.Move(source, destination, Program.VerifyMovableGame, () => Program.RequireMoveClosed(source), CancellationToken.None, _ => { }, activate);

    [Fact]
    public void MoveCarriesTheWholeInstallationToTheNewFolder()
    {
        var source = Installed();
        File.WriteAllText(Path.Combine(source, "unins000.exe"), "old uninstaller");
        var destination = Path.Combine(Ui.Folder(), "Soma Reborn");
        // The destination does not exist yet. A successful move removes the source folder
        // completely and reports this through OriginalFolderRemoved.
        var result = Move(source, destination);
        Assert.True(result.OriginalFolderRemoved);
        Assert.False(Directory.Exists(source));
        Program.VerifyMovableGame(destination);
        Assert.True(LauncherInstallationInfo.Read(destination, CancellationToken.None).Installed);
        Assert.True(File.Exists(Path.Combine(destination, "MoS2Release.exe")));
        // The old uninstaller is kept under .launcher-history; the receipt names both folders.
        Assert.Single(Directory.GetFiles(Path.Combine(destination, ".launcher-history"), "unins000.exe", SearchOption.AllDirectories));
        // The receipt is read from the destination and must record version 2 with the exact source
        // and destination passed to Move.
        var receipt = JsonSerializer.Deserialize<LauncherRelocation.Receipt>(File.ReadAllBytes(Path.Combine(destination, LauncherRelocation.ReceiptName)))!;
        Assert.Equal((2, source, destination), (receipt.Version, receipt.Source, receipt.Destination));
    }

    // Runs a copy of the launcher exe as its own process, as an uninstaller or MoveGame starts it.
    static (int Code, string Output, string Error) Run(string exe, string arguments, bool display, string? home = null)
    {
        // Runs the exe under mono with both output streams redirected, because the test compares
        // exit code, standard output and standard error.
        var start = new ProcessStartInfo("mono", $"\"{exe}\" {arguments}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // Removing DISPLAY leaves the process without an X11 screen. Setting home replaces HOME,
        // so Mono's desktop folder resolves under the test folder.
        if (!display) start.EnvironmentVariables.Remove("DISPLAY");
        if (home != null) start.EnvironmentVariables["HOME"] = home;
        using var process = Process.Start(start)!;
        try
        {
            // A run that has not exited within 30 seconds fails the assert, and finally kills it
            // so no process outlives the test.
            Assert.True(process.WaitForExit(30000));
            return (process.ExitCode, process.StandardOutput.ReadToEnd().Trim(), process.StandardError.ReadToEnd().Trim());
        }
        finally { if (!process.HasExited) process.Kill(); }
    }

    [Fact]
    public void UninstallStepActsOnlyOnAFolderAMoveLeftThere()
    {
        var root = Ui.Folder();
        var receipt = Path.Combine(root, LauncherRelocation.ReceiptName);
        // The user's desktop (Mono's ~/Desktop) holds a shortcut into the folder and one to a
        // program elsewhere, in the shell stand-in's format.
        var home = Ui.Folder();
        var desktop = Path.Combine(home, "Desktop");
        Directory.CreateDirectory(desktop);
        File.WriteAllText(Path.Combine(desktop, "Soma.lnk"), $"TargetPath={root}/MoS2Release.exe\nArguments=launch");
        File.WriteAllText(Path.Combine(desktop, "Editor.lnk"), "TargetPath=/usr/bin/editor");
        // The receipt's destination is a different folder, so the command must leave every desktop
        // shortcut alone and report zero removed.
        File.WriteAllBytes(receipt, JsonSerializer.SerializeToUtf8Bytes(new LauncherRelocation.Receipt(2, "m", "/old", "/elsewhere")));
        // An uninstaller may run it without a screen.
        Assert.Equal((0, "0 shortcuts removed.", ""), Run(typeof(Program).Assembly.Location, $"remove-moved-shortcuts --install-root \"{root}\"", false, home));
        // Now the receipt's destination is this folder. The shortcut whose target lies inside root
        // is removed, and the one pointing elsewhere stays.
        File.WriteAllBytes(receipt, JsonSerializer.SerializeToUtf8Bytes(new LauncherRelocation.Receipt(2, "m", "/old", root)));
        Assert.Equal((0, "1 shortcuts removed.", ""), Run(typeof(Program).Assembly.Location, $"remove-moved-shortcuts --install-root \"{root}\"", false, home));
        // Only the shortcut to the other program remains on the desktop.
        Assert.Equal(["Editor.lnk"], Directory.GetFiles(desktop).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData(1, false)]
    [InlineData(2, true)]
    public void MoveHelperRefusesToRunWithoutAnOwnerFileForThisCopy(int? version, bool ownHash)
    {
        var folder = Ui.Folder();
        var helper = Path.Combine(folder, "GalviBexMove.exe");
        File.Copy(typeof(Program).Assembly.Location, helper);
        // null writes no owner file, 1 writes version 1 with a hash that is not the helper's, and
        // 2 with true writes version 2 with the helper copy's own SHA-256.
        if (version is int number)
            File.WriteAllBytes(Path.Combine(folder, ".owner.json"), JsonSerializer.SerializeToUtf8Bytes(new { Version = number, Sha256 = ownHash ? Hash(helper) : new string('0', 64) }));
        // The copy runs alone in its folder, as MoveGame starts it.
        var (code, _, error) = Run(helper, $"relocate-helper --source \"{folder}/from\" --destination \"{folder}/to\" --parent 1 --language en", true);
        // Every case expects exit code 2, with the refusal message at the end of standard error.
        Assert.Equal(2, code);
        // Mono's X11 set-up may print a warning first.
        Assert.EndsWith("This move helper was not prepared by the launcher.", error);
    }

    [Theory]
    [InlineData("game open", "move_close")]
    [InlineData("damaged file", "move_repair")]
    [InlineData("repair journal", "move_repair")]
    [InlineData("inside", "move_location")]
    [InlineData("not empty", "move_empty")]
    public void MoveIsRefusedAndBothFoldersStayAsTheyWere(string state, string reason)
    {
        var source = Installed();
        // For inside, the destination lies under the source's versions folder; every other case
        // uses a fresh path in another test folder.
        var destination = state == "inside" ? Path.Combine(source, "versions", "moved") : Path.Combine(Ui.Folder(), "moved");
        Process? game = null;
        if (state == "game open")
        {
            // A native program named MoS2, as the game is (Mono names a process by its binary).
            var binary = Path.Combine(Ui.Folder(), "MoS2");
            // /bin/sleep is copied under the name MoS2, so the running process carries the game's
            // name while the move is attempted.
            File.Copy("/bin/sleep", binary);
            game = Process.Start(new ProcessStartInfo(binary, "30") { UseShellExecute = false });
        }
        // Appending one character changes the file's size and hash, so it no longer matches its
        // manifest entry.
        if (state == "damaged file") File.AppendAllText(Path.Combine(source, "versions", "r1", "data", "world.pck"), "!");
        if (state == "repair journal") File.WriteAllText(Path.Combine(source, ".repair-journal.json"), "{}");
        if (state == "not empty") { Directory.CreateDirectory(destination); File.WriteAllText(Path.Combine(destination, "keep.txt"), "mine"); }
        // Each state must raise MoveException with its own reason key. finally stops the sleeping
        // process even when the assert fails.
        try { Assert.Equal(reason, Assert.Throws<LauncherRelocation.MoveException>(() => Move(source, destination)).Reason); }
        finally { game?.Kill(); game?.Dispose(); }
        // Afterwards the destination must be absent or empty. The not empty case is the exception:
        // the user's keep.txt stays as its only entry.
        Assert.Equal(state == "not empty" ? ["keep.txt"] : [], Directory.Exists(destination) ? Directory.GetFileSystemEntries(destination).Select(Path.GetFileName) : []);
        // The launcher exe in the source must still hash like the assembly it was copied from, and
        // world.pck keeps exactly the content it had before the attempt.
        Assert.Equal(Hash(typeof(Program).Assembly.Location), Hash(Path.Combine(source, "MoS2Release.exe")));
        Assert.Equal(state == "damaged file" ? "world!" : "world", File.ReadAllText(Path.Combine(source, "versions", "r1", "data", "world.pck")));
    }

    [Fact]
    public void MoveRegistersTheNewFolderAndRepointsItsShortcuts()
    {
        var source = Installed();
        var destination = Path.Combine(Ui.Folder(), "moved");
        // The registration stand-in the launcher carries, writing the test's own key.
        var helper = Path.Combine(Ui.Folder(), "MoveRegistration.exe");
        // The registration program is an embedded resource of the launcher assembly. It is written
        // out to a file so it can run as a separate exe.
        using (var resource = typeof(Program).Assembly.GetManifestResourceStream("SomaMoveRegistration")!)
        using (var output = File.Create(helper)) resource.CopyTo(output);
        var key = @"Software\SomaMoveTests\" + Guid.NewGuid().ToString("N");
        // SOMA_REGISTRATION_KEY tells the registration program which key to write. Each run uses a
        // fresh GUID under the test branch, so runs cannot collide.
        Environment.SetEnvironmentVariable("SOMA_REGISTRATION_KEY", key);
        // The 32-bit view of the current-user hive is opened explicitly, and the key starts with
        // InstallLocation set to the source folder.
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
        using (var registration = hive.CreateSubKey(key)) registration.SetValue("InstallLocation", source);
        var shortcuts = Ui.Folder();
        // The shortcut points into the source and starts the game exe directly with its own
        // argument. The move must rewrite both the target and the arguments.
        File.WriteAllText(Path.Combine(shortcuts, "Soma.lnk"), $"TargetPath={source}/MoS2.exe\nArguments=--windowed");
        try
        {
            // The activate delegate runs the integration step inside the move, given the key, the
            // helper exe and the one folder to scan for shortcuts.
            Move(source, destination, () => LauncherMoveIntegration.Activate(source, destination, new(key, helper, [shortcuts])));
            var shortcut = File.ReadAllLines(Path.Combine(shortcuts, "Soma.lnk"));
            Assert.Contains($"TargetPath={destination}/MoS2Release.exe", shortcut);
            Assert.Contains($"Arguments=launch --install-root \"{destination}\"", shortcut);
            using var registration = hive.OpenSubKey(key)!;
            // InstallLocation comes back with a trailing slash, and UninstallString quotes the
            // uninstaller path inside the destination.
            Assert.Equal(destination + "/", registration.GetValue("InstallLocation"));
            Assert.Equal($"\"{destination}/unins000.exe\"", registration.GetValue("UninstallString"));
        }
        finally
        {
            // Deleting the key tree and clearing the variable happens even when an assert fails,
            // so no registry entry or setting leaks into other tests.
            hive.DeleteSubKeyTree(key, false);
            Environment.SetEnvironmentVariable("SOMA_REGISTRATION_KEY", null);
        }
    }

    [Fact]
    public void MoveFailingAtItsRegistrationStepIsRolledBack()
    {
        var source = Installed();
        var destination = Path.Combine(Ui.Folder(), "moved");
        // The uninstall registration names another folder than the one being moved.
        var key = @"Software\SomaMoveTests\" + Guid.NewGuid().ToString("N");
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
        using (var registration = hive.CreateSubKey(key)) registration.SetValue("InstallLocation", Ui.Folder());
        try
        {
            // The helper is /bin/false and the registration names another folder, so the
            // integration step fails and Move must report move_registration.
            var error = Assert.Throws<LauncherRelocation.MoveException>(() => Move(source, destination,
                () => LauncherMoveIntegration.Activate(source, destination, new(key, "/bin/false", [Ui.Folder()]))));
            Assert.Equal("move_registration", error.Reason);
            // Rollback removes the destination entirely. The source must still pass
            // VerifyMovableGame and keep its launcher exe.
            Assert.False(Directory.Exists(destination));
            Program.VerifyMovableGame(source);
            Assert.True(File.Exists(Path.Combine(source, "MoS2Release.exe")));
        }
        finally { hive.DeleteSubKeyTree(key, false); }
    }
}
