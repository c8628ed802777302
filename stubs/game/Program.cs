// A stand-in for the game MoS2.exe (a Godot program), not the real thing. Started to play, it
// shows a small window with the sign-in line it read from its standard input, the window it was
// started for, its renderer arguments and the settings file the launcher wrote for that window.
// With --graphics-benchmark=<id> it instead renders three scenes off screen with the requested
// renderer, times every frame itself, writes the receipt the launcher's graphics comparison reads
// to <APPDATA>/Godot/app_userdata/Myth of Soma-Reborn/graphics_benchmark/<id>.json and exits.
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;

static class Game
{
    static readonly JavaScriptSerializer Json = new();

    [STAThread]
    static int Main(string[] args)
    {
        string? Option(string name) { var at = Array.IndexOf(args, name); return at >= 0 && at + 1 < args.Length ? args[at + 1] : null; }
        // The engine's user data: APPDATA when it is set (Windows, and the comparison's own
        // profile), else the platform's application data folder, as the launcher reads it.
        var appData = Environment.GetEnvironmentVariable("APPDATA");
        var data = Path.Combine(string.IsNullOrEmpty(appData) ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) : appData, "Godot", "app_userdata", "Myth of Soma-Reborn");
        var benchmark = args.FirstOrDefault(arg => arg.StartsWith("--graphics-benchmark=", StringComparison.Ordinal));
        if (benchmark != null)
        {
            using var log = Option("--log-file") is { } file ? new StreamWriter(file) : new StreamWriter(Console.OpenStandardOutput());
            return Benchmark(benchmark.Substring(21), Option("--rendering-driver") ?? "vulkan", Option("--rendering-method") == "gl_compatibility", data, log);
        }
        var second = args.Contains("--second-client");
        Application.EnableVisualStyles();
        Application.Run(new Window(second, Option("--rendering-driver") ?? "automatic (engine default)", Path.Combine(data, second ? "second_client" : "", "settings.cfg")));
        return 0;
    }

    static int Benchmark(string id, string driver, bool compatibility, string data, StreamWriter log)
    {
        log.WriteLine("Graphics benchmark " + id + " on " + driver);
        if (driver == "d3d12" && Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            log.WriteLine("ERROR: Direct3D 12 is not available on this system.");
            return 1;
        }
        var metadata = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GraphicsBenchmark.json")));
        var receipt = new Dictionary<string, object>
        {
            ["version"] = 1, ["token"] = id, ["build"] = metadata["build"], ["status"] = "ok", ["failure"] = "",
            ["driver"] = driver, ["adapter"] = "GDI+ software renderer (stand-in)", ["width"] = 1280, ["height"] = 720,
            ["scenarios"] = new[] { "town", "woodland", "combat" }.Select(scene => Measure(scene, compatibility)).ToArray(),
        };
        var folder = Path.Combine(data, "graphics_benchmark");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, id + ".json"), Json.Serialize(receipt));
        log.WriteLine("Graphics benchmark written.");
        return 0;
    }

    /// <summary>
    /// Draws frames of one scene into a 1280 × 720 image for at least six seconds and 30 frames,
    /// timing each: the mean is the elapsed time over the frames, the percentiles are ranks of
    /// the sorted frame times.
    /// </summary>
    static Dictionary<string, object> Measure(string scene, bool compatibility)
    {
        using var frame = new Bitmap(1280, 720);
        using var g = Graphics.FromImage(frame);
        // Forward+ draws smoothed, blended shapes; the compatibility method draws plain ones.
        g.SmoothingMode = compatibility ? SmoothingMode.None : SmoothingMode.AntiAlias;
        var times = new List<double>();
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (last < 6000 || times.Count < 30)
        {
            Draw(g, scene, times.Count, compatibility ? 255 : 170);
            var now = clock.Elapsed.TotalMilliseconds;
            times.Add(now - last);
            last = now;
        }
        var sorted = times.OrderBy(time => time).ToArray();
        double Rank(double share) => sorted[(int)Math.Ceiling(share * sorted.Length) - 1];
        return new() { ["name"] = scene, ["frames"] = times.Count, ["elapsedMs"] = last, ["meanMs"] = last / times.Count, ["medianMs"] = Rank(.5), ["p95Ms"] = Rank(.95), ["p99Ms"] = Rank(.99) };
    }

    static void Draw(Graphics g, string scene, int index, int alpha)
    {
        g.Clear(scene == "town" ? Color.SkyBlue : scene == "woodland" ? Color.DarkOliveGreen : Color.Black);
        var dice = new Random(index);
        using var brush = new SolidBrush(Color.Empty);
        for (int item = 0; item < 400; item++)
        {
            brush.Color = Color.FromArgb(alpha, dice.Next(256), dice.Next(256), dice.Next(256));
            int x = (dice.Next(1280) + index * 4) % 1280, y = dice.Next(720);
            switch (scene)
            {
                case "town": g.FillRectangle(brush, x, y, 40, 30); g.FillPolygon(brush, new[] { new Point(x - 4, y), new Point(x + 20, y - 18), new Point(x + 44, y) }); break;
                case "woodland": g.FillEllipse(brush, x, y, 36, 52); g.FillRectangle(brush, x + 15, y + 50, 6, 20); break;
                default: g.FillEllipse(brush, x, y, 10, 10); g.DrawLine(Pens.OrangeRed, x, y, 640, 360); break;
            }
        }
    }
}

/// <summary>
/// The game window: what the launcher handed this game.
/// </summary>
sealed class Window : Form
{
    readonly Label signIn = new() { Dock = DockStyle.Top, Height = 28, Text = "Reading the sign-in line…" };

    internal Window(bool second, string renderer, string settings)
    {
        Text = "Myth of Soma-Reborn (stand-in) · window " + (second ? 2 : 1);
        ClientSize = new Size(560, 380);
        var view = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, TabStop = false };
        view.Text = File.Exists(settings) ? File.ReadAllText(settings) : "(no settings file yet)";
        Controls.AddRange([view, new Label { Dock = DockStyle.Top, Height = 44, Text = "Renderer: " + renderer + "\r\nSettings: " + settings }, signIn]);
        // The launcher writes one JSON line and closes the input; an empty input means no sign-in.
        Shown += async (_, _) =>
        {
            var line = await Task.Run(Console.In.ReadLine);
            var login = string.IsNullOrWhiteSpace(line) ? null : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line);
            signIn.Text = login is null ? "Not signed in"
                : login["format"] is 1 ? $"Signed in as {login["account"]} (profile {login["profile"]})" : "Unknown sign-in format";
        };
    }
}
