/*
 * Extends the launcher's partial Program with four pieces. The account window's statistics loader
 * requests the character profile and monster-kill statistics together, then fills a summary label,
 * a kill list and the paging controls, and sends the user back to sign-in when the service answers
 * 401. A lazily loaded embedded icon is shared by forms and turned into crest bitmaps. A label
 * subclass uses that crest when it paints a heading with letter spacing, a gradient, a diamond
 * mark and a fading rule. Part of the calendar window builds its layout and wires its buttons,
 * timer and zone selector, formats instants in UK or local time, and keeps child widths matched to
 * the window.
 */
using System.Drawing;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Drawing2D = System.Drawing.Drawing2D;

internal static partial class Program
{
    internal sealed partial class AccountWindow : Form
    {
        /// <summary>
        /// Does nothing when no character is chosen or the window is gone; otherwise it shows
        /// loading text, fetches both documents for the current query, kind and page, and replaces
        /// the summary, list and page state from the replies.
        /// </summary>
        private async Task LoadStatistics()
        {
            if (character.Length == 0 || IsDisposed)
            {
                return;
            }

            // Cancelling and replacing the previous token means an older, slower load sees
            // cancellation and drops its result. Linking the new token to lifetime also cancels it
            // when the window's lifetime token is cancelled.
            selection?.Cancel();
            selection?.Dispose();
            selection = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            var token = selection.Token;
            // The name is captured so the later check can drop a reply that arrives after the user
            // has switched characters.
            var name = character;

            kills.Items.Clear();
            summary.Text = words["loading"];
            message.Text = words["loading"];
            // Paging stays disabled until a reply sets page and pages again, so no page change can
            // start mid-load.
            previous.Enabled = next.Enabled = false;

            try
            {
                // Both requests start before either is awaited, so they run concurrently; WhenAll
                // faults if either one fails, and the catch below handles that.
                var profile = api.Character(name, token);
                var monsters = api.Statistics(name, query, kind, page, token);
                await Task.WhenAll(profile, monsters);

                // Stale replies are dropped here, before any control is touched.
                if (token.IsCancellationRequested || IsDisposed || name != character)
                {
                    return;
                }

                var data = await profile;
                var statistics = await monsters;
                var root = data.GetProperty("character");
                // playedSeconds is optional: a missing, non-numeric or non-integer value gives
                // null, and the summary then shows the not_recorded text.
                var seconds = statistics.TryGetProperty("playedSeconds", out var duration)
                    && duration.ValueKind == JsonValueKind.Number
                    && duration.TryGetInt64(out var played)
                        ? played
                        : ((long?)null);
                // Whole hours, then leftover minutes; for example 7384 seconds gives 7384/3600 = 2
                // and 7384%3600/60 = 184/60 = 3, shown as "2h 3m".
                var playtime = seconds.HasValue
                    ? $"{(seconds.GetValueOrDefault() / 3600):N0}h {seconds.GetValueOrDefault() % 3600 / 60:N0}m"
                    : words["not_recorded"];
                summary.Text =
                    $"{root.GetProperty("name").GetString()} · "
                        + $"{words["level"]} {data.GetProperty("level")} · "
                        + $"{root.GetProperty("world").GetString()}\n"
                        + $"{words["playtime"]}: {playtime}\n"
                        + $"{words["monsters_killed"]}: "
                        + $"{statistics.GetProperty("totalKills").GetInt64():N0}";
                // The attribute block is appended only when "stats" is a JSON object; Attribute
                // formats each named entry.
                if (data.TryGetProperty("stats", out var attributes) && attributes.ValueKind == JsonValueKind.Object)
                {
                    summary.Text += "\n"
                        + $"STR {Attribute("STR", attributes)}   DEX {Attribute("DEX", attributes)}   INT {Attribute("INT", attributes)}\n"
                        + $"HP {Attribute("HP", attributes)}/{Attribute("MAXHP", attributes)}   "
                        + $"MP {Attribute("MP", attributes)}/{Attribute("MAXMP", attributes)}";
                }

                foreach (var row in statistics.GetProperty("monsters").EnumerateArray())
                {
                    var item = new ListViewItem(row.GetProperty("name").GetString());
                    item.ToolTipText = item.Text;
                    item.SubItems.Add(row.GetProperty("kills").GetInt64().ToString("N0"));
                    var last = row.GetProperty("lastKilled").GetString();
                    // A JSON null or an unparseable lastKilled shows a dash; parsing follows the
                    // current culture.
                    item.SubItems.Add(last is not null
                        && DateTime.TryParse(last, out var when)
                            ? when.ToShortDateString()
                            : "—");
                    kills.Items.Add(item);
                }

                // Page state comes from the server's reply, not from the request, so a
                // server-adjusted page is what the buttons work from.
                page = statistics.GetProperty("page").GetInt32();
                // Clamping to at least 1 keeps "1/1" for an empty result; for example pages 0
                // becomes 1, and with page 1 both buttons stay disabled.
                pages = Math.Max(1, statistics.GetProperty("pages").GetInt32());
                previous.Enabled = page > 1;
                next.Enabled = page < pages;
                message.Text = $"{words["stats_note"]}  ·  {page}/{pages}"
                    + (kills.Items.Count == 0 ? "\n" + words["no_kills"] : "");
            }
            catch (Exception exception) when (ServiceFailure(exception))
            {
                // A 401 on a still-current load switches to the sign-in view instead of showing
                // the error.
                if (exception is AccountServiceException rejected && rejected.Status == 401
                    && !token.IsCancellationRequested && !IsDisposed)
                {
                    ShowAuthentication(register: false);
                    message.Text = words["session_expired"];
                    return;
                }

                // Other handled failures clear the list only for a load that is still current.
                // Service exceptions show their own message and anything else shows the generic
                // service_error text; exceptions the ServiceFailure filter rejects propagate.
                if (!token.IsCancellationRequested && !IsDisposed)
                {
                    kills.Items.Clear();
                    summary.Text = words["stats_unavailable"];
                    message.Text = exception is AccountServiceException ? exception.Message : words["service_error"];
                }
            }
        }
    }
    internal static class LauncherIcon
    {
        /// <summary>
        /// The icon is built once on first use. A missing resource, or an ArgumentException or
        /// IOException while reading it, yields null, and that null is cached too, so callers must
        /// handle an absent icon.
        /// </summary>
        private static readonly Lazy<Icon> shared = new(() =>
        {
            try
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SomaLauncherIcon");
                return stream is null ? null : new Icon(stream);
            }
            catch (Exception exception) when (exception is ArgumentException or IOException)
            {
                return null;
            }
        });

