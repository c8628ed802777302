/*
 * Declares the immutable record shapes for update channels, patches, file manifests and install
 * journals, which serialize with System.Text.Json.
 */
using System.Text.Json.Serialization;

static partial class Program
{
    private sealed partial record OnlineChannel;

    private sealed record SignedChannel(string Payload, string Signature);

    private sealed record PatchInfo(int Format, string Release, string PatchSha256, Item[] Reuse);

    /// <summary>
    /// Pairs one downloadable artifact with the Item entries it lists for reuse, mirroring the
    /// Reuse array of PatchInfo.
    /// </summary>
    private sealed record PatchChoice(OnlineArtifact Artifact, Item[] Reuse);

    private sealed record PatchSet(int Format, string Release, string ChannelSha256, PatchChoice[] Patches);

    private sealed record Item(string Path, long Size, string Sha256);

    /// <summary>
    /// Cumulative is left out of written JSON while it is false, because WhenWritingDefault skips a
    /// bool's default value.
    /// </summary>
    private sealed record Manifest(
        int Format,
        string Release,
        string BaseRelease,
        string BaseTreeHash,
        Item[] Files,
        string[] Payload,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Cumulative = false);

    private sealed partial record InstallJournal(
        string Release,
        string Stage,
        string Backup,
        bool HadTarget,
        bool HadManifest,
        bool HadSignature,
        string Pointer,
        bool Committed,
        bool Clean);
}
