/*
 * Fetches a signed update description from a fixed feed and checks it before use, and can create a
 * Windows desktop shortcut to the launcher. Feed supplies the base URI and GetSmall downloads
 * small documents with a size cap. DecodeChannel verifies the RSA signature and then
 * ValidateChannel checks the channel's fields, artifacts and chunk paths. TryPatchInfo verifies
 * signed reuse data for the channel's patch the same way, returning null on recoverable failures.
 * HasReusableFiles then tests whether the installed files match that data.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;

internal static partial class Program {
    /// <summary>
    /// Returns false off Windows, and also when a shortcut already exists but points at a different
    /// target, so that shortcut is left as it is. The install root is quoted in the arguments so
    /// paths with spaces stay one argument. Both COM objects are released in finally blocks even
    /// when Save throws.
    /// </summary>
    private static bool CreateUpdatedShortcut(string root,string target){if(!OperatingSystem.IsWindows())return false;var desktop=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Soma Reborn Launcher.lnk");dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")??throw new IOException("Shortcut service unavailable."));try{dynamic link=shell.CreateShortcut(desktop);try{if(File.Exists(desktop) && !string.Equals((string)link.TargetPath,target,StringComparison.OrdinalIgnoreCase))return false;link.TargetPath=target;link.Arguments="launch --install-root \""+root+"\"";link.WorkingDirectory=root;link.Description="Soma Reborn Launcher: update, repair and play";link.IconLocation=Path.Combine(root,"mos2.ico");link.Save();return true;}finally{Marshal.FinalReleaseComObject(link);}}finally{Marshal.FinalReleaseComObject(shell);}}

    /// <summary>
    /// Object paths are keyed by hash, so the patch hash alone locates its reuse document.
    /// </summary>
    private static string PatchInfoPath(string patchSha256)=>"objects/"+patchSha256+".reuse.json";
    private static string PatchSetPath(string channelSha256)=>"objects/"+channelSha256+".patches.json";
    /// <summary>
    /// Produces 64 lowercase hex characters, the same form IsHash checks in the feed data.
    /// </summary>
    private static string HashFile(string file){using var stream=File.OpenRead(file);return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();}

    /// <summary>
    /// The options' values do not affect the result; the feed is always OfficialFeed.
    /// </summary>
    private static Uri Feed(Dictionary<string,string> o){
        RequireOnly(o, new[]{"install-root"});
        return new Uri(OfficialFeed);
    }
    private static Dictionary<string,string> LocalOptions(Dictionary<string,string> o)=>new(){["install-root"]=Need(o,"install-root")};
    private static Uri ObjectUri(Uri feed,string path){
        // Rejecting '%', '?' and '#' stops encoded segments, queries or fragments from changing
        // which resource the path names.
        CheckPath(path); if(!path.StartsWith("objects/",StringComparison.Ordinal)||path.Contains('%')||path.Contains('?')||path.Contains('#')) throw new InvalidDataException("Invalid object path.");
        var uri=new Uri(new Uri(feed.GetLeftPart(UriPartial.Authority)+"/"),path); if(uri.Scheme!=feed.Scheme||uri.Host!=feed.Host||uri.Port!=feed.Port||uri.UserInfo!="") throw new InvalidDataException("Object host changed."); return uri;
    }
    private static void ValidateChannel(OnlineChannel c,Uri feed){
        // Accepts only format 1, builds from MinimumOnlineBuild up to 1,000,000, at most 200
        // source releases, and a present full package.
        if(c.Format!=1||c.Build<MinimumOnlineBuild||c.Build>1_000_000||c.FromReleases==null||c.FromReleases.Length>200||c.Full==null) throw new InvalidDataException("Unsupported update channel.");
        CheckRelease(c.Release); CheckPath(c.Release); foreach(var r in c.FromReleases){CheckRelease(r);CheckPath(r);}
        // Allows an issue time up to 10 minutes ahead, rejects expired channels, and caps validity
        // at 366 days.
        var now=DateTimeOffset.UtcNow; if(c.IssuedUtc>now.AddMinutes(10)||c.ExpiresUtc<=now||c.ExpiresUtc<c.IssuedUtc||c.ExpiresUtc-c.IssuedUtc>TimeSpan.FromDays(366)) throw new InvalidDataException("Update channel has expired or has an invalid date.");
        // Patch may be null; OfType drops it so only present artifacts are validated.
        foreach(var a in new[]{c.Full,c.Patch}.OfType<OnlineArtifact>()) ValidateArtifact(a,feed);
    }
    /// <summary>
    /// Limits: 1 to 8 GiB, 1 to 512 chunks of at most 64 MiB each, chunk path exactly
    /// objects/&lt;hash&gt;.bin. Chunks of 10, 20 and 30 bytes pass only if Bytes is 60.
    /// </summary>
    private static void ValidateArtifact(OnlineArtifact a,Uri feed){ if(a.Bytes<=0||a.Bytes>8L<<30||a.Sha256==null||!IsHash(a.Sha256)||a.Chunks==null||a.Chunks.Length<1||a.Chunks.Length>512) throw new InvalidDataException("Invalid package size or hash."); long total=0; foreach(var c in a.Chunks){if(c==null||c.Bytes<=0||c.Bytes>64<<20||c.Sha256==null||!IsHash(c.Sha256)||c.Path!="objects/"+c.Sha256+".bin")throw new InvalidDataException("Invalid update chunk.");ObjectUri(feed,c.Path);total+=c.Bytes;} if(total!=a.Bytes) throw new InvalidDataException("Chunk total does not match package."); }
    private static OnlineChannel DecodeChannel(byte[] envelope,Dictionary<string,string> o,Uri feed){
        if(envelope.Length>DiagnosticLimit) throw new InvalidDataException("Channel is too large.");
        var signed=JsonSerializer.Deserialize<SignedChannel>(envelope,Json)??throw new InvalidDataException("Missing signed channel.");
        var payload=Convert.FromBase64String(signed.Payload); using var rsa=RSA.Create(); rsa.ImportFromPem(PublicKey(o));
        // The signature covers the raw payload bytes, so verification happens before the payload
        // is parsed.
        if(!rsa.VerifyData(payload,Convert.FromBase64String(signed.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1)) throw new InvalidDataException("Update signature failed.");
        var c=JsonSerializer.Deserialize<OnlineChannel>(payload,Json)??throw new InvalidDataException("Missing channel."); ValidateChannel(c,feed); return c;
    }
    /// <summary>
    /// The running total is checked as well as Content-Length, so a missing or wrong header cannot
    /// bypass DiagnosticLimit.
    /// </summary>
    private static async Task<byte[]> GetSmall(HttpClient http,Uri uri,CancellationToken token){using var r=await http.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,token);r.EnsureSuccessStatusCode();if(r.Content.Headers.ContentLength>DiagnosticLimit)throw new InvalidDataException("Oversized channel.");using var data=new MemoryStream();using var input=await r.Content.ReadAsStreamAsync(token);var buf=new byte[8192];int n;while((n=await input.ReadAsync(buf,token))>0){if(data.Length+n>DiagnosticLimit)throw new InvalidDataException("Oversized channel.");await data.WriteAsync(buf,0,n,token);}return data.ToArray();}
    private static async Task<PatchInfo?> TryPatchInfo(HttpClient http,Uri feed,OnlineChannel channel,Dictionary<string,string> o,CancellationToken token){
        if(channel.Patch==null)return null;
        // These failures return null so the caller can do without patch reuse; the filter rethrows
        // when the caller's token was cancelled.
        try{
            var envelope=await GetSmall(http,ObjectUri(feed,PatchInfoPath(channel.Patch.Sha256)),token);
            var signed=JsonSerializer.Deserialize<SignedChannel>(envelope,Json)??throw new InvalidDataException("Missing patch information.");
            var payload=Convert.FromBase64String(signed.Payload);using var rsa=RSA.Create();rsa.ImportFromPem(PublicKey(o));
            if(!rsa.VerifyData(payload,Convert.FromBase64String(signed.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new InvalidDataException("Patch information signature failed.");
            var info=JsonSerializer.Deserialize<PatchInfo>(payload,Json)??throw new InvalidDataException("Missing patch information.");
            // Binding release and patch hash to the channel rejects reuse data signed for another
            // patch.
            if(info.Format!=1||info.Release!=channel.Release||info.PatchSha256!=channel.Patch.Sha256||info.Reuse==null||info.Reuse.Length>4096)throw new InvalidDataException("Patch information does not match the channel.");
            foreach(var item in info.Reuse){if(item==null||item.Path==null||item.Sha256==null||item.Size<0||!IsHash(item.Sha256))throw new InvalidDataException("Invalid patch information.");CheckPath(item.Path);}
            return info;
        }catch(Exception ex) when((ex is HttpRequestException||ex is InvalidDataException||ex is JsonException||ex is FormatException||ex is CryptographicException||ex is TaskCanceledException)&&!token.IsCancellationRequested){Diagnostic("Patch reuse information unavailable: "+ex.Message);return null;}
    }
    private static bool HasFiles(Item[] installed,Item[] reuse){var have=installed.ToDictionary(x=>x.Path,StringComparer.Ordinal);return reuse.All(r=>have.TryGetValue(r.Path,out var h)&&h.Size==r.Size&&h.Sha256==r.Sha256);}
    /// <summary>
    /// True only if every reuse entry matches an installed file by path, size and hash; an empty
    /// list gives true. Duplicate installed paths make ToDictionary throw.
    /// </summary>
    private static bool HasReusableFiles(Item[] installed,PatchInfo info){var have=installed.ToDictionary(x=>x.Path,StringComparer.Ordinal);return info.Reuse.All(r=>have.TryGetValue(r.Path,out var h)&&h.Size==r.Size&&h.Sha256==r.Sha256);}
}
