// A stand-in for the installer's uninstall registration helper (run from the launcher's
// SomaMoveRegistration resource when the game folder moves), not the real thing. Given
// /DIR=<folder> (and /LOG=<file>; /VERYSILENT, /SUPPRESSMSGBOXES and /NORESTART change nothing
// here), it writes the uninstall registration for that folder under HKCU, 32-bit view, and puts
// its uninstaller entry, unins000.exe, into the folder. SOMA_REGISTRATION_KEY names another key
// for a test's own registration.
using Microsoft.Win32;

internal static class MoveRegistration
{
    private const string AppKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{4F7A91C2-3E6B-4D58-9A1F-2C8E5B7D0A43}_is1";

    private static int Main(string[] args)
    {
        string? Option(string name) => args.LastOrDefault(a => a.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))?.Substring(name.Length + 1);
        var log = Option("/LOG");
        void Log(string line) { if (log is not null) File.AppendAllText(log, DateTime.UtcNow.ToString("u") + " " + line + Environment.NewLine); }
        var dir = Option("/DIR");
        if (dir is null || !Path.IsPathRooted(dir) || !Directory.Exists(dir))
        {
            Log("Refused: /DIR= must name an existing folder.");
            return 1;
        }
        dir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
        // The uninstaller entry: a copy of this helper, as an installer's uninstaller is a copy of
        // its setup program.
        var uninstaller = Path.Combine(dir, "unins000.exe");
        File.Copy(typeof(MoveRegistration).Assembly.Location, uninstaller, true);
        Log("Wrote " + uninstaller);
        using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
        using var key = root.CreateSubKey(Environment.GetEnvironmentVariable("SOMA_REGISTRATION_KEY") ?? AppKey);
        // An installer keeps InstallLocation with a trailing separator and the app path without.
        key.SetValue("InstallLocation", dir + Path.DirectorySeparatorChar);
        key.SetValue("Inno Setup: App Path", dir);
        key.SetValue("UninstallString", "\"" + uninstaller + "\"");
        Log("Registered " + dir + " under " + key.Name);
        return 0;
    }
}
