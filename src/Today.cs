/*
 * A custom-painted WinForms control that shows three switchable pages: today's events and server
 * state, news with the in-game calendar, and account cards. Show stores the latest data and, until
 * the player picks a tab through Choose, selects the opening page itself. Each paint reuses a
 * cached backdrop bitmap, cut from a form-wide landscape, and rebuilds it whenever the control's
 * size or position within the form changes. It then draws the tabs, the server status and any
 * maintenance banner, hands the body to the current page painter, and adds the notes link. While
 * painting, every clickable area is collected in device pixels together with its action, and these
 * areas decide the hover colour and the cursor.
 */
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Text.Json.Serialization;

internal static partial class Program
{

internal sealed partial class TodayView : Control
{
    private readonly LauncherText words;
    private TodaySnapshot? snapshot;
    private LauncherNews? news;
    private SomaClock? clock;
    private YouContent? you;
    private readonly Image landscape;
    /// <summary>
    /// The cached backdrop is only valid for these three values, and EnsureBackdrop rebuilds it
    /// when any of them differs.
    /// </summary>
    private Bitmap? backdrop;
    private Size backdropSize = Size.Empty, backdropForm = Size.Empty;
    /// <summary>
    /// Starts at int.MinValue on both axes so it cannot equal a real offset before the first build.
    /// </summary>
    private Point backdropOffset = new(int.MinValue, int.MinValue);
    private int page;                   // 0 today, 1 news, 2 you
    private bool chosen;                // the player picks a paper; auto-pick until then
    /// <summary>
    /// Kept in device pixels, the same units as the hit areas; (-1, -1) means no pointer, so
    /// nothing shows as hovered.
    /// </summary>
    private Point pointer = new(-1, -1) ;
    /// <summary>
    /// Cleared and refilled on every paint, so it only ever holds the areas of the page currently
    /// drawn.
    /// </summary>
    private readonly List<(RectangleF Area, Action Run)> hits = [];

    internal event Action? NotesRequested, SignInRequested, VoteRequested;
    internal event Action<int>? PageChosen;

    /// <summary>
    /// Data is stale when there is no snapshot at all or when it was fetched more than ten minutes
    /// ago.
    /// </summary>
    internal bool Expired => snapshot is null || DateTimeOffset.UtcNow - snapshot.Fetched > TimeSpan.FromMinutes(10);

