using System.Text.Json;
using System.Diagnostics;

public class LauncherTests
{
    static Program.LauncherWindow Window(string root, Func<bool, Action<string, int>, CancellationToken, Task> update) =>
        new(root, _ => Task.FromResult((false, 41)), update, (_, _) => null,
            second => new LauncherPreferences(Path.Combine(root, second ? "second.cfg" : "first.cfg")),
            _ => Task.FromException<LauncherNews>(new HttpRequestException("offline")));

    [Fact]
    public void MainWindowOpensInTheChosenLanguageAndSwitchesLanguage()
    {
        var root = Ui.Folder();
        File.WriteAllText(Path.Combine(root, "launcher-language.txt"), "es");
        using var window = Window(root, (_, progress, _) =>
        {
            progress("Downloading update · 1 / 2 MB", 50);
            File.WriteAllText(Path.Combine(root, "active.txt"), "r1");
            return Task.CompletedTask;
        });
        window.Show();
        var play = Ui.Find<Button>(window, "play");
        Ui.Pump(() => play.Enabled);
        Assert.Equal("JUGAR", play.Text);
        Assert.Equal("Listo para jugar", Ui.Find<Label>(window, "status").Text);
        Assert.Equal("Foro", Ui.Find<Button>(window, "forum").Text);
        Ui.Find<ComboBox>(window, "language").SelectedIndex = 0;
        Assert.Equal("PLAY", play.Text);
        Assert.Equal("en", File.ReadAllText(Path.Combine(root, "launcher-language.txt")));
    }

    [Fact]
    public void FailedUpdateOffersRetryAndPlaysTheInstalledGame()
    {
        var root = Ui.Folder();
        File.WriteAllText(Path.Combine(root, "launcher-language.txt"), "en");
        File.WriteAllText(Path.Combine(root, "active.txt"), "r1");
        int runs = 0;
        using var window = Window(root, (_, _, _) => ++runs == 1 ? throw new HttpRequestException("down") : Task.CompletedTask);
        window.Show();
        var retry = Ui.Find<Button>(window, "retry");
        Ui.Pump(() => retry.Visible);
        Assert.Equal("Play installed", Ui.Find<Button>(window, "play").Text);
        Assert.True(Ui.Find<Button>(window, "play").Enabled);
        Assert.StartsWith("Could not reach the update server", Ui.Find<Label>(window, "foot").Text);
        retry.PerformClick();
        Ui.Pump(() => runs == 2 && !retry.Visible && Ui.Find<Button>(window, "play").Text == "PLAY");
        Assert.Equal(2, runs);
    }

    [Fact]
    public void FolderMenuOffersTheFolderAndMoveOnlyForAnInstalledGame()
    {
        var root = Ui.Folder();
        File.WriteAllText(Path.Combine(root, "launcher-language.txt"), "en");
        using var window = Window(root, (_, _, _) => Task.CompletedTask);
        window.Show();
        Ui.Pump(() => Ui.Find<Button>(window, "play").Enabled);
        window.RefreshFolderMenu();
        var menu = (ContextMenuStrip)typeof(Program.LauncherWindow).GetField("folderMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(window)!;
        Assert.Equal(["Open game folder", "Move game folder..."], menu.Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray());
        Assert.False(menu.Items["moveGameFolder"]!.Enabled);
        File.WriteAllText(Path.Combine(root, "active.txt"), "r1");
        window.RefreshFolderMenu();
        Assert.True(menu.Items["moveGameFolder"]!.Enabled);
        Ui.Pump(() => Ui.Find<Label>(window, "installationInfo").Text.Contains("Folder: "));
    }

    [Theory]
    [InlineData("frobnicate")]
    [InlineData("launch")]
    [InlineData("launch", "--install-root")]
    [InlineData("launch", "--install-root", "/tmp", "--install-root", "/tmp")]
    [InlineData("launch", "--install-root", "/tmp", "--feed", "x")]
    [InlineData("relocate-helper", "--source", "/a")]
    public void CommandMistakesGiveAPlainErrorAndExitCode(params string[] args)
    {
        var error = new StringWriter();
        var before = Console.Error;
        Console.SetError(error);
        try { Assert.Equal(2, Program.Main(args)); }
        finally { Console.SetError(before); }
        Assert.NotEmpty(error.ToString().Trim());
    }

    [Theory]
    [InlineData("versions/r1/MoS2.exe", true)]
    [InlineData("a", true)]
    [InlineData("/etc/passwd", false)]
    [InlineData("C:/x", false)]
    [InlineData("a\\b", false)]
    [InlineData("a//b", false)]
    [InlineData("a/../b", false)]
    [InlineData("a/", false)]
    [InlineData("", false)]
    public void CheckPathAcceptsOnlyPlainRelativePaths(string path, bool ok)
    {
        var error = Record.Exception(() => Program.CheckPath(path));
        Assert.Equal(ok, error is null);
        if (!ok) Assert.IsType<InvalidDataException>(error);
    }

    [Theory]
    [InlineData("2026.12-r_1", true)]
    [InlineData("..", false)]
    [InlineData(".", false)]
    [InlineData("a/b", false)]
    [InlineData("é", false)]
    [InlineData("", false)]
    public void CheckReleaseFollowsTheActivePointerRule(string release, bool ok) =>
        Assert.Equal(ok, Record.Exception(() => Program.CheckRelease(release)) is null);

    [Fact]
    public void IsHashWantsSixtyFourLowercaseHexDigits()
    {
        Assert.True(Program.IsHash(new string('a', 63) + "0"));
        Assert.False(Program.IsHash(new string('A', 64)));
        Assert.False(Program.IsHash(new string('a', 63)));
    }

    [Fact]
    public void TodayRecordsFromTheStatusDataAreTheOnesThePanelReads()
    {
        var now = DateTimeOffset.Parse("2026-12-15T12:00:00Z");
        JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();
        var world = Json("""{"available":true,"humanPercent":55,"devilPercent":45,"sealHandicap":{"humanPercent":10,"devilPercent":0},"wars":[{"name":"War of the Worlds","next":"2026-12-15T11:00:00Z","end":"2026-12-15T13:00:00Z","active":true}]}""");
        var seals = Json("""{"available":true,"latestBattle":{"complete":true,"humanPoints":120,"devilPoints":80,"at":"2026-12-14T20:00:00Z"},"activeBoosts":[{"world":10,"percentagePoints":0.5,"endsAt":"2026-12-16T00:00:00Z"}]}""");
        TodaySnapshot snapshot = LauncherTodayData.Parse(world, seals, Json("""{"online":true}"""), now)!;
        Assert.True(snapshot.HasContent);
        Assert.Equal((55, 45, 10, 0), (snapshot.WotwHuman, snapshot.WotwDevil, snapshot.SealsHuman, snapshot.SealsDevil));
        Assert.Equal(new TodaySeals(0, 120, 80, now.AddHours(-16)), snapshot.Last);
        Assert.Equal(0.5m, snapshot.Boosts![0].Points);
        Assert.Equal(3, snapshot.Wars.Single(war => war.Active).Event);
        Assert.Equal(now, snapshot.Fetched);
        var clock = LauncherTodayData.Clock(Json("""{"available":true,"updated":"2026-12-15T11:59:00Z","calendar":{"year":12,"month":3,"day":4},"season":"Winter","changes":[{"season":"Spring","estimatedAt":"2026-12-20T00:00:00Z"}]}"""), now)!;
        Assert.Equal(("Winter", "Spring", now.AddDays(4.5)), (clock.Season, clock.NextSeason, clock.NextAt));
    }
}