        /// <summary>
        /// Without an embedded icon, the form keeps whatever icon it already had.
        /// </summary>
        internal static void Apply(Form form)
        {
            if (shared.Value is { } icon)
            {
                form.Icon = icon;
                form.ShowIcon = true;
            }
        }

        /// <summary>
        /// Returns a new bitmap that the caller owns and must dispose, or null when there is no
        /// icon or the requested size is rejected.
        /// </summary>
        internal static Bitmap Crest(int pixels)
        {
            if (shared.Value is not { } icon)
            {
                return null;
            }

            try
            {
                // The Icon(Icon, Size) constructor picks the frame closest to the requested size,
                // and ToBitmap renders it at that size.
                using var crest = new Icon(icon, new Size(pixels, pixels));
                return crest.ToBitmap();
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }

    internal sealed class BrandHeading : Label
    {
        /// <summary>
        /// Cached crest bitmap and the physical pixel size it was built for; the bitmap is rebuilt
        /// only when that size changes.
        /// </summary>
        private Bitmap crest;
        private int crestSize;

        internal BrandHeading()
        {
            BackColor = Color.Transparent;
            UseMnemonic = false;
            AutoSize = false;
            // ResizeRedraw repaints the whole heading on resize, because the rule length depends
            // on width; double buffering avoids flicker from the layered draws.
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Draws or only measures text one character at a time, adding tracking after each glyph.
        /// It returns the right edge of the last glyph; for example two 10-unit glyphs with
        /// tracking 3 from x 0 return 23, and empty text returns x minus tracking.
        /// </summary>
        private static float Spaced(
            Graphics g, string text, Font font, Brush brush, float x, float y, float tracking, bool draw)
        {
            // The shared GenericTypographic instance is cloned so that adding a flag does not
            // change it. MeasureTrailingSpaces gives the lone space in "SOMA REBORN" a width;
            // typographic measuring would otherwise give it none.
            using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            foreach (var ch in text)
            {
                var glyph = ch.ToString();
                var width = g.MeasureString(glyph, font, PointF.Empty, format).Width;
                if (draw)
                {
                    g.DrawString(glyph, font, brush, x, y, format);
                }

                x += width + tracking;
            }

            return x - tracking;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Scaling lets every coordinate below be in 96-DPI logical units; Width and Height are
            // divided back into the same units.
            var dpi = DeviceDpi / 96f;
            g.ScaleTransform(dpi, dpi);
            g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;

            var logical = Width / dpi;
            var height = Height / dpi;
            float textX = 0;
            // Physical size of the 40-unit crest. At 96 DPI this is 40 and a 48-pixel source is
            // used; at 144 DPI it is 60 and a 64-pixel source is used.
            var size = (int)Math.Round(40f * dpi);
            if (crest is null || crestSize != size)
            {
                crest?.Dispose();
                crest = LauncherIcon.Crest(size >= 48 ? 64 : 48);
                crestSize = size;
            }

            if (crest is not null)
            {
                // The crest is vertically centred in the heading and pushes the text 50 units
                // right; without it, text starts at 0.
                g.DrawImage(crest, 0, (height - 40) / 2f, 40, 40);
                textX = 50;
            }

            using var mark = new Font("Georgia", 21, FontStyle.Regular, GraphicsUnit.Pixel);
            using var meta = new Font("Segoe UI", 11, FontStyle.Bold, GraphicsUnit.Pixel);
            // Text top sits one unit below the top of the same 40-unit band the crest occupies.
            var baseline = (height - 40) / 2f + 1;
            using var shadowBrush = new SolidBrush(Color.FromArgb(190, 0, 0, 0));
            // The shadow pass is drawn first, offset 1.5 units, so the gradient pass lands on top
            // of it.
            Spaced(g, "SOMA REBORN", mark, shadowBrush, textX + 1.5f, baseline + 1.5f, 3.2f, true);

            // A 28-unit vertical gradient from light to dark gold spans the glyph height;
            // TileFlipXY mirrors it outside the rectangle, so the text shows no hard seam.
            using var fill = new Drawing2D.LinearGradientBrush(
                new RectangleF(0, baseline - 1, 10, 28),
                Color.FromArgb(0xfa, 0xe8, 0xba),
                Color.FromArgb(0xba, 0x96, 0x56),
                Drawing2D.LinearGradientMode.Vertical)
            {
                WrapMode = Drawing2D.WrapMode.TileFlipXY
            };
            // The returned right edge positions the diamond and the smaller LAUNCHER text after
            // the wordmark.
            var end = Spaced(g, "SOMA REBORN", mark, fill, textX, baseline, 3.2f, true);

            using var crestBrush = new SolidBrush(LauncherWindow.Gold);
            // The diamond is centred 14 units past the wordmark, with corners 4 units from its
            // centre.
            var markX = end + 14;
            var markY = baseline + 13;
            g.FillPolygon(crestBrush, new[]
            {
                new PointF(markX, markY - 4), new PointF(markX + 4, markY),
                new PointF(markX, markY + 4), new PointF(markX - 4, markY)
            });

            using var mutedBrush = new SolidBrush(Color.FromArgb(215, 238, 231, 211));
            // Shadow first again, one unit down and right of the muted text drawn next.
            Spaced(g, "LAUNCHER", meta, shadowBrush, end + 27, baseline + 7.5f, 3.4f, true);
            Spaced(g, "LAUNCHER", meta, mutedBrush, end + 26, baseline + 6.5f, 3.4f, true);

            var ruleY = baseline + 30;
            // The rule sits under the text, is at most 330 units long and is clipped to the
            // control's width; it is skipped when 20 units or less would show.
            var ruleEnd = Math.Min(logical, textX + 330);
            if (ruleEnd > textX + 20)
            {
                // Alpha fades from 210 to 0 along the rule's length.
                using var rule = new Drawing2D.LinearGradientBrush(
                    new RectangleF(textX - 1, ruleY - 1, ruleEnd - textX + 2, 3),
                    Color.FromArgb(210, 203, 178, 126),
                    Color.FromArgb(0, 203, 178, 126),
                    Drawing2D.LinearGradientMode.Horizontal)
                {
                    WrapMode = Drawing2D.WrapMode.TileFlipXY
                };
                using var pen = new Pen(rule, 1.2f);
                g.DrawLine(pen, textX, ruleY, ruleEnd - 1, ruleY);
            }
        }

        /// <summary>
        /// The cached crest was created by Crest, so this control owns it and disposes it here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                crest?.Dispose();
                crest = null;
            }

            base.Dispose(disposing);
        }
    }

