using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using AccountStandIn;

public class AccountTests
{
    static readonly LauncherText English = new();

    /// <summary>
    /// The account stand-in on a free port, serving a copy of its data file (path in data).
    /// </summary>
    static Portal Stand(out string data)
    {
        data = Path.Combine(Ui.Folder(), "portal.json");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal.json"), data);
        return new Portal(data);
    }

    /// <summary>
    /// The launcher window as the program builds it, with both account clients on the stand-in.
    /// </summary>
    static Program.LauncherWindow Window(Portal portal, LauncherNews? news = null)
    {
        Environment.SetEnvironmentVariable("LAUNCHER_ACCOUNT_SERVICE", portal.Origin);
        var root = Ui.Folder();
        File.WriteAllText(Path.Combine(root, "launcher-language.txt"), "en");
        var window = new Program.LauncherWindow(root, _ => Task.FromResult((false, 41)), (_, _, _) => Task.CompletedTask, (_, _) => null,
            second => new LauncherPreferences(Path.Combine(root, second ? "second.cfg" : "first.cfg")),
            _ => news is null ? Task.FromException<LauncherNews>(new HttpRequestException("offline")) : Task.FromResult(news));
        window.Show();
        // The links open nothing while the launcher is busy.
        Ui.Pump(() => Ui.Find<Label>(window, "status").Text == English["ready"]);
        return window;
    }

