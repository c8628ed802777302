/*
 * Two launcher dialogs. The calendar window shows the in-game clock and season, and a Monday-first
 * month grid that marks war start and end days above an agenda. RefreshCalendar fetches the season
 * snapshot and the war list through the shared api client, stores them, and calls Render to
 * rebuild every control from that state. A busy flag stops refreshes from overlapping, and the
 * lifetime token is cancelled on disposal. The vote window lays out intro text, refresh and
 * sign-in buttons, a status label and cards in one scrolling column, and FitCards keeps them sized
 * to the column width.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

static partial class Program
{
sealed partial class CalendarWindow : Form
{
    /// <summary>
    /// Resolved once when the type is initialised; FindSystemTimeZoneById throws if this id is not
    /// present on the machine.
    /// </summary>
    static readonly TimeZoneInfo UK = TimeZoneInfo.FindSystemTimeZoneById("GMT Standard Time");

    void Render()
    {
        if (IsDisposed) return;
        var now = DateTimeOffset.UtcNow;
        real.Text = words["calendar_real"] + " · " + When(now);
        clock.Text = words["calendar_clock_unavailable"];
        try
        {
            // The snapshot is accepted only if it is marked available, was updated at most 30 s
            // ago, and is stamped no more than 5 s in the future. For example, an update 40 s old
            // leaves the clock text as unavailable.
            if (season.ValueKind == JsonValueKind.Object &&
                season.GetProperty("available").GetBoolean() &&
                now - season.GetProperty("updated").GetDateTimeOffset() <= TimeSpan.FromSeconds(30) &&
                season.GetProperty("updated").GetDateTimeOffset() <= now.AddSeconds(5))
            {
                var current = season.GetProperty("calendar");
                var next = season.GetProperty("changes")[0];
                // The clock is shown only while the first listed change still lies ahead. Once it
                // has passed, the unavailable text stays until new data arrives.
                if (next.GetProperty("estimatedAt").GetDateTimeOffset() > now)
                clock.Text = string.Format(words["calendar_clock"],
                        current.GetProperty("year").GetInt32(),
                        current.GetProperty("month").GetInt32(), current.GetProperty("day").GetInt32(),
                        current.GetProperty("hour").GetInt32().ToString("D2"), current.GetProperty("minute").GetInt32().ToString("D2"),
                        season.GetProperty("season").GetString())
                    + Environment.NewLine + words["calendar_nextseason"] + " " + next.GetProperty("season").GetString()
                    + " · " + When(next.GetProperty("estimatedAt").GetDateTimeOffset());
            }
        }
        catch (Exception error) when (error is KeyNotFoundException or InvalidOperationException or FormatException or ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            // Resetting to default gives an Undefined ValueKind, so later renders skip the broken
            // snapshot until the next fetch.
            season = default;
        }
        // War data older than 60 s is dropped, and the agenda then reports events as unavailable.
        // A failed fetch leaves fetched at default, so it always trips this check.
        if (now - fetched > TimeSpan.FromSeconds(60)) wars = [];
        monthTitle.Text = month.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        grid.SuspendLayout();
        // Remove alone does not dispose a control, so each old header and day button is disposed
        // explicitly.
        foreach (var old in grid.Controls.Cast<Control>().ToArray()) { grid.Controls.Remove(old); old.Dispose(); }
        var days = new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
        for (var i = 0; i < 7; i++) grid.Controls.Add(new Label { Text = days[i], Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter }, i, 0);
        var first = new DateTime(month.Year, month.Month, 1);
        // DayOfWeek counts Sunday as 0. This shifts it to a Monday-first column: a month starting
        // on Sunday gives lead 6.
        var lead = (int)first.DayOfWeek; lead = lead == 0 ? 6 : lead - 1;
        for (var n = 1; n <= DateTime.DaysInMonth(month.Year, month.Month); n++)
        {
            var day = first.AddDays(n - 1);
            // Row 0 holds the weekday headers. With lead 6, day 2 gets cell 7, which is column 0
            // of row 2.
            var cell = lead + n - 1;
            var marked = wars.Any(w => Day(w.Next) == day || Day(w.End) == day);
            var button = new Button
            {
                Text = n + (marked ? " •" : ""),
                Tag = day,
                Name = "Day" + n,
                Dock = DockStyle.Fill,
                BackColor = selected == day ? System.Drawing.Color.FromArgb(72, 63, 42) : System.Drawing.Color.FromArgb(25, 33, 34),
                ForeColor = LauncherWindow.Paper,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(2),
            };
            button.FlatAppearance.BorderColor = day == Day(now) ? System.Drawing.Color.LightBlue : System.Drawing.Color.FromArgb(103, 90, 60);
            // Clicking the selected day clears the selection. Any click triggers a full rebuild of
            // the grid and agenda.
            button.Click += (_, _) => { selected = selected == day ? null : day; Render(); };
            grid.Controls.Add(button, cell % 7, 1 + cell / 7);
        }
        grid.ResumeLayout();
        // With a day selected, only wars whose next start or end falls on it are listed. Otherwise
        // wars starting or ending in the shown month are listed, earliest start first.
        var relevant = wars.Where(w => selected is { } day
            ? Day(w.Next) == day || Day(w.End) == day
            : Day(w.Next).Year == month.Year && Day(w.Next).Month == month.Month
              || Day(w.End).Year == month.Year && Day(w.End).Month == month.Month)
            .OrderBy(w => w.Next).ToArray();
        // An empty war list means no data, which differs from loaded data that has nothing in
        // range.
        agenda.Text = wars.Length == 0
            ? words["calendar_events_unavailable"]
            : !relevant.Any() ? words["calendar_none"] : string.Join(
                Environment.NewLine + Environment.NewLine,
                relevant.Select(w => $"{w.Name}{Environment.NewLine}{When(w.Next)} – {When(w.End)}{Environment.NewLine}{w.Note}"));
        Fit();
    }

    async Task RefreshCalendar()
    {
        // Guards against a second click while a fetch is running, and against starting after
        // Dispose.
        if (busy || disposed) return;
        busy = true; refresh.Enabled = false;
        var token = lifetime.Token;
        try
        {
            // A season failure only clears the snapshot; the war fetch still runs.
            try { season = await api.MapSeasons(token); }
            catch (Exception error) when (Failure(error)) { season = default; }
            if (token.IsCancellationRequested) return;
            try
            {
                var calendar = await api.WorldCalendar(token);
                var parsed = calendar.GetProperty("wars")
                    .Deserialize<War[]>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
                var expected = new[] { "War of the Worlds", "Human guild village war", "Devil guild village war", "Three War Seals" };
                // The data must hold exactly four wars with distinct names from the expected set,
                // each ending after its next start. Anything else is rejected and treated like a
                // failed fetch.
                if (parsed.Length != 4 || parsed.Select(w => w.Name).Distinct().Count() != 4 ||
                    parsed.Any(w => !expected.Contains(w.Name) || w.End <= w.Next)) throw new InvalidDataException();
                // fetched drives the 60 s staleness check in Render.
                wars = parsed; fetched = DateTimeOffset.UtcNow;
            }
            catch (Exception error) when (Failure(error)) { wars = []; fetched = default; }
            if (!IsDisposed && !lifetime.IsCancellationRequested) Render();
        }
        finally
        {
            busy = false;
            // The button is re-enabled only while the form lives, since the refresh can finish
            // after disposal.
            if (!IsDisposed) refresh.Enabled = true;
        }
    }

    /// <summary>
    /// Exceptions counted as recoverable fetch failures; any other exception propagates out of
    /// RefreshCalendar.
    /// </summary>
    static bool Failure(Exception e) => e is HttpRequestException or AccountServiceException
        or OperationCanceledException or JsonException or InvalidDataException or InvalidOperationException
        or KeyNotFoundException or FormatException;

    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            // Set first so that a RefreshCalendar call already in flight does not start work or
            // re-render.
            disposed = true;
            timer.Stop();
            timer.Dispose();
            // Cancelling signals the token handed to pending api calls before its source is
            // disposed.
            lifetime.Cancel();
            lifetime.Dispose();
        }
        base.Dispose(disposing);
    }

/// <summary>
/// Filled by case-insensitive deserialisation of the calendar's wars array.
/// </summary>
internal sealed record War(string Name, DateTimeOffset Next, DateTimeOffset End, bool Active, string Note);
}

sealed partial class EventVoteWindow : Form
{
    readonly LauncherText words; readonly LauncherAccountClient api; readonly Action signIn;
    /// <summary>
    /// Cancelled when the form starts closing.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    readonly FlowLayoutPanel list = new() { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
    /// <summary>
    /// UseMnemonic is off so an ampersand in server or translated text is shown literally.
    /// </summary>
    readonly Label status = new() { AutoSize = true, UseMnemonic = false };
    readonly Label intro = new() { AutoSize = true, UseMnemonic = false };
    readonly Button refresh = LauncherWindow.MakeButton("refresh_votes"), login = LauncherWindow.MakeButton("signin");
    readonly List<Control> cards = [];
    bool busy, disposed;

    internal EventVoteWindow(LauncherText words, LauncherAccountClient api, Action signIn)
    {
        this.words = words; this.api = api; this.signIn = signIn;
        Text = words["event_times"]; Name = "LauncherEventVotes"; ClientSize = new(800, 720);
        AutoScaleDimensions = new(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
        Font = new("Segoe UI", 10);
        BackColor = LauncherWindow.Ink; ForeColor = LauncherWindow.Paper;
        StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; ShowInTaskbar = false;
        list.Padding = new(20); Controls.Add(list);
        intro.Text = words["vote_rules"];
        list.Controls.Add(intro);
        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
        refresh.Text = words["refresh_votes"];
        login.Text = words["signin"];
        refresh.AutoSize = login.AutoSize = true;
        refresh.MinimumSize = login.MinimumSize = new(130, 36);
        actions.Controls.Add(refresh); actions.Controls.Add(login);
        list.Controls.Add(actions);
        list.Controls.Add(status);
        list.ClientSizeChanged += (_, _) => FitCards();
        refresh.Click += async (_, _) => await RefreshVotes();
        login.Click += async (_, _) =>
        {
            // Sign-in is ignored while a load is running. After the delegate returns, votes are
            // reloaded so they reflect the new session.
            if (busy) return;
            signIn();
            await RefreshVotes();
        };
        // The form is fitted to the screen before the first load, so the initial layout uses the
        // final size.
        Shown += async (_, _) => { LauncherWindow.FitScreen(this); await RefreshVotes(); };
        FormClosing += (_, _) => lifetime.Cancel();
        FitCards();
    }

    void FitCards()
    {
        const int minCard = 240;
        // For example, a list 800 px wide with 40 px of padding and a 17 px scrollbar gives 735
        // px. The width never drops below 240.
        var width = Math.Max(minCard, list.ClientSize.Width - list.Padding.Horizontal
            - SystemInformation.VerticalScrollBarWidth - 8);
        // A height of 0 leaves height unlimited, so auto-sized labels wrap at this width instead
        // of growing sideways.
        intro.MaximumSize = status.MaximumSize = new(width, 0);
        foreach (var card in cards)
        {
            // Equal minimum and maximum widths pin each card to the column width.
            card.MinimumSize = new(width, 0);
            card.MaximumSize = new(width, 0);
            card.Width = width;
        }
    }

    /// <summary>
    /// Disables both buttons and every card while work is in progress, and re-enables them when
    /// value is false.
    /// </summary>
    void SetBusy(bool value) { busy = value; refresh.Enabled = login.Enabled = !value; foreach (var card in cards) card.Enabled = !value; }
}

}
