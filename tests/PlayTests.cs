/*
 * Exercises play, per-window settings and the graphics comparison through the real window that
 * Program.Window builds. The constructor points the config folder, feed and account service at
 * test values and installs release r1; Dispose restores every variable it changed. Game writes a
 * shell script in place of the game exe, and tests read back what that script recorded through
 * Played. Modal dialogs are worked through Drive, whose timer runs each step while the window
 * blocks in the dialog. finally blocks kill every game a window started, so no script keeps
 * sleeping after a test.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.Json;

/// <summary>
/// Playing in two windows, each window's game settings and the graphics comparison. The game is a
/// small shell script laid out as versions/r1/MoS2.exe; the window's feed and account service
/// point at a closed loopback port, and the game settings live under a test folder.
/// </summary>
public class PlayTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh folder, used as the install root and, through
    /// XDG_CONFIG_HOME, as the settings location.
    /// </summary>
    readonly string root = Ui.Folder();
    /// <summary>
    /// Holds each variable's value from before the constructor ran, null when it was unset.
    /// </summary>
    readonly Dictionary<string, string?> saved = new();

    public PlayTests()
    {
        foreach (var (name, value) in new[] { ("XDG_CONFIG_HOME", Path.Combine(root, "config")), ("LAUNCHER_FEED", "http://127.0.0.1:9/channel.json"), ("LAUNCHER_ACCOUNT_SERVICE", "http://127.0.0.1:9") })
        {
            // The old value is saved before overwriting so Dispose can restore exactly the
            // previous environment, including variables that were unset.
            saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }
        File.WriteAllText(Path.Combine(root, "launcher-language.txt"), "en");
        File.WriteAllText(Path.Combine(root, "active.txt"), "r1");
        Directory.CreateDirectory(Path.Combine(root, "versions", "r1"));
        // Build 77 matches the build the Bench script writes into its receipts.
        File.WriteAllText(Path.Combine(root, "versions", "r1", "GraphicsBenchmark.json"), """{"build": 77}""");
    }

    public void Dispose()
    {
        // Restores every variable; passing null removes those that were unset before.
        foreach (var item in saved) Environment.SetEnvironmentVariable(item.Key, item.Value);
    }

    string Release => Path.Combine(root, "versions", "r1");

    void Game(string script)
    {
        var game = Path.Combine(Release, "MoS2.exe");
        // Carriage returns are stripped so the shebang line and the script run under sh even when
        // the source text has CRLF line ends. chmod then makes the file executable.
        File.WriteAllText(game, "#!/bin/sh\n" + script.Replace("\r", ""));
        Process.Start("chmod", "+x \"" + game + "\"")!.WaitForExit();
    }

    // Records its arguments and its standard input, then stays open like a game window.
    const string Recorder = "out=\"$(dirname \"$0\")/played-$$\"\nfor a; do printf '%s\\n' \"$a\"; done > \"$out.args\"\ncat > \"$out.in\"\nmv \"$out.in\" \"$out.read\"\nexec sleep 60\n";

    /// <summary>
    /// Recorder writes its arguments one per line to played-PID.args and copies standard input into
    /// played-PID.in, renaming it to .read only once input is closed. Played("read") therefore
    /// counts games whose launcher has finished writing input, ordered by write time so the first
    /// window's game comes first.
    /// </summary>
    string[] Played(string part) => [.. Directory.GetFiles(Release, "played-*." + part).OrderBy(File.GetLastWriteTimeUtc).Select(File.ReadAllText)];

    /// <summary>
    /// Reads a private instance field of the window by name through reflection.
    /// </summary>
    static T Field<T>(object window, string name) => (T)typeof(Program.LauncherWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;

    Program.LauncherWindow Open()
    {
        // install-root is the only option, so the window uses the test folder together with the
        // environment set in the constructor.
        var window = Program.Window(new() { ["install-root"] = root });
        window.Show();
        // Play becomes enabled once start-up work has finished, so each test begins from a ready
        // window.
        Ui.Pump(() => Ui.Find<Button>(window, "play").Enabled);
        return window;
    }

    static void Kill(Program.LauncherWindow window)
    {
        // games has one slot per window, null where nothing was started; only processes still
        // running are killed.
        foreach (var game in Field<Process?[]>(window, "games")) if (game is { HasExited: false }) game.Kill();
    }

    /// <summary>
    /// Opens a modal dialog with open, then performs each step, in order, on the first open form
    /// it accepts; a step returns false to be tried again on the next tick. Clicks are posted so
    /// that a dialog they open does not block the timer.
    /// </summary>
    static void Drive(Action open, params Func<Form, bool>[] steps)
    {
        var queue = new Queue<Func<Form, bool>>(steps);
        var clock = Stopwatch.StartNew();
        // A WinForms timer ticks on the UI thread, so steps may touch forms directly.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Visible forms are reversed so later-opened ones come first, which puts the top
            // dialog ahead of the window beneath it.
            var forms = Application.OpenForms.Cast<Form>().Where(form => form.Visible).Reverse().ToArray();
            // After 60 seconds the first modal form is closed, so a stuck dialog cannot block the
            // test forever.
            if (clock.ElapsedMilliseconds > 60000) { forms.FirstOrDefault(form => form.Modal)?.Close(); return; }
            // A step is dequeued only when it returns true for some form. A false result leaves it
            // to be tried again on the next tick.
            if (queue.Count > 0 && forms.Any(form => queue.Peek()(form))) queue.Dequeue();
        };
        timer.Start();
        // open shows the modal dialog and returns only when it closes. Meanwhile the timer keeps
        // ticking inside the dialog's message loop.
        open();
        Ui.Pump(() => queue.Count == 0, 1000);
    }

    static void Click(Control form, string name)
    {
        var button = Ui.Find<Button>(form, name);
        // BeginInvoke posts the click, so a dialog it opens runs its own loop after the current
        // tick handler has returned.
        form.BeginInvoke(new Action(button.PerformClick));
    }

    /// <summary>
    /// Reads the message text through a private field of the message box form used under Mono.
    /// </summary>
    static string Message(Form box) => (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box)!;

    [Fact]
    public void PlayStartsBothWindowsBesideEachOtherWithTheirOwnRendererAndProfile()
    {
        Game(Recorder);
        var second = LauncherPreferences.ProfilePath(true);
        Directory.CreateDirectory(Path.GetDirectoryName(second)!);
        // The second window's profile asks for OpenGL before the launcher starts, so its game must
        // be launched with the compatibility renderer.
        File.WriteAllText(second, "[Graphics]\nRenderer=opengl\n");
        using var window = Open();
        var play = Ui.Find<Button>(window, "play");
        try
        {
            play.PerformClick();
            // GAME OPEN alone is not enough: waiting for the .read file makes sure the launcher
            // has finished writing the game's input.
            Ui.Pump(() => play.Text == "GAME OPEN" && Played("read").Length == 1);
            // Switching to the second window keeps play enabled even though the first window's
            // game is running.
            Ui.Find<ComboBox>(window, "profile").SelectedIndex = 1;
            Assert.True(play.Enabled);
            play.PerformClick();
            Ui.Pump(() => play.Text == "GAME OPEN" && Played("read").Length == 2);
            Assert.True(window.GameRunning(0) && window.GameRunning(1));
            // The first game gets no arguments. The second gets the renderer pair from its
            // profile, a -- separator and --second-client, each on its own line as Recorder prints
            // them.
            Assert.Equal(["", "--rendering-method\ngl_compatibility\n--rendering-driver\nopengl3\n--\n--second-client\n"], Played("args"));
            // Both games received empty input, since no account is signed in here.
            Assert.Equal(["", ""], Played("read"));
        }
        finally { Kill(window); }
    }

    /// <summary>
    /// Answers the account routes a sign-in needs, as a signed-out session until it has seen
    /// the login.
    /// </summary>
    sealed class Portal : HttpMessageHandler
    {
        bool signedIn;
        /// <summary>
        /// signedIn latches: once any request hits the login path, every later response reports an
        /// authenticated session. Before that, the same body reports signed out.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            signedIn |= request.RequestUri!.AbsolutePath == "/api/portal/login";
            var body = JsonSerializer.Serialize(new { csrf = "c", authenticated = signedIn, account = "Knight" });
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
        }
    }

    [Fact]
    public async Task SignInGoesToTheSecondWindowsGameOverItsPipe()
    {
        Game(Recorder);
        using var account = new LauncherAccountClient(new Portal(), new Uri("http://127.0.0.1:9"));
        // Login goes through Portal, which from then on answers as signed in as Knight.
        await account.Login("knight", "s3cret", CancellationToken.None);
        // true launches the second window's game, and the signed-in client is passed so its
        // credentials reach the game.
        using var game = Program.LaunchGame(root, true, account)!;
        try
        {
            Ui.Pump(() => Played("read").Length == 1);
            using var line = JsonDocument.Parse(Played("read")[0]);
            // The game's input is one JSON line naming the format, profile 1, the account name
            // from the portal and the password given to Login. It ends with a newline.
            Assert.Equal("""{"format":1,"profile":1,"account":"Knight","password":"s3cret"}""", line.RootElement.GetRawText());
            Assert.EndsWith("\n", Played("read")[0]);
        }
        finally { game.Kill(); }
    }

    [Fact]
    public void SettingsOfEachWindowReopenAsSavedAndSavingWhileItsGameRunsFails()
    {
        Game(Recorder);
        using var window = Open();
        var profile = Ui.Find<ComboBox>(window, "profile");
        // Renderer, wide view, resolution, fullscreen, FPS, VSync, detail, night atmosphere, and
        // the effects, music and transparency sliders, for each window.
        object[][] values = [[1, true, 3, true, 5, false, 1, false, 40, 30, 45], [2, false, 2, false, 3, true, 3, true, 100, 100, 15]];
        // Read and Write use the same field order as values. Renderer index 1 is saved as vulkan
        // and index 2 as opengl, as the profile files in these tests show.
        object[] Read(Form dialog) => [
            Ui.Find<ComboBox>(dialog, "renderer").SelectedIndex, Ui.Find<CheckBox>(dialog, "wide").Checked, Ui.Find<ComboBox>(dialog, "resolution").SelectedIndex,
            Ui.Find<CheckBox>(dialog, "fullscreen").Checked, Ui.Find<ComboBox>(dialog, "fps").SelectedIndex, Ui.Find<CheckBox>(dialog, "vsync").Checked,
            Ui.Find<ComboBox>(dialog, "detail").SelectedIndex, Ui.Find<CheckBox>(dialog, "orbs").Checked, Ui.Find<TrackBar>(dialog, "effects").Value,
            Ui.Find<TrackBar>(dialog, "music").Value, Ui.Find<TrackBar>(dialog, "ui_transparency").Value];
        void Write(Form dialog, object[] v)
        {
            Ui.Find<ComboBox>(dialog, "renderer").SelectedIndex = (int)v[0];
            Ui.Find<CheckBox>(dialog, "wide").Checked = (bool)v[1];
            Ui.Find<ComboBox>(dialog, "resolution").SelectedIndex = (int)v[2];
            Ui.Find<CheckBox>(dialog, "fullscreen").Checked = (bool)v[3];
            Ui.Find<ComboBox>(dialog, "fps").SelectedIndex = (int)v[4];
            Ui.Find<CheckBox>(dialog, "vsync").Checked = (bool)v[5];
            Ui.Find<ComboBox>(dialog, "detail").SelectedIndex = (int)v[6];
            Ui.Find<CheckBox>(dialog, "orbs").Checked = (bool)v[7];
            Ui.Find<TrackBar>(dialog, "effects").Value = (int)v[8];
            Ui.Find<TrackBar>(dialog, "music").Value = (int)v[9];
            Ui.Find<TrackBar>(dialog, "ui_transparency").Value = (int)v[10];
        }
        var settings = Ui.Find<Button>(window, "settings");
        for (int slot = 0; slot < 2; slot++)
        {
            profile.SelectedIndex = slot;
            // Each slot is selected before opening Settings, so the dialog edits that window's
            // profile. Click posts save, and the step returns at once.
            Drive(settings.PerformClick, dialog => dialog.Name == "LauncherSettings" && Do(() => { Write(dialog, values[slot]); Click(dialog, "save"); }));
            // Saving the first window's settings must not create the second window's file; after
            // the second slot is saved, that file exists.
            Assert.Equal(slot == 0, !File.Exists(LauncherPreferences.ProfilePath(true)));
            Assert.Equal("Settings saved", Ui.Find<Label>(window, "status").Text);
        }
        for (int slot = 0; slot < 2; slot++)
        {
            profile.SelectedIndex = slot;
            // Reopening each slot must show exactly the values written for it, which shows neither
            // save overwrote the other.
            Drive(settings.PerformClick, dialog => dialog.Name == "LauncherSettings" && Do(() => { Assert.Equal(values[slot], Read(dialog)); Click(dialog, "cancelSettings"); }));
        }
        // The second profile was saved with renderer index 2 and is written with CRLF line ends.
        Assert.Contains("Renderer=opengl\r\n", File.ReadAllText(LauncherPreferences.ProfilePath(true)));
        var play = Ui.Find<Button>(window, "play");
        try
        {
            play.PerformClick();
            Ui.Pump(() => play.Text == "GAME OPEN");
            // The selected profile is still the second one, whose game was just started. Its file
            // content is kept to show that the refused save changed nothing.
            var before = File.ReadAllText(LauncherPreferences.ProfilePath(true));
            string? message = null;
            // Three steps: press save, read and close the error box titled Settings, then cancel
            // the settings dialog that stays open after the error.
            Drive(settings.PerformClick,
                dialog => dialog.Name == "LauncherSettings" && Do(() => Click(dialog, "save")),
                box => box.Text == "Settings" && Do(() => { message = Message(box); box.Close(); }),
                dialog => dialog.Name == "LauncherSettings" && Do(() => Click(dialog, "cancelSettings")));
            Assert.StartsWith("Settings could not be saved.", message);
            Assert.Equal(before, File.ReadAllText(LauncherPreferences.ProfilePath(true)));
        }
        finally { Kill(window); }
    }

    /// <summary>
    /// Runs act and returns true, so an action can end a &amp;&amp; chain inside a Drive step.
    /// </summary>
    static bool Do(Action act) { act(); return true; }

    // Stands in for the engine's graphics test: no Direct3D 12, a receipt for Vulkan, and an
    // OpenGL receipt whose mean time does not match its elapsed time over its frames.
    const string Bench = """
        for a; do case $prev in --rendering-driver) driver=$a;; --log-file) log=$a;; esac; case $a in --graphics-benchmark=*) id=${a#*=};; esac; prev=$a; done
        echo "started $driver" > "$log"
        [ "$driver" = d3d12 ] && exit 1
        mean=12; [ "$driver" = opengl3 ] && mean=13
        dir="$APPDATA/Godot/app_userdata/Myth of Soma-Reborn/graphics_benchmark"; mkdir -p "$dir"
        s() { printf '{"name":"%s","frames":500,"elapsedMs":6000,"meanMs":%s,"medianMs":11,"p95Ms":20,"p99Ms":25}' $1 $mean; }
        printf '{"version":1,"token":"%s","build":77,"status":"ok","failure":"","driver":"%s","adapter":"test","width":1280,"height":720,"scenarios":[%s,%s,%s]}' $id $driver "$(s town)" "$(s woodland)" "$(s combat)" > "$dir/$id.json"

        """;

    /// <summary>
    /// Matches the comparison dialog whatever state it shows.
    /// </summary>
    static Func<Form, bool> Test(Action<Form> then) => dialog => dialog.Name == "GraphicsTest" && Do(() => then(dialog));

    /// <summary>
    /// Matches the comparison dialog only once its state label starts with text, so the step is
    /// retried on later ticks until then.
    /// </summary>
    static Func<Form, bool> When(string text, Action<Form> then) => dialog => dialog.Name == "GraphicsTest" && Ui.Find<Label>(dialog, "graphicsState").Text.StartsWith(text) && Do(() => then(dialog));

    [Fact]
    public void ComparisonShowsEachResultAndItsRecommendationBecomesTheSavedRenderer()
    {
        // Bench reads the driver and benchmark id from its arguments. d3d12 exits at once, and
        // only opengl3 writes a mean of 13 ms.
        Game(Bench);
        using var window = Open();
        string results = "", summary = "";
        // Settings opens the comparison, and the comparison runs every renderer. Its
        // recommendation is then applied, the summary box is read, and the settings dialog is
        // saved with the applied renderer.
        Drive(Ui.Find<Button>(window, "settings").PerformClick,
            dialog => dialog.Name == "LauncherSettings" && Do(() => Click(dialog, "graphics_test")),
            Test(dialog => Click(dialog, "graphicsStart")),
            When("Comparison complete", dialog => { results = Ui.Find<Label>(dialog, "graphicsResults").Text; Click(dialog, "graphicsApply"); }),
            box => box.Name != "GraphicsTest" && box.Text == "Compare graphics performance…" && Do(() => { summary = Message(box); box.Close(); }),
            dialog => dialog.Name == "LauncherSettings" && Do(() => { Assert.Equal(1, Ui.Find<ComboBox>(dialog, "renderer").SelectedIndex); Click(dialog, "save"); }));
        // For Vulkan, 500 frames over 6000 ms give 12 ms per frame, matching its mean, so the
        // result counts: 1000 / 12 ≈ 83 FPS, and p95 prints as 20.0 ms. DirectX 12 exited with an
        // error. OpenGL's mean of 13 ms does not match 6000 / 500 = 12, so it shows no reliable
        // result.
        Assert.Equal("""
            Vulkan: Completed
                Town: 83 FPS average · slower frames (95%): 20.0 ms
                Woodland: 83 FPS average · slower frames (95%): 20.0 ms
                Battle effects: 83 FPS average · slower frames (95%): 20.0 ms
            DirectX 12: Could not complete on this computer
            OpenGL (compatibility): No reliable result

            Suggested: Vulkan. Use recommendation, then Save in Settings to apply it. Similar results keep Automatic.
            """.Replace("\r", ""), results);
        // The summary box leads with the Automatic result, followed by the same suggestion.
        Assert.StartsWith("Automatic (recommended): Completed\n\nSuggested: Vulkan.", summary);
        // Saving the dialog wrote the recommended renderer into the first window's profile.
        Assert.Contains("Renderer=vulkan\r\n", File.ReadAllText(LauncherPreferences.ProfilePath(false)));
    }

    [Fact]
    public void CancelledComparisonStopsTheGameAndChangesNothing()
    {
        // The script records its own process id and then execs sleep, so that id belongs to the
        // process the cancel must stop.
        Game("echo $$ > \"$(dirname \"$0\")/bench.pid\"\nexec sleep 60\n");
        using var window = Open();
        string summary = "";
        Drive(Ui.Find<Button>(window, "settings").PerformClick,
            dialog => dialog.Name == "LauncherSettings" && Do(() => Click(dialog, "graphics_test")),
            Test(dialog => Click(dialog, "graphicsStart")),
            When("Testing Vulkan", dialog => Ui.Pump(() => File.Exists(Path.Combine(Release, "bench.pid")))),
            When("Testing Vulkan", dialog => Click(dialog, "graphicsClose")),
            When("Test cancelled", dialog => { Assert.False(Ui.Find<Button>(dialog, "graphicsApply").Enabled); Click(dialog, "graphicsClose"); }),
            box => box.Name != "GraphicsTest" && box.Text == "Compare graphics performance…" && Do(() => { summary = Message(box); box.Close(); }),
            dialog => dialog.Name == "LauncherSettings" && Do(() => Click(dialog, "cancelSettings")));
        // The summary states that the saved settings were not changed.
        Assert.Equal("Test cancelled. Your saved settings are unchanged.", summary);
        var pid = int.Parse(File.ReadAllText(Path.Combine(Release, "bench.pid")).Trim());
        // GetProcessById throws ArgumentException when no process has that id, which proves the
        // game was stopped.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        // Cancelling never created the first window's settings file.
        Assert.False(File.Exists(LauncherPreferences.ProfilePath(false)));
    }

    [Fact]
    public void EachWindowHasItsOwnSettingsFile()
    {
        var first = LauncherPreferences.ProfilePath(false);
        // XDG_CONFIG_HOME was set by the constructor, so the first window's file lies under the
        // test folder and the second window's sits in a second_client subfolder beside it.
        Assert.Equal(Path.Combine(root, "config", "Godot", "app_userdata", "Myth of Soma-Reborn", "settings.cfg"), first);
        Assert.Equal(Path.Combine(Path.GetDirectoryName(first)!, "second_client", "settings.cfg"), LauncherPreferences.ProfilePath(true));
    }

    /// <summary>
    /// A receipt for token id and build 77. 500 frames over 6000 ms make a 12 ms mean, and town's
    /// 12.05 is close enough to be accepted.
    /// </summary>
    const string Receipt = """{"version":1,"token":"id","build":77,"status":"ok","failure":"","driver":"opengl3","adapter":"GPU","width":1280,"height":720,"scenarios":[{"name":"town","frames":500,"elapsedMs":6000,"meanMs":12.05,"medianMs":11,"p95Ms":20,"p99Ms":25},{"name":"woodland","frames":500,"elapsedMs":6000,"meanMs":12,"medianMs":11,"p95Ms":20,"p99Ms":25},{"name":"combat","frames":500,"elapsedMs":6000,"meanMs":12,"medianMs":11,"p95Ms":20,"p99Ms":25}]}""";

    [Theory]
    [InlineData("automatic", "", "", true)]
    [InlineData("opengl", "", "", true)]
    [InlineData("vulkan", "", "", false)]
    [InlineData("opengl", "\"token\":\"id\"", "\"token\":\"old\"", false)]
    [InlineData("opengl", "\"build\":77", "\"build\":76", false)]
    [InlineData("opengl", "\"status\":\"ok\"", "\"status\":\"failed\"", false)]
    [InlineData("opengl", "\"adapter\":\"GPU\"", "\"adapter\":\" \"", false)]
    [InlineData("opengl", "\"width\":1280", "\"width\":1920", false)]
    [InlineData("opengl", "\"name\":\"woodland\"", "\"name\":\"forest\"", false)]
    [InlineData("opengl", "\"meanMs\":12.05", "\"meanMs\":12.2", false)]
    [InlineData("opengl", "\"frames\":500,\"elapsedMs\":6000,\"meanMs\":12.05", "\"frames\":29,\"elapsedMs\":6000,\"meanMs\":206.9", false)]
    [InlineData("opengl", "\"frames\":500,\"elapsedMs\":6000,\"meanMs\":12.05", "\"frames\":400,\"elapsedMs\":5200,\"meanMs\":13", false)]
    [InlineData("opengl", "\"p95Ms\":20,\"p99Ms\":25}", "\"p95Ms\":20,\"p99Ms\":19}", false)]
    public void ReceiptIsAcceptedOnlyWhenItMatchesTheRunAndItsTimingsAddUp(string mode, string from, string to, bool ok)
    {
        // Each case replaces one fragment. The next assert checks that the fragment was found, so
        // a typo cannot let a case pass with the receipt unchanged.
        var text = from.Length == 0 ? Receipt : Receipt.Replace(from, to);
        Assert.NotEqual(from.Length > 0, text == Receipt);
        // Worked cases: a mean of 12.2 against 6000 / 500 = 12 is rejected, while 12.05 passes. 29
        // frames at 206.9 ms and 400 frames at 13 ms both match their own elapsed time, yet are
        // still rejected. A p99 below p95 is rejected. Mode vulkan rejects this opengl3 receipt,
        // while automatic accepts it.
        var error = Record.Exception(() => LauncherGraphics.Validate(text, "id", 77, mode));
        Assert.Equal(ok, error is null);
        if (!ok) Assert.IsType<InvalidDataException>(error);
    }

    /// <summary>
    /// Builds a result with one town scenario whose p95 and p99 both equal the given value.
    /// </summary>
    static LauncherGraphics.Result Scored(string mode, double p95, string state = "ok") =>
        new(mode, state, new(1, "id", 77, "ok", "", "", "GPU", 1280, 720, [new("town", 500, 6000, 12, 11, p95, p95)]));

    /// <summary>
    /// Vulkan at 10.8 is 8% slower than OpenGL at 10, within ten percent, so Automatic stays. At
    /// 11.5 Vulkan is 15% slower, so OpenGL wins. At 9 Vulkan is fastest and Automatic stays. An
    /// incomplete OpenGL result is ignored, leaving Vulkan at 30 as the only accepted result.
    /// </summary>
    [Theory]
    [InlineData(10.8, 10, "ok", "automatic")]
    [InlineData(11.5, 10, "ok", "opengl")]
    [InlineData(9, 10, "ok", "automatic")]
    [InlineData(30, 10, "incomplete", "vulkan")]
    public void RecommendationKeepsAutomaticWhenVulkanIsWithinTenPercentOfTheFastest(double vulkan, double opengl, string openglState, string expected) =>
        Assert.Equal(expected, LauncherGraphics.Recommend([Scored("vulkan", vulkan), new("directx12", "unavailable"), Scored("opengl", opengl, openglState)]));

    /// <summary>
    /// Timed-out and incomplete results are not accepted, so there is nothing to recommend.
    /// </summary>
    [Fact]
    public void NoRecommendationWithoutAnAcceptedResult() =>
        Assert.Null(LauncherGraphics.Recommend([new("vulkan", "timeout"), new("opengl", "incomplete")]));
}
