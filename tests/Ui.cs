using System.Diagnostics;

/// <summary>
/// Runs the launcher's windows on the test thread: a WinForms synchronization context, and a
/// message pump that waits for a condition.
/// </summary>
internal static class Ui
{
    // No test reaches the official services: unless a test names its own, both point at a closed
    // loopback port.
    static Ui()
    {
        Environment.SetEnvironmentVariable("LAUNCHER_ACCOUNT_SERVICE", Environment.GetEnvironmentVariable("LAUNCHER_ACCOUNT_SERVICE") ?? "http://127.0.0.1:9");
        Environment.SetEnvironmentVariable("LAUNCHER_FEED", Environment.GetEnvironmentVariable("LAUNCHER_FEED") ?? "http://127.0.0.1:9/channel.json");
    }

    internal static void Pump(Func<bool> until, int milliseconds = 15000)
    {
        if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var clock = Stopwatch.StartNew();
        while (!until())
        {
            if (clock.ElapsedMilliseconds > milliseconds) throw new TimeoutException("The window did not reach the expected state.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    internal static T Find<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true).Single();

    internal static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
