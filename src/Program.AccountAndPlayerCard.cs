using System.Text.Json;

internal static partial class Program
{
    internal sealed partial class LauncherWindow : Form
    {
        /// <summary>
        /// The account window for the selected game window's own client, which keeps the session
        /// after the window closes. The account of the other game window is refused here.
        /// </summary>
        void OpenAccount(bool register)
        {
            int slot = Math.Max(0, profile.SelectedIndex), other = 1 - slot;
            string taken = runningAccounts[other].Length > 0 ? runningAccounts[other] : accounts[other].Authenticated ? accounts[other].AccountName : "";
            using (var window = new AccountWindow(words, register, accounts[slot], keepSession: true, name => !string.Equals(name, taken, StringComparison.OrdinalIgnoreCase)))
                window.ShowDialog();
            ApplyLanguage();
        }

        /// <summary>
        /// The event calendar for the selected game window's client. Its votes button opens the
        /// event votes, whose sign-in opens the account window.
        /// </summary>
        void OpenEventTimes()
        {
            var service = accounts[Math.Max(0, profile.SelectedIndex)];
            using (var calendar = new CalendarWindow(words, service, () =>
            {
                using var votes = new EventVoteWindow(words, service, () => OpenAccount(false));
                votes.ShowDialog();
            }))
                calendar.ShowDialog(this);
            ApplyLanguage();
        }

        /// <summary>
        /// Reads the player's card for the selected window's signed-in account: the session's
        /// characters with their portraits (kept in youCache by character id) and the event votes
        /// still open. Without force, a card read in the last five minutes is kept.
        /// </summary>
        async Task RefreshYou(bool force)
        {
            string key = youKey;
            if (key.Length == 0 || IsDisposed || !force && you is not null && Environment.TickCount64 - youRead < 300_000) return;
            var service = accounts[Math.Max(0, profile.SelectedIndex)];
            var token = todayLifetime.Token;
            try
            {
                await service.Refresh(token);
                // A session the service has ended signs the window out.
                if (!service.Authenticated) { ApplyLanguage(); return; }
                var roster = service.Session.GetProperty("characters").EnumerateArray().ToArray();
                var portraits = new Dictionary<string, byte[]>();
                foreach (var entry in roster)
                    if (Plain(entry, "id", 64) is { } id && Plain(entry, "name", 40) is { } name && !(youCache.TryGetValue(id, out var cached) && cached.Item1 == name))
                    {
                        // A missing portrait leaves only that card without one.
                        try { portraits[id] = await service.Portrait(id, token); }
                        catch (Exception error) when (TodayFailure(error) && !token.IsCancellationRequested) { }
                    }
                YouVotes? votes = null;
                try
                {
                    var now = DateTimeOffset.UtcNow;
                    var open = LauncherEventVote.Parse(await service.EventVotes(token)).Where(row => !row.Fixed && row.Closes > now).ToArray();
                    if (open.Length > 0) votes = new(open.Count(row => row.MyHour >= 0), open.Length, open.Min(row => row.Closes));
                }
                catch (Exception error) when (TodayFailure(error) && !token.IsCancellationRequested) { }
                // A switch of window or account during the reads leaves this result unused.
                if (key != youKey || IsDisposed || token.IsCancellationRequested) return;
                var cards = new List<YouCard>();
                foreach (var entry in roster)
                {
                    if (Plain(entry, "id", 64) is not { } id || Plain(entry, "name", 40) is not { } name) continue;
                    if (portraits.TryGetValue(id, out var bytes))
                    {
                        Image? portrait = null;
                        try
                        {
                            // A detached copy, so the stream can be released.
                            using var stream = new MemoryStream(bytes);
                            using var image = Image.FromStream(stream);
                            portrait = new Bitmap(image);
                        }
                        catch (ArgumentException) { }
                        if (youCache.TryGetValue(id, out var old)) old.Item2?.Dispose();
                        youCache[id] = (name, portrait);
                    }
                    var level = entry.TryGetProperty("level", out var value) && value.TryGetInt32(out var number) ? words["level"] + " " + number : "";
                    var world = Plain(entry, "world", 40) ?? "";
                    cards.Add(new YouCard(name, level + (level.Length > 0 && world.Length > 0 ? " · " : "") + world, youCache.TryGetValue(id, out var card) ? card.Item2 : null));
                }
                you = new YouContent(service.AccountName, [.. cards], votes);
                youRead = Environment.TickCount64;
                ShowPanel();
            }
            catch (Exception error) when (TodayFailure(error))
            {
                // The last card stays shown.
                Diagnostic("Player card: " + error.GetType().Name);
            }
        }
    }
}

/// <summary>
/// The text for a refusal of the account service: its error codes that the launcher words itself,
/// else the service's own message.
/// </summary>
internal static class AccountText
{
    internal static string Error(LauncherText words, AccountServiceException error) => error.Hidden ? words["service_error"] : error.Code switch
    {
        "invalid_credentials" => words["signin_failed"],
        "password_mismatch" => words["password_mismatch"],
        "signin_required" => words["session_expired"],
        "server_error" => words["service_error"],
        _ => error.Message,
    };
}