    internal TodayView(LauncherText words, Image landscape)
    {
        this.words = words;
        this.landscape = landscape;
        TabStop = false;
        AccessibleRole = AccessibleRole.StaticText;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    internal void Show(TodaySnapshot? today, LauncherNews? latest, SomaClock? soma, YouContent? account)
    {
        snapshot = today; news = latest; clock = soma; you = account;
        // Example: a snapshot that is online with no content, no news, no clock and an account
        // present gives page 2. An offline snapshot always gives page 0, so the maintenance state
        // stays in view.
        if (!chosen)                          // open on the first paper that has something to show
            page = today is { HasContent: true } or { Online: false } ? 0
                 : latest is not null || soma is not null ? 1
                 : account is null ? 0 : 2;
        AccessibleName = words["today"];
        // The accessible description repeats the same data as text through Summary, so it has to
        // be rebuilt on every Show.
        AccessibleDescription = Summary();
        Invalidate();
    }

    internal void Choose(int index)
    {
        // Out-of-range indexes are clamped rather than rejected, so 5 becomes 2 and -1 becomes 0.
        index = Math.Clamp(index, 0, 2);
        // This is set before the equality check, so even re-choosing the current tab stops Show
        // from auto-picking afterwards. PageChosen fires only on an actual change.
        chosen = true;
        if (index == page) return;
        page = index;
        Invalidate();
        PageChosen?.Invoke(index);
    }

    /// <summary>
    /// Any language other than these three falls back to British English formatting.
    /// </summary>
    private System.Globalization.CultureInfo Culture => System.Globalization.CultureInfo.GetCultureInfo(words.Language switch
    { "ko" => "ko-KR", "es" => "es-ES", "pt" => "pt-BR", _ => "en-GB" });

    /// <summary>
    /// Keeps only the text before the first " · " in the localized event string. If the separator
    /// is missing, the whole string is used.
    /// </summary>
    private string EventName(int number) => words["event_" + number].Split(" · ")[0];

    private string TimeLeft(TimeSpan span) => LauncherTodayData.Remaining(span, words["unit_day"], words["unit_hour"],
        words["unit_minute"]);

    /// <summary>
    /// A winner of 0 means humans and 10 means devils; any other value is reported as a draw.
    /// </summary>
    private string Result(TodaySeals last) => words[last.Winner == 0 ? "human_victory" : last.Winner == 10 ? "devil_victory" : "draw"];

    private string Summary()
    {
        List<string> parts = [];
        if (snapshot is { Online: false }) parts.Add(words["maintenance"]);
        if (snapshot is not null)
        {
            // Active wars read as live; the others show their next start in local time, formatted
            // for the language's culture.
            foreach (var war in snapshot.Wars)
                parts.Add(EventName(war.Event) + ": " + (war.Active ? words["live_now"] : war.Next.ToLocalTime().ToString("ddd d MMM HH:mm", Culture)));
            // Percentages are listed only when both sides have a value; a single side alone is
            // left out.
            if (snapshot.WotwHuman is { } wotwHuman && snapshot.WotwDevil is { } wotwDevil)
                parts.Add($"{EventName(3)}: {words["human"]} {wotwHuman}%, {words["devil"]} {wotwDevil}%");
            if (snapshot.SealsHuman is { } sealsHuman && snapshot.SealsDevil is { } sealsDevil)
                parts.Add($"{EventName(4)}: {words["human"]} {sealsHuman}%, {words["devil"]} {sealsDevil}%");
            if (snapshot.Last is { } last) parts.Add($"{Result(last)}: {last.Human:N0} – {last.Devil:N0}");
        }
        if (clock is not null) parts.Add(SomaDate(clock));
        if (news is not null) parts.AddRange(news.Lines(words.Language));
        if (you is not null) parts.AddRange(you.Cards.Select(card => card.Name + " " + card.Detail));
        // Parts are listed in this fixed order: maintenance, wars, the two standings, the last
        // result, the calendar, news, then cards.
        return string.Join(". ", parts);
    }

    private string SomaDate(SomaClock soma) =>
        string.Format(words["soma_date"], soma.Year, soma.Month, soma.Day, words["season_" + soma.Season]);

    private void EnsureBackdrop()
    {
        // Without a parent form or with a zero size there is nothing to align to, so backdrop
        // stays as it is and OnPaint falls back to a flat fill when it is null.
        if (FindForm() is not { } form || Width < 1 || Height < 1) return;
        // This is the control's top-left corner in form client coordinates, used to cut out the
        // matching slice of the landscape.
        var offset = form.PointToClient(PointToScreen(Point.Empty));
        if (backdrop is not null && backdropSize == Size && backdropForm == form.ClientSize && backdropOffset == offset) return;
        backdrop?.Dispose();
        backdrop = new Bitmap(Width, Height);
        backdropSize = Size; backdropForm = form.ClientSize; backdropOffset = offset;
        using var g = Graphics.FromImage(backdrop);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // The larger ratio makes the image cover the whole form. Example: a 1000×600 client with a
        // 2000×1000 image gives a scale of max(0.5, 0.6) = 0.6, so it is drawn 1200×600 at x =
        // -100 - offset.X.
        float scale = Math.Max(form.ClientSize.Width / (float)landscape.Width,
                      form.ClientSize.Height / (float)landscape.Height);
        float width = landscape.Width * scale, height = landscape.Height * scale;
        g.DrawImage(landscape, (form.ClientSize.Width - width) / 2 - offset.X,
            (form.ClientSize.Height - height) / 2 - offset.Y, width, height);
        // A nearly opaque dark veil keeps text readable over the landscape.
        using (var veil = new SolidBrush(Color.FromArgb(212, 13, 17, 19)))
            g.FillRectangle(veil, 0, 0, Width, Height);
        // The gradient rectangle reaches a pixel past the filled band on each side and tiles with
        // flipping, so the band's edges get the gradient's end colours rather than wrapped-around
        // ones.
        using (var corner = new LinearGradientBrush(new Rectangle(0, -1, Width, Math.Max(2, Height / 3) + 2),
                   Color.FromArgb(26, 203, 178, 126), Color.FromArgb(0, 203, 178, 126), LinearGradientMode.Vertical)
               { WrapMode = WrapMode.TileFlipXY })
            g.FillRectangle(corner, 0, 0, Width, Height / 3);
        using var border = new Pen(Color.FromArgb(120, 203, 178, 126));
        g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        using var mark = new Pen(Color.FromArgb(235, 203, 178, 126), 2f);
        // Each corner mark is at least 10 pixels long; each tuple gives a corner and the direction
        // its two strokes run inward.
        int span = Math.Max(10, Width / 28);
        foreach (var (x, y, dx, dy) in new[] { (1, 1, 1, 1), (Width - 2, 1, -1, 1), (1, Height - 2, 1, -1), (Width - 2, Height - 2, -1, -1) })
        { g.DrawLine(mark, x, y, x + dx * span, y); g.DrawLine(mark, x, y, x, y + dy * span); }
    }

    /// <summary>
    /// Sizes are in pixels, and OnPaint's DPI scale transform then enlarges them along with the
    /// rest of the drawing.
    /// </summary>
    private static Font Face(string family, float pixels, FontStyle style = FontStyle.Regular) =>
        new(family, pixels, style, GraphicsUnit.Pixel);

    private static void Write(Graphics g, string text, Font font, Color color, RectangleF area,
        StringAlignment align = StringAlignment.Near)
    {
        using var brush = new SolidBrush(color);
        using var format = new StringFormat(StringFormatFlags.NoWrap)
            { Alignment = align, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
        g.DrawString(text, font, brush, area, format);
    }

    /// <summary>
    /// Text is measured wrapped to width, capped at maximum and rounded up before drawing. The
    /// returned height lets callers advance their y by what was actually used.
    /// </summary>
    private static float Wrap(Graphics g, string text, Font font, Color color, float x, float y, float width, float maximum)
    {
        using var format = new StringFormat { Trimming = StringTrimming.EllipsisWord };
        float height = Math.Min(maximum, (float)Math.Ceiling(g.MeasureString(text, font, new SizeF(width, maximum), format).Height));
        using var brush = new SolidBrush(color);
        g.DrawString(text, font, brush, new RectangleF(x, y, width, height), format);
        return height;
    }

    private static GraphicsPath Round(RectangleF r, float radius) => LauncherPaint.Round(r, radius);

    private static void Bar(Graphics g, RectangleF track, float fraction, Color color)
    {
        using (var path = Round(track, track.Height / 2))
        using (var groove = new SolidBrush(Color.FromArgb(70, 255, 255, 255)))
            g.FillPath(groove, path);
        // The fill is never narrower than the track is tall, so a fraction near zero still shows a
        // round dot. Example: a 200×8 track at 0.02 gives 4, widened to 8.
        var fill = new RectangleF(track.X, track.Y, Math.Max(track.Height, track.Width * Math.Clamp(fraction, 0f, 1f)), track.Height);
        using var shape = Round(fill, fill.Height / 2);
        using var shade = new LinearGradientBrush(new RectangleF(fill.X - 1, fill.Y - 1, fill.Width + 2, fill.Height + 2),
            ControlPaint.Light(color, .25f), color, LinearGradientMode.Vertical);
        g.FillPath(shade, shape);
    }

    private static void Section(Graphics g, string title, Font font, float x, float y, float width)
    {
        Write(g, title, font, LauncherWindow.Gold, new RectangleF(x, y, width, 18));
        float start = g.MeasureString(title, font).Width + 10;
        using var rule = new Pen(Color.FromArgb(70, 203, 178, 126));
        // The rule starts 10 units after the measured title and is skipped when the title fills
        // the width.
        if (start < width) g.DrawLine(rule, x + start, y + 9.5f, x + width, y + 9.5f);
    }

    private static void Gem(Graphics g, Color color, float x, float y)
    {
        using var brush = new SolidBrush(color);
        g.FillPolygon(brush, new PointF[] { new(x, y - 4), new(x + 4, y), new(x, y + 4), new(x - 4, y) });
    }

    private void Link(Graphics g, string text, Font font, RectangleF area, float scale, Action run)
    {
        // The area is given in logical units and scaled to device pixels, so it can be compared
        // with pointer and stored in hits.
        var hot = new RectangleF(area.X * scale, area.Y * scale, area.Width * scale, area.Height * scale);
        Write(g, text, font, hot.Contains(pointer) ? LauncherWindow.Paper : Color.FromArgb(150, 196, 232), area, StringAlignment.Far);
        hits.Add((hot, run));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        EnsureBackdrop();
        hits.Clear();
        // The backdrop is drawn before the scale transform because it is already sized in device
        // pixels.
        if (backdrop is not null) g.DrawImageUnscaled(backdrop, 0, 0);
        else g.Clear(Color.FromArgb(23, 27, 28));
        float dpi = DeviceDpi / 96f;
        g.ScaleTransform(dpi, dpi);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // W and H are the logical size after DPI scaling; every layout below works in these units.
        float W = Width / dpi, H = Height / dpi;
        float left = 20, right = W - 20, width = right - left;
        var now = DateTimeOffset.UtcNow;
        // Blinking alternates with even and odd seconds of the repaint time, so it only changes
        // when the control is repainted.
        bool blink = now.Second % 2 == 0;

        using var serif = Face("Georgia", 17);
        using var badge = Face("Segoe UI", 11, FontStyle.Bold);
        using var strong = Face("Segoe UI", 13.5f);
        using var normal = Face("Segoe UI", 12);
        using var small = Face("Segoe UI", 11.5f, FontStyle.Bold);
        var paper = LauncherWindow.Paper;
        var muted = Color.FromArgb(190, paper);
        float y = 14;

        // page tabs: the newspapers, and which one you are reading
        float x = left;
        string[] papers = { words["tab_today"], words["tab_news"], words["tab_you"] };
        for (int index = 0; index < papers.Length; index++)
        {
            float tabWidth = g.MeasureString(papers[index], serif).Width;
            var area = new RectangleF(x, y, tabWidth, 26);
            // The clickable area reaches 6 units below the text to include the underline tick.
            var hot = new RectangleF(area.X * dpi, area.Y * dpi, area.Width * dpi, (area.Height + 6) * dpi);
            var hovered = hot.Contains(pointer);
            Write(g, papers[index], serif, index == page ? LauncherWindow.Gold : (hovered ? paper : Color.FromArgb(120, paper)),
                  area, StringAlignment.Near);
            if (index == page) using (var tick = new Pen(LauncherWindow.Gold, 2))
                g.DrawLine(tick, x + 2, y + 29, x + tabWidth - 4, y + 29);
            // The index is copied first because a for loop variable is shared across iterations.
            // Capturing it directly would make every tab call Choose(3), which clamps to 2.
            int paperIndex = index;
            hits.Add((hot, () => Choose(paperIndex)));
            x += tabWidth + 14;
        }
        // The status is drawn only when a snapshot exists, and only if at least 40 units remain to
        // the right of the tabs.
        if (snapshot?.Online is { } online)
        {
            string state = words[online ? "server_online" : "server_offline"];
            Color live = online ? Color.FromArgb(143, 209, 158) : Devil;
            float room = right - x - 16;
            float shown = Math.Min(room, g.MeasureString(state, normal).Width + 4);
            if (shown > 40)
            {
                Write(g, state, normal, live, new RectangleF(right - shown, y, shown, 26), StringAlignment.Far);
                using var dot = new SolidBrush(online && blink
                    ? ControlPaint.Light(live, .35f) : live);
                g.FillEllipse(dot, right - shown - 12, y + 9, 8, 8);
            }
        }
        y += 34;
        using (var rule = new Pen(Color.FromArgb(95, 203, 178, 126))) g.DrawLine(rule, left, y, right, y);
        Gem(g, LauncherWindow.Gold, W / 2, y); y += 12;

        if (snapshot is { Online: false })
        {
            var banner = new RectangleF(left - 6, y, width + 12, 46);
            using (var path = Round(banner, 6))
            using (var wash = new SolidBrush(Color.FromArgb(blink ? 70 : 54, Live)))
                g.FillPath(wash, path);
            using (var path = Round(banner, 6))
            using (var ring = new Pen(Color.FromArgb(150, Live))) g.DrawPath(ring, path);
            Gem(g, Live, left + 7, y + 14);
            Write(g, words["maintenance"], strong, paper, new RectangleF(left + 18, y + 2, width - 18, 24));
            Write(g, words["maintenance_help"], normal, muted, new RectangleF(left + 18, y + 22, width - 18, 20));
            y += 56;
        }

        // Only the today painter receives this by reference, so only it can set it to zero and
        // hide the notes link.
        float linkHeight = 24;
        if (page == 0) PaintToday(g, left, width, ref y, H, now,
            blink, badge, strong, normal, small, paper, muted, ref linkHeight);
        else if (page == 1) PaintNews(g, left, width, ref y, H, now,
            badge, strong, normal, paper, muted);
        else PaintYou(g, left, width, ref y, H, dpi, badge, strong, normal, paper, muted);

        // the notes door rests at the foot of the current page, where it is always in reach
        if (linkHeight > 0)
        {
            string note = words["update_notes"] + "  ↗";
            float room = g.MeasureString(note, normal).Width + 6;
            // The link is right-aligned and sits 12 units above the bottom edge, whatever the page
            // drew above it.
            Link(g, note, normal, new RectangleF(right - room, H - 12 - 20, room, 20), dpi, () => NotesRequested?.Invoke());
        }
        // The cursor check runs against the hit areas gathered during this paint.
        Cursor = hits.Any(hit => hit.Area.Contains(pointer)) ? Cursors.Hand : Cursors.Default;
    }
}
}