    static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>
    /// Runs open, which shows a modal dialog, and drives that dialog from its own message loop;
    /// the dialog is closed when drive ends.
    /// </summary>
    static void Modal(Action open, Func<Form, Task> drive)
    {
        Ui.Pump(() => true);
        Exception? failure = null;
        bool started = false;
        var timer = new System.Windows.Forms.Timer { Interval = 10 };
        timer.Tick += async (_, _) =>
        {
            timer.Dispose();
            started = true;
            var dialog = Application.OpenForms.Cast<Form>().Last(form => form.Modal);
            try { await drive(dialog); }
            catch (Exception error) { failure = new Exception(dialog.Name + " shows: " + string.Join(" | ", dialog.Controls.Cast<Control>().Select(control => control.Text)), error); }
            finally { if (dialog.Visible) dialog.Close(); }
        };
        timer.Start();
        open();
        Assert.True(started, "No dialog opened.");
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    static async Task Until(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > 15000) throw new TimeoutException("The dialog did not reach the expected state.");
            await Task.Delay(20);
        }
    }

    static T Named<T>(Control parent, string name) where T : Control => parent.Controls.Find(name, true).OfType<T>().Single();

    static bool Shows(Control parent, string text) => parent.Controls.Cast<Control>().Any(control => control.Text == text || Shows(control, text));

    /// <summary>
    /// Fills the account form's boxes in order and presses its submit button once it is ready.
    /// </summary>
    static async Task Submit(Form dialog, params string[] values)
    {
        await Until(() => dialog.AcceptButton is Button { Enabled: true } && dialog.Controls.OfType<TextBox>().Count() == values.Length);
        foreach (var (box, value) in dialog.Controls.OfType<TextBox>().Zip(values, (box, value) => (box, value))) box.Text = value;
        ((Button)dialog.AcceptButton).PerformClick();
    }

    static void SignIn(Program.LauncherWindow window, string account, string password) =>
        Modal(Ui.Find<Button>(window, "account").PerformClick, async dialog => { await Submit(dialog, account, password); await Until(() => !dialog.Visible); });

    [Fact]
    public void SignInRefusesAWrongPasswordAndTheOtherWindowsAccountAndSignsOut()
    {
        using var portal = Stand(out _);
        using var window = Window(portal);
        var accounts = Field<LauncherAccountClient[]>(window, "accounts");
        var link = Ui.Find<Button>(window, "account");
        Modal(link.PerformClick, async dialog =>
        {
            await Submit(dialog, "aria", "");
            await Until(() => Shows(dialog, "Enter your account name and password."));
            await Submit(dialog, "aria", "wrongpass");
            await Until(() => Shows(dialog, English["signin_failed"]));
            await Submit(dialog, "aria", "rosewood1");
            await Until(() => Shows(dialog, English["signed_in"]));
            await Until(() => !dialog.Visible);
        });
        Assert.True(accounts[0].CanLaunch);
        Assert.Equal(English["window1"] + " · aria", Ui.Find<Program.WindowTabs>(window, "tabs").Labels[0]);
        Ui.Find<ComboBox>(window, "profile").SelectedIndex = 1;
        Modal(link.PerformClick, async dialog =>
        {
            await Submit(dialog, "ARIA", "rosewood1");
            await Until(() => Shows(dialog, English["other_account"]));
        });
        Assert.False(accounts[1].Authenticated);
        SignIn(window, "borin", "ironhill22");
        Assert.Equal(English["window2"] + " · borin", Ui.Find<Program.WindowTabs>(window, "tabs").Labels[1]);
        Modal(link.PerformClick, async dialog =>
        {
            await Until(() => dialog.Controls.Find("monsterKills", false) is [ListView { Items.Count: > 0 }]);
            ((Button)dialog.Controls["signout"]).PerformClick();
            await Until(() => !dialog.Visible);
        });
        Assert.False(accounts[1].Authenticated);
        Assert.True(accounts[0].Authenticated);
        // A sign-out answered with a reply that is not JSON still signs out and closes the window.
        using var client = new LauncherAccountClient(new Replies(request => (200, request.RequestUri!.AbsolutePath.EndsWith("/logout") ? "<html>Bad gateway</html>" : "{\"csrf\":\"t\",\"authenticated\":true,\"account\":\"aria\",\"characters\":[]}")), new Uri("http://127.0.0.1:9/"));
        client.Login("aria", "rosewood1", default).GetAwaiter().GetResult();
        using var dialog = new Program.AccountWindow(English, false, client, keepSession: true);
        dialog.Show();
        Ui.Pump(() => dialog.Controls.Find("signout", false).Length == 1);
        ((Button)dialog.Controls["signout"]).PerformClick();
        Ui.Pump(() => !dialog.Visible);
        Assert.False(client.Authenticated);
    }

    [Fact]
    public void CreateAccountChecksThePasswordsThenRegistersAnAccountThatSignsIn()
    {
        using var portal = Stand(out _);
        using var window = Window(portal);
        Modal(Ui.Find<Button>(window, "create_account").PerformClick, async dialog =>
        {
            await Submit(dialog, "newhero", "sunrise99", "sunrise98", "hero@example.test");
            await Until(() => Shows(dialog, English["password_mismatch"]));
            await Submit(dialog, "newhero", "sunrise99", "sunrise99", "hero@example.test");
            await Until(() => Shows(dialog, English["registered"]));
            await Submit(dialog, "NewHero", "sunrise99", "sunrise99", "hero@example.test");
            await Until(() => Shows(dialog, "That account name is already taken."));
        });
        SignIn(window, "newhero", "sunrise99");
        Assert.Equal(0, Field<LauncherAccountClient[]>(window, "accounts")[0].Session.GetProperty("characters").GetArrayLength());
    }

    [Theory]
    [InlineData(true, 502, "register_uncertain")]
    [InlineData(false, 0, "service_error")]
    [InlineData(false, 200, "service_error")]
    public void AHiddenOrUnreachableReplyIsNotShownAsARefusal(bool register, int status, string shown)
    {
        // The session read succeeds; the request then gets a reply without an error text, a reply
        // that is not JSON (status 200), or no reply at all (status 0).
        using var client = new LauncherAccountClient(new Replies(request => request.Method == HttpMethod.Get ? (200, "{\"csrf\":\"t\",\"authenticated\":false}") : status == 0 ? throw new HttpRequestException("refused") : (status, "<html>Bad gateway</html>")), new Uri("http://127.0.0.1:9/"));
        using var dialog = new Program.AccountWindow(English, register, client, keepSession: true);
        dialog.Show();
        string[] values = register ? ["newhero", "sunrise99", "sunrise99", "hero@example.test"] : ["aria", "rosewood1"];
        Ui.Pump(() => dialog.Controls.OfType<TextBox>().Count() == values.Length);
        foreach (var (box, value) in dialog.Controls.OfType<TextBox>().Zip(values, (box, value) => (box, value))) box.Text = value;
        ((Button)dialog.AcceptButton).PerformClick();
        Ui.Pump(() => Shows(dialog, English[shown]));
    }

    [Fact]
    public void CharactersShowPortraitsAndStatisticsPagedAndFiltered()
    {
        using var portal = Stand(out _);
        using var window = Window(portal);
        SignIn(window, "aria", "rosewood1");
        Modal(Ui.Find<Button>(window, "account").PerformClick, async dialog =>
        {
            await Until(() => dialog.Controls.Find("monsterKills", false).Length == 1);
            var kills = Named<ListView>(dialog, "monsterKills");
            await Until(() => kills.Items.Count == 8);
            Assert.Equal(3, Named<FlowLayoutPanel>(dialog, "characters").Controls.Count);
            Assert.All(dialog.Controls.Find("characters", false)[0].Controls.Cast<Control>(), row => Assert.NotNull(row.Controls.OfType<PictureBox>().Single().Image));
            var summary = dialog.Controls.OfType<Label>().Single(label => label.Text.StartsWith("Ariadne · "));
            Assert.Equal("Ariadne · Level 57 · Human world\nRecorded playtime: 212h 24m\nMonsters defeated: 6,734\nSTR 64   DEX 88.25   INT 31\nHP 1830/2100   MP 410/520", summary.Text);
            Assert.Equal(["Forest wolf", "1,520"], [kills.Items[0].Text, kills.Items[0].SubItems[1].Text]);
            Named<Button>(dialog, "next").PerformClick();
            await Until(() => kills.Items.Count == 5 && Shows(dialog, English["stats_note"] + "  ·  2/2"));
            Named<ComboBox>(dialog, "monsterKind").SelectedIndex = 3;
            Named<Button>(dialog, "filter").PerformClick();
            await Until(() => kills.Items.Count == 2);
            Assert.Equal(["Briar witch", "King of the Barrows"], kills.Items.Cast<ListViewItem>().Select(item => item.Text));
            Named<TextBox>(dialog, "monsterSearch").Text = "WOLF";
            Named<ComboBox>(dialog, "monsterKind").SelectedIndex = 0;
            Named<Button>(dialog, "filter").PerformClick();
            await Until(() => kills.Items.Count == 4);
        });
    }

    [Fact]
    public void CalendarShowsTheWarsAndTheSomaClockInUkTime()
    {
        using var portal = Stand(out _);
        using var window = Window(portal);
        Modal(Ui.Find<Button>(window, "calendar").PerformClick, async dialog =>
        {
            var clock = Named<Label>(dialog, "SomaClock");
            await Until(() => clock.Text.StartsWith("Soma · Year "));
            Assert.Contains(English["calendar_nextseason"], clock.Text);
            var agenda = Named<Label>(dialog, "CalendarAgenda");
            Assert.True(agenda.Text == English["calendar_none"] || new[] { "Human guild", "Devil guild", "War of the Worlds", "Three War Seals" }.Any(agenda.Text.Contains), agenda.Text);
            Assert.Matches(" (GMT|BST)$", clock.Text);
        });
        // Season data with no coming change leaves the clock unavailable, and the wars are still
        // listed.
        var now = DateTimeOffset.UtcNow;
        var wars = string.Join(",", new[] { "War of the Worlds", "Human guild village war", "Devil guild village war", "Three War Seals" }
            .Select((name, i) => $"{{\"name\":\"{name}\",\"next\":\"{now.AddHours(i + 1):O}\",\"end\":\"{now.AddHours(i + 2):O}\",\"note\":\"\"}}"));
        using var client = new LauncherAccountClient(new Replies(request => (200, request.RequestUri!.AbsolutePath.EndsWith("/map-seasons")
            ? $"{{\"available\":true,\"updated\":\"{now:O}\",\"calendar\":{{\"year\":1,\"month\":1,\"day\":1,\"hour\":0,\"minute\":0}},\"season\":\"Spring\",\"changes\":[]}}"
            : "{\"wars\":[" + wars + "]}")), new Uri("http://127.0.0.1:9/"));
        using var calendar = new Program.CalendarWindow(English, client, () => { });
        calendar.Show();
        Ui.Pump(() => Named<Label>(calendar, "CalendarAgenda").Text != English["calendar_events_unavailable"]);
        Assert.Equal(English["calendar_clock_unavailable"], Named<Label>(calendar, "SomaClock").Text);
    }

    [Fact]
    public void VotesAreCountedAndARefusedVoteShowsTheServicesError()
    {
        using var portal = Stand(out var data);
        using var window = Window(portal);
        SignIn(window, "aria", "rosewood1");
        Modal(Ui.Find<Button>(window, "calendar").PerformClick, async calendar =>
        {
            Modal(Named<Button>(calendar, "calendar_votes").PerformClick, async dialog =>
            {
                await Until(() => dialog.Controls.Find("vote2", true).Length == 1 && Shows(dialog, English["voting_as"] + " aria"));
                Named<ComboBox>(dialog, "eventHour2").SelectedIndex = 21;
                Named<Button>(dialog, "vote2").PerformClick();
                await Until(() => Shows(dialog, English["vote_yours"] + " 21:00 UK"));
                Assert.Equal("21:00 UK · 1 votes", Named<ComboBox>(dialog, "eventHour2").Text);
                Assert.Contains(English["vote_total"] + " 1", dialog.Controls.Find("vote2", true)[0].Parent.Parent.Controls[1].Text);
                // The event is fixed while the window is open: the service refuses the vote.
                File.WriteAllText(data, File.ReadAllText(data).Replace("\"minutes\": 60, \"note\": \"Human", "\"minutes\": 60, \"fixed\": true, \"note\": \"Human"));
                Named<Button>(dialog, "vote1").PerformClick();
                await Until(() => Shows(dialog, "This event's time is fixed for that week."));
            });
            await Task.CompletedTask;
        });
    }

    [Fact]
    public void TodayShowsWorldNewsAndThePlayersCardThenMaintenance()
    {
        using var portal = Stand(out var data);
        using var window = Window(portal, new LauncherNews(45, DateTimeOffset.UtcNow, new() { ["en"] = ["The harbour district is open."] }));
        var today = Ui.Find<Control>(window, "Today");
        Ui.Pump(() => today.Visible && today.AccessibleDescription.Contains("The harbour district is open."));
        Assert.Contains(English["human_victory"] + ": 1,840 – 1,325", today.AccessibleDescription);
        Assert.Contains("War of the Worlds: ", today.AccessibleDescription);
        SignIn(window, "aria", "rosewood1");
        Ui.Pump(() => today.AccessibleDescription.Contains("Ariadne Level 57 · Human world. Thorne Level 23 · Human world. Mira Level 9 · Devil world"));
        var you = Field<YouContent>(window, "you");
        Assert.Equal("aria", you.Account);
        Assert.All(you.Cards, card => Assert.Equal(160, card.Portrait!.Width));
        Assert.Equal((0, 4), (you.Votes!.Voted, you.Votes.Open));
        File.WriteAllText(data, File.ReadAllText(data).Replace("\"online\": true", "\"online\": false"));
        _ = (Task)typeof(Program.LauncherWindow).GetMethod("RefreshToday", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, []);
        Ui.Pump(() => today.AccessibleDescription.StartsWith(English["maintenance"]));
    }

    [Fact]
    public void ASignInStaysLockedUntilItsWindowReleasesIt()
    {
        using var portal = Stand(out _);
        using var client = new LauncherAccountClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new(), UseCookies = true }, new Uri(portal.Origin));
        Assert.True(client.SignInWithSessionLock("aria", "rosewood1", default).GetAwaiter().GetResult());
        Assert.Equal("aria", client.AccountName);
        Assert.False(client.Authenticated || client.CanLaunch);
        client.ReleaseSessionLock().GetAwaiter().GetResult();
        Assert.True(client.Authenticated && client.CanLaunch);
        // A sign-in the service accepts but does not complete gives false, not an exception.
        using var incomplete = new LauncherAccountClient(new Replies(_ => (200, "{\"csrf\":\"t\",\"authenticated\":false}")), new Uri("http://127.0.0.1:9/"));
        Assert.False(incomplete.SignInWithSessionLock("aria", "rosewood1", default).GetAwaiter().GetResult());
    }

    [Theory]
    [InlineData(401, "{\"error\":\"Wrong.\",\"code\":\"invalid_credentials\"}", "signin_failed")]
    [InlineData(400, "{\"error\":\"No match.\",\"code\":\"password_mismatch\"}", "password_mismatch")]
    [InlineData(401, "{\"error\":\"Again.\",\"code\":\"signin_required\"}", "session_expired")]
    [InlineData(500, "{\"error\":\"Boom.\",\"code\":\"server_error\"}", "service_error")]
    [InlineData(502, "<html>Bad gateway</html>", "service_error")]
    [InlineData(409, "{\"error\":\"That account name is already taken.\",\"code\":\"account_taken\"}", null)]
    public void ServiceRefusalsAreWordedByTheirErrorCode(int status, string body, string? key)
    {
        using var client = new LauncherAccountClient(new Replies(_ => (status, body)), new Uri("http://127.0.0.1:9/"));
        var error = Assert.ThrowsAsync<AccountServiceException>(() => client.EventVotes(default)).GetAwaiter().GetResult();
        Assert.Equal(key is null ? "That account name is already taken." : English[key], AccountText.Error(English, error));
        Assert.Equal(body.StartsWith("<"), error.Hidden);
    }

    [Theory]
    [InlineData("{\"STR\":3.14159}", "3.14")]
    [InlineData("{\"STR\":2.0}", "2")]
    [InlineData("{\"STR\":\"64\"}", "—")]
    [InlineData("{}", "—")]
    public void AttributesShowUpToTwoDecimalsOrADash(string attributes, string shown) =>
        Assert.Equal(shown, Program.AccountWindow.Attribute("STR", JsonDocument.Parse(attributes).RootElement));

    /// <summary>
    /// Answers every request with the status and body answer gives for it.
    /// </summary>
    sealed class Replies(Func<HttpRequestMessage, (int, string)> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var (status, body) = answer(request);
            return Task.FromResult(new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) });
        }
    }
}