    internal sealed partial class CalendarWindow : Form
    {
        private readonly LauncherText words;
        private readonly LauncherAccountClient api;
        private readonly CancellationTokenSource lifetime = new();
        /// <summary>
        /// Every 15 seconds the tick re-renders and then refreshes.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new() { Interval = 15000 };
        private readonly FlowLayoutPanel content = new()
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(18)
        };
        private readonly Label clock = new() { AutoSize = true, UseMnemonic = false, Name = "SomaClock" };
        private readonly Label real = new() { AutoSize = true, UseMnemonic = false };
        private readonly Label monthTitle = new() { AutoSize = true, UseMnemonic = false };
        private readonly Label agenda = new() { AutoSize = true, UseMnemonic = false, Name = "CalendarAgenda" };
        private readonly TableLayoutPanel grid = new()
        {
            ColumnCount = 7,
            RowCount = 7,
            Height = 260,
            Name = "CalendarDays"
        };
        private readonly ComboBox zone = new()
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 200,
            Name = "CalendarZone"
        };
        private readonly Button refresh = Program.LauncherWindow.MakeButton("calendar_refresh");
        private War[] wars = Array.Empty<War>();
        /// <summary>
        /// Date inside the displayed month; the arrow buttons move it with AddMonths, which clamps
        /// the day, so 31 January plus one month becomes the last day of February.
        /// </summary>
        private DateTime month = DateTime.Today;
        private DateTime? selected;
        private bool busy;
        private bool disposed;
        /// <summary>
        /// Re-entrancy guard, because the layout changes in Fit can raise ClientSizeChanged again.
        /// </summary>
        private bool fitting;
        private DateTimeOffset fetched;
        private JsonElement season;
        /// <summary>
        /// Index 1 means local time; any other index, including the default 0, means UK time.
        /// </summary>
        private TimeZoneInfo Zone => zone.SelectedIndex == 1 ? TimeZoneInfo.Local : UK;

        internal CalendarWindow(
            LauncherText words,
            LauncherAccountClient api,
            Action vote)
        {
            this.words = words;
            this.api = api;
            LauncherIcon.Apply(this);
            Text = words["calendar"];
            Name = "LauncherCalendar";
            ClientSize = new Size(800, 760);
            Font = new Font("Segoe UI", 10F);
            BackColor = Program.LauncherWindow.Ink;
            ForeColor = Program.LauncherWindow.Paper;
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            Controls.Add(content);

            clock.Font = new Font(Font.FontFamily, 15, FontStyle.Bold);
            clock.ForeColor = Color.FromArgb(224, 193, 132);
            content.Controls.Add(clock);
            content.Controls.Add(real);
            var zones = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            // The item order has to match Zone: UK at index 0, local at index 1.
            zone.Items.AddRange(new object[] { words["calendar_uk"], words["calendar_local"] });
            zone.SelectedIndex = 0;
            zones.Controls.Add(zone);
            refresh.Text = words["calendar_refresh"];
            refresh.AutoSize = true;
            zones.Controls.Add(refresh);
            var votes = Program.LauncherWindow.MakeButton("calendar_votes");
            votes.Text = words["event_times"];
            votes.AutoSize = true;
            zones.Controls.Add(votes);
            content.Controls.Add(zones);

            var titleRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            // Each tuple holds the button name, the label and a month offset; offset 0 jumps to
            // today's date in the selected zone instead of moving.
            foreach (var (name, text, offset) in new[]
            {
                ("calendar_prev", "←", -1), ("calendar_today", words["calendar_today"], 0),
                ("calendar_next", "→", 1)
            })
            {
                var button = Program.LauncherWindow.MakeButton(name);
                button.Text = text;
                button.AutoSize = true;
                titleRow.Controls.Add(button);
                button.Click += (_, _) =>
                {
                    month = offset == 0 ? TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Zone).Date : month.AddMonths(offset);
                    selected = null;
                    Render();
                };
            }

            titleRow.Controls.Add(monthTitle);
            content.Controls.Add(titleRow);
            // Seven equal percentage columns and rows make up the 7×7 day grid.
            for (var i = 0; i < 7; i++)
            {
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / 7));
                grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / 7));
            }

            content.Controls.Add(grid);
            content.Controls.Add(agenda);
            var note = new Label { AutoSize = true, UseMnemonic = false, Text = words["calendar_note"] };
            content.Controls.Add(note);

            // Refits whenever the scrolling area resizes; the fitting flag stops the recursion
            // this could cause.
            content.ClientSizeChanged += (_, _) => Fit();
            zone.SelectedIndexChanged += (_, _) =>
            {
                selected = null;
                Render();
            };
            refresh.Click += async (_, _) => await RefreshCalendar();
            votes.Click += (_, _) => vote();
            timer.Tick += async (_, _) =>
            {
                Render();
                await RefreshCalendar();
            };
            // The timer and the first refresh start only once the window is shown and sized to the
            // screen, so no tick runs before the window is visible.
            Shown += async (_, _) =>
            {
                Program.LauncherWindow.FitScreen(this);
                Fit();
                timer.Start();
                await RefreshCalendar();
            };
            // Stopping the timer and cancelling lifetime on close halts periodic work and gives
            // requests passed that token a cancelled token.
            FormClosing += (_, _) =>
            {
                timer.Stop();
                lifetime.Cancel();
            };
            // Fitting and rendering in the constructor means the window has a layout before Shown.
            Fit();
            Render();
        }

        /// <summary>
        /// Formats an instant in the selected zone using invariant culture. UK times get BST or
        /// GMT, depending on whether that instant falls in UK daylight saving; local times get the
        /// translated local label instead.
        /// </summary>
        private string When(DateTimeOffset value)
        {
            var local = TimeZoneInfo.ConvertTime(value, Zone);
            return local.ToString("ddd d MMM yyyy, HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                + (Zone == UK ? (UK.IsDaylightSavingTime(value) ? " BST" : " GMT") : " " + words["calendar_local"]);
        }

        /// <summary>
        /// Calendar date of an instant in the selected zone; for example 23:30 UTC in summer is the
        /// next day in the UK, which runs one hour ahead then.
        /// </summary>
        private DateTime Day(DateTimeOffset value) => TimeZoneInfo.ConvertTime(value, Zone).Date;

        private void Fit()
        {
            if (fitting) return;
            fitting = true;
            try
            {
                content.SuspendLayout();
                content.AutoScroll = false;
                // Usable width is the client width minus padding, scrollbar and 8, but never below
                // 230; an 800-wide client with a 17-pixel scrollbar gives 800 − 36 − 17 − 8 = 739.
                var width = Math.Max(230, ClientSize.Width - content.Padding.Horizontal
                    - SystemInformation.VerticalScrollBarWidth - 8);
                grid.Width = width;
                // A maximum height of 0 leaves height unlimited, so labels wrap at the width
                // instead of widening the page.
                foreach (var label in content.Controls.OfType<Label>())
                    label.MaximumSize = new Size(width, 0);
                foreach (var row in content.Controls.OfType<FlowLayoutPanel>())
                { row.MaximumSize = new Size(width, 0); row.MinimumSize = new Size(width, 0); row.Width = width; }

                // Auto-scroll is off while sizes change and is restored before layout resumes, so
                // scrollbars are recalculated once from the final sizes.
                content.AutoScroll = true;
                content.ResumeLayout(true);
            }
            finally
            {
                fitting = false;
            }
        }
    }
}
