using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
internal sealed class LauncherAccountClient : IDisposable
{
    internal const string OfficialOrigin = "https://launcher-portal.example";
    readonly HttpClient http; string csrf = "";
    char[] password = [];
    // Set by SignInWithSessionLock until ReleaseSessionLock: a session its window has not
    // accepted yet does not count as signed in.
    bool locked;
    internal string AccountName { get; private set; } = "";
    internal bool CanLaunch => Authenticated && password.Length != 0;
    void ClearLogin()
    {
        Array.Clear(password);
        password = [];
        AccountName = "";
    }
    internal JsonElement Session { get; private set; }
    internal bool Authenticated
    {
        get { return !locked && Session.ValueKind == JsonValueKind.Object && Session.TryGetProperty("authenticated", out var v) && v.ValueKind == JsonValueKind.True; }
    }
    /// <summary>
    /// Redirects are not followed, so a 3xx reply counts as a failure in Send; the cookie container
    /// holds the portal session between calls. LAUNCHER_ACCOUNT_SERVICE may name a loopback
    /// origin instead of the official one; the constructor below refuses any other.
    /// </summary>
    internal LauncherAccountClient() : this(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new(), UseCookies = true }, new(Environment.GetEnvironmentVariable("LAUNCHER_ACCOUNT_SERVICE") is { Length: > 0 } origin ? origin : OfficialOrigin)) { }
    internal LauncherAccountClient(HttpMessageHandler handler, Uri origin)
    {
        // Only the official origin or a loopback address is accepted.
        if (origin != new Uri(OfficialOrigin) && !origin.IsLoopback) throw new ArgumentException("Unsupported account service.");
        http = new(handler) { BaseAddress = origin, Timeout = TimeSpan.FromSeconds(25) };
        http.DefaultRequestHeaders.Add("Origin", origin.GetLeftPart(UriPartial.Authority)); http.DefaultRequestHeaders.UserAgent.ParseAdd("SomaRebornLauncher/1.1");
    }
    async Task<byte[]> Send(string path, object? body, CancellationToken token, int limit = 2_097_152)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // HttpClient.Timeout stops applying once headers arrive under ResponseHeadersRead, so this
        // linked 25-second limit also bounds the body read.
        timeout.CancelAfter(TimeSpan.FromSeconds(25)); token = timeout.Token;
        // Json prepends "/api/portal", so every route passed to it must begin with "/".
        if (!path.StartsWith("/api/portal/", StringComparison.Ordinal)) throw new InvalidDataException("Unsupported account route.");
        using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, path);
        if (body != null) { request.Headers.Add("X-CSRF-TOKEN", csrf); request.Content = System.Net.Http.Json.JsonContent.Create(body); }
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // A declared length over the limit is rejected before reading; without a length, the loop
        // below enforces the limit.
        if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("Account response too large.");
        using var stream = await response.Content.ReadAsStreamAsync(token); using var output = new MemoryStream(); var buffer = new byte[8192]; int n;
        while ((n = await stream.ReadAsync(buffer, token)) > 0)
        {
            // The default limit is 2 MiB (2 × 1024 × 1024 = 2,097,152 bytes); portraits pass 4
            // MiB.
            if (output.Length + n > limit) throw new InvalidDataException("Account response too large.");
            output.Write(buffer, 0, n);
        }
        var data = output.ToArray();
        // The body is read before the status check so a failure reply can supply its own message.
        if (!response.IsSuccessStatusCode)
        {
            // A 401 means the server dropped the session, so local login state is cleared and
            // CanLaunch turns false.
            if (response.StatusCode == HttpStatusCode.Unauthorized) { Session = default; ClearLogin(); }
            string? message = null, code = "";
            // The server's message is used only when it is a string of 1 to 300 characters; an
            // unparsable body keeps the generic text and marks the cause as hidden.
            try { using var error = JsonDocument.Parse(data); if (error.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String && e.GetString() is { Length: > 0 and <= 300 } s) message = s; if (error.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String) code = c.GetString()!; } catch (JsonException) { }
            throw new AccountServiceException((int)response.StatusCode, message ?? "The account service is unavailable. Please try again.", code, message is null);
        }
        return data;
    }
    async Task<JsonElement> Json(string route, object? body, CancellationToken token)
    {
        using var document = JsonDocument.Parse(await Send("/api/portal" + route, body, token));
        // Clone keeps the element valid after the document is disposed.
        return document.RootElement.Clone();
    }
    internal async Task Refresh(CancellationToken token)
    {
        Session = await Json("/session", null, token);
        csrf = Session.GetProperty("csrf").GetString() ?? throw new InvalidDataException("Missing account token.");
        if (!Authenticated) ClearLogin();
    }
    internal async Task Login(string account, string password, CancellationToken token)
    {
        ClearLogin();
        // This first refresh obtains the CSRF token that the login POST needs.
        await Refresh(token);
        await Json("/login", new { account, password, keepSignedIn = false }, token);
        // The second refresh confirms the sign-in, and the password is kept only after it
        // succeeds.
        await Refresh(token); if (!Authenticated) throw new InvalidDataException("Sign-in did not complete.");
        AccountName = Session.GetProperty("account").GetString() ?? account; this.password = password.ToCharArray();
    }
    internal async Task<JsonElement> Register(string account, string password, string confirmPassword, string email, CancellationToken token)
    {
        await Refresh(token);
        return await Json("/register", new { account, password, confirmPassword, email }, token);
    }
    internal async Task Logout(CancellationToken token = default)
    {
        // Local state is cleared even if the logout request fails.
        try { await Json("/logout", new { }, token); }
        finally { Session = default; csrf = ""; ClearLogin(); }
    }
    /// <summary>
    /// Signs in and holds the new session locked, so the launcher neither shows nor launches it
    /// before the window that signed it in has accepted the account (ReleaseSessionLock). A
    /// sign-in the service left incomplete gives false.
    /// </summary>
    internal async Task<bool> SignInWithSessionLock(string account, string password, CancellationToken token)
    {
        locked = false;
        try { await Login(account, password, token); }
        catch (InvalidDataException) { return false; }
        locked = true;
        return true;
    }
    internal Task ReleaseSessionLock() { locked = false; return Task.CompletedTask; }
    /// <summary>
    /// A valid registration is answered with a one-time code; VerifyRegistration sends it back to
    /// create the account. The window has already compared the two passwords.
    /// </summary>
    internal async Task<string> RequestRegistrationCode(string account, string password, string email, CancellationToken token)
        => (await Register(account, password, password, email, token)).GetProperty("code").GetString() ?? throw new InvalidDataException("Missing registration code.");
    internal Task VerifyRegistration(string account, string password, string code, CancellationToken token) => Json("/register/verify", new { account, password, code }, token);
    internal void WriteGameLogin(Stream pipe, bool second)
    {
        if (!CanLaunch) throw new InvalidOperationException("Sign in before launching this account.");
        using (var writer = new Utf8JsonWriter(pipe))
        {
            writer.WriteStartObject(); writer.WriteNumber("format", 1); writer.WriteNumber("profile", second ? 1 : 0); writer.WriteString("account", AccountName); writer.WriteString("password", password); writer.WriteEndObject(); writer.Flush();
        }
        // The newline marks the end of the single JSON message on the pipe.
        pipe.WriteByte((byte)'\n'); pipe.Flush();
    }
    /// <summary>
    /// \z rejects a trailing newline, which $ would allow; ids are exactly 64 lowercase hex
    /// characters.
    /// </summary>
    static string Id(string value) { if (!Regex.IsMatch(value, "\\A[a-f0-9]{64}\\z")) throw new InvalidDataException("Invalid character."); return value; }
    internal Task<JsonElement> Character(string id, CancellationToken token) => Json("/characters/" + Id(id) + "/private", null, token);
    internal Task<JsonElement> Statistics(string id, string query, string kind, int page, CancellationToken token) => Json("/characters/" + Id(id) + "/launcher-stats?query=" + Uri.EscapeDataString(query) + "&kind=" + Uri.EscapeDataString(kind) + "&page=" + page, null, token);
    internal Task<byte[]> Portrait(string id, CancellationToken token) => Send("/api/portal/characters/" + Id(id) + "/portrait?view=thumbnail", null, token, 4 * 1024 * 1024);
    internal Task<JsonElement> EventVotes(CancellationToken token) => Json("/event-votes", null, token);
    internal Task<JsonElement> MapSeasons(CancellationToken token) => Json("/map-seasons", null, token);
    internal Task<JsonElement> WorldCalendar(CancellationToken token) => Json("/world-status", null, token);
    internal Task<JsonElement> SealsStatus(CancellationToken token) => Json("/three-war-seals", null, token);
    internal Task<JsonElement> ServerStatus(CancellationToken token) => Json("/server-status", null, token);
    internal Task<JsonElement> Vote(int eventId, int weekKey, int hour, CancellationToken token)
    {
        if (!Authenticated) throw new InvalidOperationException("Sign in before voting.");
        if (eventId is < 1 or > 4 || hour is < 0 or > 23) throw new ArgumentOutOfRangeException(nameof(hour));
        return Json("/event-votes", new { eventId, weekKey, hour }, token);
    }
    public void Dispose()
    { Session = default; csrf = ""; ClearLogin(); http.Dispose(); }
}
/// <summary>
/// Code is the service's error code ("" when it gave none); Hidden means the reply did not say
/// what went wrong, so the request may still have taken effect.
/// </summary>
sealed class AccountServiceException(int status, string message, string code = "", bool hidden = false) : Exception(message) { internal int Status { get; } = status; internal bool Hidden { get; } = hidden; internal string Code { get; } = code; }
