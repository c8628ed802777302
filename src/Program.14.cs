internal static partial class Program
{
    // PENDING (issue 3): the update engine.
    private const string ManifestName = "manifest.json";
    private static Task<(bool, int)> LatestRelease(Dictionary<string, string> o, CancellationToken token) => throw new NotImplementedException();
    private static Task Update(Dictionary<string, string> o, bool repair, Action<string, int> progress, CancellationToken token) => throw new NotImplementedException();
}
