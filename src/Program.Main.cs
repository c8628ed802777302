using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal static partial class Program
{
    /// <summary>
    /// The signed update channel. LAUNCHER_FEED may point it at a loopback address, such as a
    /// test feed on this machine; any other value is ignored.
    /// </summary>
    private static string OfficialFeed =>
        Environment.GetEnvironmentVariable("LAUNCHER_FEED") is { Length: > 0 } feed
        && Uri.TryCreate(feed, UriKind.Absolute, out var uri) && uri.IsLoopback
            ? feed
            : "https://launcher.example/channel.json";

    internal const int MinimumOnlineBuild = 41;

    /// <summary>
    /// 1 MiB: the largest channel or patch envelope read, and the size at which the diagnostic log
    /// starts again.
    /// </summary>
    internal const int DiagnosticLimit = 1 << 20;

    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// The window slots: the first and the second game window.
    /// </summary>
    internal static class WindowSlot
    {
        internal const int First = 0;
        internal const int Second = 1;
    }

    [STAThread]
    internal static int Main(string[] args)
    {
        try
        {
            // A bare start opens the folder the launcher stands in.
            if (args.Length == 0)
                args = ["launch", "--install-root", Path.GetDirectoryName(Environment.ProcessPath)!];
            var o = Options(args.Skip(1).ToArray());
            // Only the window commands set up WinForms: under Mono that needs an X display, which
            // the uninstall step may not have.
            if (args[0] is "launch" or "relocate-helper")
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
            }
            switch (args[0])
            {
                case "launch":
                    Application.Run(Window(o));
                    return 0;
                case "relocate-helper":
                    return RelocateHelper(o);
                case "remove-moved-shortcuts":
                    RequireOnly(o, ["install-root"]);
                    Console.WriteLine(LauncherMoveIntegration.RemoveMovedShortcuts(Path.GetFullPath(Need(o, "install-root"))) + " shortcuts removed.");
                    return 0;
                default:
                    throw new ArgumentException("Unknown command: " + args[0] + ". Use launch, relocate-helper or remove-moved-shortcuts.");
            }
        }
        catch (ArgumentException error)
        {
            Console.Error.WriteLine(error.Message);
            return 2;
        }
    }

    /// <summary>
    /// Reads "--name value" pairs. A name given twice, a name without a value, or a value without
    /// a name is refused.
    /// </summary>
    internal static Dictionary<string, string> Options(string[] args)
    {
        var o = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < args.Length; i += 2)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal) || args[i].Length < 3)
                throw new ArgumentException("Unexpected argument: " + args[i]);
            if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException("Missing value for " + args[i] + ".");
            if (!o.TryAdd(args[i].Substring(2), args[i + 1]))
                throw new ArgumentException("Option given twice: " + args[i]);
        }
        return o;
    }

    internal static string Need(Dictionary<string, string> o, string key) =>
        o.TryGetValue(key, out var value) && value.Trim().Length > 0 ? value : throw new ArgumentException("Missing --" + key + ".");

    internal static void RequireOnly(Dictionary<string, string> o, string[] keys)
    {
        foreach (var key in o.Keys)
            if (!keys.Contains(key))
                throw new ArgumentException("Unknown option --" + key + ".");
    }

    /// <summary>
    /// The main window for one install root, wired to the update feed, the game and its settings.
    /// </summary>
    internal static LauncherWindow Window(Dictionary<string, string> o)
    {
        var local = LocalOptions(o);
        RequireOnly(o, ["install-root"]);
        var root = Path.GetFullPath(local["install-root"]);
        local["install-root"] = root;
        return new LauncherWindow(root,
            token => LatestRelease(local, token),
            (repair, progress, token) => Update(local, repair, progress, token),
            (second, account) => LaunchGame(root, second, account),
            second => new LauncherPreferences(LauncherPreferences.ProfilePath(second)),
            token => ReadNews(local, token));
    }

    /// <summary>
    /// The bulletin beside the channel on the update feed.
    /// </summary>
    private static async Task<LauncherNews> ReadNews(Dictionary<string, string> o, CancellationToken token)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        return LauncherNewsData.Parse(await GetSmall(http, new Uri(Feed(o), "news.json"), token), DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The move helper runs from its own copy in a temporary folder. It goes on only when its
    /// owner file names this very copy, and only after the launcher that started it has exited.
    /// </summary>
    private static int RelocateHelper(Dictionary<string, string> o)
    {
        RequireOnly(o, ["source", "destination", "parent", "language"]);
        string source = Need(o, "source"), destination = Need(o, "destination"), language = Need(o, "language");
        if (!int.TryParse(Need(o, "parent"), out var parent))
            throw new ArgumentException("Invalid --parent.");
        var helper = Environment.ProcessPath!;
        MoveHelperOwner? owner = null;
        try { owner = JsonSerializer.Deserialize<MoveHelperOwner>(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(helper)!, ".owner.json"))); }
        catch (Exception error) when (error is IOException or JsonException) { }
        if (owner is null || owner.Version != 1 || owner.Sha256 != HashFile(helper))
            throw new ArgumentException("This move helper was not prepared by the launcher.");
        try
        {
            // Polled: under Mono, WaitForExit returns at once for a process this one did not start.
            using var launcher = Process.GetProcessById(parent);
            while (!launcher.HasExited) Thread.Sleep(100);
        }
        catch (ArgumentException)
        {
            // The launcher has already exited.
        }
        Application.Run(new RelocationWindow(source, destination, language));
        return 0;
    }

    /// <summary>
    /// Appends one timed line to the launcher log in the temporary folder. A log past
    /// DiagnosticLimit starts again, and a log that cannot be written is skipped.
    /// </summary>
    internal static void Diagnostic(string line)
    {
        try
        {
            var log = Path.Combine(Path.GetTempPath(), "SomaLauncher.log");
            if (File.Exists(log) && new FileInfo(log).Length > DiagnosticLimit) File.Delete(log);
            File.AppendAllText(log, DateTimeOffset.UtcNow.ToString("u") + " " + line + Environment.NewLine, Encoding.UTF8);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Plain English text for an update failure.
    /// </summary>
    internal static string UpdateErrorText(Exception error) => error switch
    {
        OperationCanceledException => "The update was cancelled.",
        GameOpenException => "Close every game window, then press Retry.",
        InstallSpaceException => error.Message,
        HttpRequestException => "Could not reach the update server. Check your connection, then press Retry.",
        InvalidDataException or JsonException or CryptographicException or FormatException => "The update data could not be verified (" + error.Message + "). Press Retry, or Repair game.",
        IOException or UnauthorizedAccessException => "A game file could not be written (" + error.Message + "). Close the game and press Retry.",
        _ => "The update could not finish. Press Retry, or Repair game.",
    };

    /// <summary>
    /// A relative path of '/'-separated segments: no root or drive, no backslash, and no empty or
    /// ".." segment.
    /// </summary>
    internal static void CheckPath(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Contains('\\') || path.Contains(':') || Path.IsPathRooted(path)
            || path.Split('/').Any(segment => segment.Length == 0 || segment == ".."))
            throw new InvalidDataException("Invalid file path.");
    }

    /// <summary>
    /// The rule active.txt is read with: 1 to 200 ASCII letters, digits, '-', '.' or '_', and
    /// never "." or "..".
    /// </summary>
    internal static void CheckRelease(string release)
    {
        if (release is not { Length: > 0 and <= 200 } || release == "." || release == ".."
            || !release.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
            throw new InvalidDataException("Invalid release name.");
    }

    internal static bool IsHash(string value) => value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// The update signing key (PEM) kept in the install root beside the launcher.
    /// </summary>
    private static string PublicKey(Dictionary<string, string> o) =>
        File.ReadAllText(Path.Combine(Need(o, "install-root"), "release-key.pem"));

    /// <summary>
    /// Refuses a move while a game window is open.
    /// </summary>
    internal static void RequireMoveClosed(string root)
    {
        try { LauncherPreferences.RequireClosed(); }
        catch (IOException) { throw new LauncherRelocation.MoveException("move_close"); }
    }

    /// <summary>
    /// Every file of the active release must match its manifest in size and SHA-256.
    /// </summary>
    internal static void VerifyMovableGame(string root)
    {
        try
        {
            var release = File.ReadAllText(Path.Combine(root, "active.txt")).Trim();
            CheckRelease(release);
            var folder = Path.Combine(root, "versions", release);
            var files = JsonSerializer.Deserialize<Manifest>(File.ReadAllBytes(Path.Combine(folder, ManifestName)), Json)?.Files
                ?? throw new InvalidDataException("Missing manifest.");
            foreach (var item in files)
            {
                CheckPath(item.Path);
                var file = Path.Combine(folder, item.Path);
                if (!File.Exists(file) || new FileInfo(file).Length != item.Size || HashFile(file) != item.Sha256)
                    throw new InvalidDataException("Damaged file: " + item.Path);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            throw new LauncherRelocation.MoveException("move_repair");
        }
    }
}
