using System.Diagnostics;

internal static partial class Program
{
    // PENDING (issue 5): starting the game and the graphics comparison.
    private static Process? LaunchGame(string root, bool second, LauncherAccountClient? account) => throw new NotImplementedException();

    internal sealed partial class LauncherWindow : Form
    {
        sealed record RendererCapability(string Mode, bool Available, string Detail) { internal string Status = ""; }
        RendererCapability[] rendererChoices = [];
        RendererCapability GetRendererCapability() => throw new NotImplementedException();
        void ApproveRenderer(string mode) => throw new NotImplementedException();
        void RefreshRendererChoices() => throw new NotImplementedException();
        RendererCapability[] RendererOptions() => throw new NotImplementedException();
        string PreflightSummary(RendererCapability chosen) => throw new NotImplementedException();
        void ApplyMusicVolume() { }
    }
}
