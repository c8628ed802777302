using System.ComponentModel;
using System.Diagnostics;

internal static partial class Program
{
    /// <summary>
    /// The active release's game file, by the rule active.txt is read with.
    /// </summary>
    static string GameFile(string root)
    {
        var release = File.ReadAllText(Path.Combine(root, "active.txt")).Trim();
        CheckRelease(release);
        return Path.Combine(root, "versions", release, "MoS2.exe");
    }

    /// <summary>
    /// Starts the game for one window with the renderer its settings file names. The second
    /// window's game is told so after "--". The sign-in goes to the game as one line on its
    /// standard input, which then closes; without an account it closes empty.
    /// </summary>
    internal static Process? LaunchGame(string root, bool second, LauncherAccountClient? account)
    {
        var game = GameFile(root);
        var start = new ProcessStartInfo(game) { WorkingDirectory = Path.GetDirectoryName(game), UseShellExecute = false, RedirectStandardInput = true };
        LauncherGraphics.AddArguments(start, new LauncherPreferences(LauncherPreferences.ProfilePath(second)).Read("Graphics", "Renderer", "automatic"));
        if (second) { start.ArgumentList.Add("--"); start.ArgumentList.Add("--second-client"); }
        var process = Process.Start(start) ?? throw new IOException("The game could not start.");
        try
        {
            account?.WriteGameLogin(process.StandardInput.BaseStream, second);
            process.StandardInput.Close();
            return process;
        }
        catch
        {
            // A game that cannot take its sign-in is not left running without it.
            process.Kill();
            process.Dispose();
            throw;
        }
    }

    internal sealed partial class LauncherWindow : Form
    {
        sealed record RendererCapability(string Mode, bool Available, string Detail) { internal string Status = ""; }

        // One entry per renderer mode. A finished comparison sets each Status: "verified" for a
        // receipt Validate accepted, otherwise the result's state; "" until tested.
        readonly RendererCapability[] rendererChoices = [.. LauncherGraphics.Modes.Select(mode => new RendererCapability(mode, true, ""))];
        LauncherGraphics.Comparison? comparison;

        /// <summary>
        /// Automatic adds no renderer arguments, so the engine runs its default, Vulkan, and
        /// shares Vulkan's result.
        /// </summary>
        RendererCapability GetRendererCapability() => rendererChoices[0];

        // An approval is only noted in the log: each Status comes from the comparison alone.
        void ApproveRenderer(string mode) => Diagnostic("Renderer approved: " + mode);

        RendererCapability[] RendererOptions() => rendererChoices;

        /// <summary>
        /// Shows the comparison: it runs the installed game once per renderer through
        /// LauncherGraphics.Compare, lists each result and the suggestion, and can be cancelled.
        /// "Use recommendation" picks the suggested renderer in the settings dialog that opened it.
        /// </summary>
        void RefreshRendererChoices()
        {
            var owner = rows!;
            using var dialog = Dialog(words["graphics_test"], 560, 520);
            dialog.Name = "GraphicsTest";
            dialog.Controls.Add(LabelAt(words["graphics_help"], 24, 18, 512, 84, 9.5f, Gold));
            var state = LabelAt(words["graphics_ready"], 24, 106, 512, 28, 11f);
            state.Name = "graphicsState";
            var results = LabelAt("", 24, 138, 512, 240, 9f);
            results.Name = "graphicsResults";
            dialog.Controls.AddRange([state, results, LabelAt(words["graphics_limit"], 24, 384, 512, 50, 8.5f, Gold)]);
            var close = MakeButton("graphicsClose");
            var start = MakeButton("graphicsStart");
            var apply = MakeButton("graphicsApply");
            foreach (var (button, key, x) in new[] { (close, "cancel", 24), (start, "graphics_start", 196), (apply, "graphics_apply", 368) })
            {
                button.Text = words[key];
                button.SetBounds(x, 460, 168, 38);
                dialog.Controls.Add(button);
            }
            apply.Enabled = false;
            CancellationTokenSource? run = null;
            // While the test runs, Cancel stops it; otherwise it closes the dialog.
            close.Click += (_, _) => { if (run is null) dialog.Close(); else run.Cancel(); };
            dialog.FormClosing += (_, _) => run?.Cancel();
            apply.Click += (_, _) =>
            {
                ((ComboBox)owner.Controls["renderer"]).SelectedIndex = Array.IndexOf(LauncherGraphics.Modes, comparison!.Recommendation);
                dialog.Close();
            };
            start.Click += async (_, _) =>
            {
                start.Enabled = apply.Enabled = false;
                state.Text = words["graphics_checking"];
                results.Text = "";
                using var source = run = new CancellationTokenSource();
                try
                {
                    var build = installation?.Build ?? throw new InvalidDataException("No graphics test build.");
                    var done = await LauncherGraphics.Compare(GameFile(root), build, Path.Combine(Path.GetTempPath(), "SomaGraphicsTest"), source.Token,
                        mode => state.Text = string.Format(words["graphics_testing"], words["renderer_" + mode]));
                    comparison = done;
                    foreach (var choice in rendererChoices)
                        choice.Status = done.Results.FirstOrDefault(result => result.Mode == (choice.Mode == "automatic" ? "vulkan" : choice.Mode)) is { } found
                            ? found.State == "ok" ? "verified" : found.State : "";
                    state.Text = words["graphics_done"];
                    results.Text = string.Join("\n", done.Results.Select(ResultText)) + "\n\n" + Suggestion();
                    apply.Enabled = done.Recommendation is not null;
                }
                catch (OperationCanceledException) { state.Text = words["graphics_cancelled"]; }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or Win32Exception)
                {
                    Diagnostic("Graphics test: " + error.GetType().Name + ": " + error.Message);
                    state.Text = words["graphics_error"];
                }
                finally { run = null; start.Enabled = true; }
            };
            dialog.ResumeLayout(true);
            dialog.ShowDialog(owner);
        }

        /// <summary>
        /// A renderer's state and, when its receipt was accepted, one line per scene: average FPS
        /// from the mean frame time and the 95th percentile frame time.
        /// </summary>
        string ResultText(LauncherGraphics.Result result) =>
            words["renderer_" + result.Mode] + ": " + words["graphics_" + result.State]
            + string.Concat(result.Receipt?.Scenarios.Select(scene => "\n    " + string.Format(words["graphics_result"], words["graphics_" + scene.Name], 1000 / scene.MeanMs, scene.P95Ms)) ?? []);

        string Suggestion() => comparison?.Recommendation is { } mode ? string.Format(words["graphics_recommend"], words["renderer_" + mode]) : words["graphics_no_result"];

        /// <summary>
        /// The chosen renderer's result in the last comparison and its suggestion; with no
        /// comparison run, that nothing was tested or changed.
        /// </summary>
        string PreflightSummary(RendererCapability chosen) => comparison is null || chosen.Status.Length == 0
            ? words["graphics_cancelled"]
            : words["renderer_" + chosen.Mode] + ": " + words[chosen.Status == "verified" ? "graphics_ok" : "graphics_" + chosen.Status] + "\n\n" + Suggestion();

        // The launcher plays no music of its own: the game reads the saved volume when it starts.
        void ApplyMusicVolume() { }
    }
}
