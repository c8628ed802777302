/*
 * Paints the today, news and account panels of a Windows Forms control. Each paint method stacks
 * its sections downward through a shared y cursor passed by reference, and stops or drops sections
 * when the control's height H runs out. The mouse overrides record the pointer, trigger repaints
 * and, on a left click, run the action paired with the first rectangle in hits that contains the
 * click. The closing records describe an online channel: a build and release, its validity window,
 * and a full and a patch artifact, each with a byte size, a SHA-256 string and chunk entries.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Win32;

internal static partial class Program {
    internal sealed partial class TodayView : Control {
        /// <summary>
        /// Blue tint for the human side, used in handicap rows, the seal result when Winner is 0,
        /// the left part of the result track and boost text.
        /// </summary>
        private static readonly Color Human = Color.FromArgb(126, 190, 244);
        private static readonly Color Devil = Color.FromArgb(239, 139, 146);
        private static readonly Color Live = Color.FromArgb(240, 120, 96);

        /// <summary>
        /// Draws up to three blocks (battles, handicap, last seals with boosts) and advances y past
        /// what it drew. It sets linkHeight to 0 when the caller's link will not fit, so the caller
        /// learns the link was dropped.
        /// </summary>
        private void PaintToday(Graphics g, float m, float inner, ref float y,
            float H, DateTimeOffset now, bool pulse, Font label, Font body, Font small,
            Font chipFont, Color paper, Color soft, ref float linkHeight) {
            TodaySnapshot snap = snapshot;
            if (snap is null || !snap.HasContent) {
                // The unavailable message shows when there is no snapshot or the snapshot is not
                // flagged offline. An offline snapshot draws nothing at all.
                if (snap?.Online != false)
                    Wrap(g, words["today_unavailable"], body, soft, m, y + 4, inner, 60);
                return;
            }
            bool handicap = (snap.WotwHuman is not null && snap.WotwDevil is not null)
                            || (snap.SealsHuman is not null && snap.SealsDevil is not null);
            // A 22-unit section header plus 26 per war row, so three wars need 22 + 78 = 100.
            float battles = snap.Wars.Length > 0 ? 22 + snap.Wars.Length * 26 : 0;
            // A header plus 31 per row, matching HandicapRow's advance, so both rows give 22 + 31
            // + 31 = 84.
            float handicapHeight = handicap
                ? 22 + (snap.WotwHuman is not null ? 31 : 0)
                  + (snap.SealsHuman is not null ? 31 : 0) : 0;
            bool drops = snap.Last is not null || snap.Boosts.Length > 0;
            float dropsHeight = drops
                ? 22 + (snap.Last is not null ? 32 : 0)
                     + (snap.Boosts.Length > 0 ? 20 : 0) : 0;
            // The 10s match the spacing added before the handicap and drops blocks when they are
            // drawn.
            float total = battles + handicapHeight + dropsHeight + linkHeight
                          + (handicap ? 10 : 0) + (drops ? 10 : 0);
            // Blocks are shed in priority order: the link first, then drops, then handicap.
            // Battles are never shed, so they can still overflow H - 8 on their own.
            if (y + total > H - 8) {
                total -= linkHeight;
                linkHeight = 0;
            }
            if (y + total > H - 8 && drops) {
                total -= dropsHeight + 10;
                drops = false;
            }
            if (y + total > H - 8 && handicap) {
                total -= handicapHeight + 10;
                handicap = false;
            }

            if (snap.Wars.Length > 0) {
                Section(g, words["next_battles"], label, m, y, inner);
                y += 22;
                bool first = true;
                foreach (TodayWar war in snap.Wars) {
                    RectangleF row = new(m - 6, y, inner + 12, 24);
                    // Only the upcoming (first) war or a live war gets a tinted row background. A
                    // live row is more opaque and uses the Live colour.
                    if (first || war.Active)
                        using (GraphicsPath p = Round(row, 5))
                        using (SolidBrush b = new(Color.FromArgb(war.Active ? 44 : 24,
                                   war.Active ? Live : LauncherWindow.Gold)))
                            g.FillPath(b, p);
                    // A live war shows the live label; otherwise the chip counts down to war.Next
                    // from the same now used for the whole paint.
                    string chip = war.Active ? words["live_now"] : TimeLeft(war.Next - now);
                    float chipWidth = g.MeasureString(chip, chipFont).Width + 14;
                    // The chip is right-aligned to the panel's inner edge, and its width follows
                    // the measured text plus 14 of padding.
                    RectangleF chipBox = new(m + inner - chipWidth, y + 3, chipWidth, 18);
                    using (GraphicsPath p = Round(chipBox, 9))
                    using (SolidBrush b = new(war.Active
                               ? Color.FromArgb(pulse ? 235 : 170, Live)
                               : Color.FromArgb(first ? 120 : 60, LauncherWindow.Gold)))
                        g.FillPath(b, p);
                    Write(g, chip, chipFont,
                        war.Active ? Color.FromArgb(24, 16, 14) : paper,
                        chipBox, StringAlignment.Center);
                    // Live wars have no date, so whenWidth stays 0 and the name may extend up to
                    // the chip.
                    string when = war.Active ? "" : war.Next.ToLocalTime().ToString("ddd d MMM · HH:mm", Culture);
                    float whenWidth = war.Active ? 0
                        : g.MeasureString(when, small).Width + 6;
                    float labelRight = chipBox.X - 8;
                    if (!war.Active)
                        Write(g, when, small, soft,
                            new RectangleF(labelRight - whenWidth, y, whenWidth, 24),
                            StringAlignment.Far);
                    Gem(g, war.Active ? Live : LauncherWindow.Gold, m + 5, y + 12);
                    // The name takes the space between the gem and the date. Math.Max keeps it at
                    // least 40 wide even when a long date and chip leave less.
                    Write(g, EventName(war.Event), body, paper,
                        new RectangleF(m + 16, y, Math.Max(40, labelRight - whenWidth - m - 20), 24),
                        StringAlignment.Near);
                    y += 26;
                    first = false;
                }
            }

            if (handicap) {
                y += 10;
                Section(g, words["handicap_title"], label, m, y, inner);
                y += 22;
                // Each row needs both of its values; the handicap flag only guarantees that at
                // least one pair exists.
                if (snap.WotwHuman is int wH && snap.WotwDevil is int wD)
                    HandicapRow(g, 3, wH, wD, m, inner, ref y, body, small, paper);
                if (snap.SealsHuman is int sH && snap.SealsDevil is int sD)
                    HandicapRow(g, 4, sH, sD, m, inner, ref y, body, small, paper);
            }

            if (drops) {
                y += 10;
                Section(g, words["last_seals"], label, m, y, inner);
                y += 22;
                if (snap.Last is { } last) {
                    // Winner 0 tints the result human and 10 tints it devil; any other value uses
                    // the plain paper colour.
                    Color tint = last.Winner == 0 ? Human : last.Winner == 10 ? Devil : paper;
                    // The left 58% holds the result and date, and the right 42% holds the two
                    // totals, right-aligned.
                    Write(g, $"{Result(last)} · {last.At.ToLocalTime().ToString("d MMM", Culture)}", body, tint,
                        new RectangleF(m, y, inner * 0.58f, 20), StringAlignment.Near);
                    Write(g, $"{last.Human.ToString("N0", Culture)}  –  {last.Devil.ToString("N0", Culture)}", small, soft,
                        new RectangleF(m + inner * 0.58f, y, inner * 0.42f, 20),
                        StringAlignment.Far);
                    // Math.Max avoids dividing by zero when both totals are 0; the ratio is then 0
                    // and is clamped to 0.04.
                    float both = Math.Max(1, last.Human + last.Devil);
                    // For example, Human 300 and Devil 100 give 0.75. The clamp keeps at least 4%
                    // of each colour visible even in a total win.
                    float ratio = Math.Clamp(last.Human / both, 0.04f, 0.96f);
                    RectangleF track = new(m, y + 23, inner, 6);
                    using (GraphicsPath p = Round(track, 3)) {
                        GraphicsState state = g.Save();
                        // Clipping to the rounded path gives the two plain rectangles rounded
                        // ends. The graphics state is restored afterwards so later drawing is not
                        // clipped.
                        g.SetClip(p, CombineMode.Intersect);
                        using (SolidBrush b = new(Human))
                            g.FillRectangle(b, track.X, track.Y, track.Width * ratio, track.Height);
                        using (SolidBrush b = new(Devil))
                            g.FillRectangle(b, track.X + track.Width * ratio + 1,
                                track.Y, track.Width * (1 - ratio), track.Height);
                        g.Restore(state);
                    }
                    y += 32;
                }
                if (snap.Boosts.Length > 0) {
                    // Builds one line such as the bonus label, then "human +12.5% until …" entries
                    // joined by dots. The 0.# format drops a trailing .0 from whole percentages.
                    string boosts = words["drop_bonus"] + "  " + string.Join("  ·  ",
                        snap.Boosts.Select(b =>
                            $"{words[b.World == 0 ? "human" : "devil"]} "
                            + $"+{b.Points.ToString("0.#", Culture)}% "
                            + string.Format(words["until"],
                                b.Ends.ToLocalTime().ToString("d MMM", Culture))));
                    Write(g, boosts, small, soft,
                        new RectangleF(m, y, inner, 20), StringAlignment.Near);
                    y += 20;
                }
            }
        }

        /// <summary>
        /// Lays out one handicap row: a 40% name column and then two bars separated by a 12-unit
        /// gap. With inner 300, col is 120 and each bar is (300 - 120 - 12) / 2 = 84, so the devil
        /// bar starts at m + 216.
        /// </summary>
        private void HandicapRow(Graphics g, int number, int human, int devil, float m,
            float inner, ref float y, Font body, Font small, Color paper) {
            float col = inner * 0.4f;
            float bar = (inner - col - 12) / 2;
            Write(g, EventName(number), body, paper, new RectangleF(m, y, col, 26), StringAlignment.Near);
            (int Side, int Value, Color Tint, string Name)[] parts = new[] {
                (0, human, Human, words["human"]),
                (1, devil, Devil, words["devil"]),
            };
            foreach ((int side, int value, Color tint, string who) in parts) {
                float x = m + col + side * (bar + 12);
                Write(g, $"{who} {value}%", small, tint,
                    new RectangleF(x, y, bar, 17), StringAlignment.Near);
                // The percentage is turned into a 0–1 fill fraction for Bar.
                Bar(g, new RectangleF(x + 1, y + 20, bar - 2, 5), value / 100f, tint);
            }
            // This must stay equal to the 31 per row that PaintToday reserves when it sizes the
            // handicap block.
            y += 31;
        }

        /// <summary>
        /// Draws the Soma clock block if a clock exists, then the news lines, stopping once a line
        /// would cross 40 units above H.
        /// </summary>
        private void PaintNews(Graphics g, float m, float inner, ref float y, float H,
            DateTimeOffset now, Font label, Font body, Font small, Color paper, Color soft) {
            if (clock is not null) {
                Section(g, words["soma_now"], label, m, y, inner);
                y += 22;
                Write(g, SomaDate(clock), body, paper,
                    new RectangleF(m, y, inner, 22), StringAlignment.Near);
                y += 22;
                // The next-season hint appears only while that moment is still ahead. The y += 30
                // below runs regardless, keeping the news in the same place.
                if (clock.NextAt > now) {
                    Write(g, string.Format(words["season_next"],
                            words["season_" + clock.NextSeason],
                            clock.NextAt.ToLocalTime().ToString("ddd d MMM", Culture)),
                        small, soft, new RectangleF(m, y, inner, 20), StringAlignment.Near);
                }
                y += 30;
            }
            // A null news object and an empty list both lead to the no-news message, so news is
            // non-null whenever the header below reads news.Build.
            string[] lines = news?.Lines(words.Language) ?? Array.Empty<string>();
            if (lines.Length == 0) {
                Wrap(g, words["news_none"], small, soft, m, y + 2, inner, 40);
                return;
            }
            Section(g, string.Format(words["whats_new"], news.Build), label, m, y, inner);
            y += 24;
            foreach (string line in lines) {
                // Stops before a line whose first 20 units would reach the bottom margin. The Wrap
                // height is also capped by the remaining space.
                if (y + 20 > H - 40) break;
                Gem(g, LauncherWindow.Gold, m + 5, y + 10);
                // Wrap's return value is used as the height drawn, plus 6 of spacing.
                y += Wrap(g, line, body, paper, m + 16, y, inner - 16,
                    Math.Min(40, H - 40 - y)) + 6;
            }
        }

        /// <summary>
        /// When signed out, draws a prompt and a sign-in link. Otherwise it lists the account's
        /// character cards and, if there is room, the vote status with a link.
        /// </summary>
        private void PaintYou(Graphics g, float m, float inner, ref float y, float H,
            float scale, Font label, Font body, Font small, Color paper, Color soft) {
            if (you is null) {
                y += 4;
                y += Wrap(g, words["you_signin"], body, soft, m, y, inner, 64) + 10;
                string text = words["you_signin_link"] + "  ↗";
                float width = g.MeasureString(text, body).Width + 6;
                Link(g, text, body, new RectangleF(m, y, width, 22), scale,
                    () => SignInRequested?.Invoke());
                return;
            }
            Section(g, words["your_characters"].ToUpper(Culture) + " · " + you.Account,
                label, m, y, inner);
            y += 26;
            if (you.Cards.Length == 0) {
                y += Wrap(g, words["empty_account"], small, soft, m, y, inner, 44) + 8;
            }
            // When votes exist, 104 units are kept free at the bottom so the cards loop leaves
            // room for the votes block; otherwise 44.
            float reserve = you.Votes is null ? 44 : 104;
            foreach (YouCard card in you.Cards) {
                if (y + 40 > H - reserve) break;
                RectangleF portrait = new(m, y, 36, 36);
                using (SolidBrush b = new(Color.FromArgb(150, 10, 12, 13)))
                    g.FillRectangle(b, portrait);
                // Crops a centred square from the portrait, biased toward the top. A 40×60 image
                // gives side 40 and crop y = (60 - 40) / 4 = 5.
                if (card.Portrait is { Width: > 0, Height: > 0 } p) {
                    float side = Math.Min(p.Width, p.Height);
                    RectangleF crop = new((p.Width - side) / 2,
                        Math.Max(0, (p.Height - side) / 4), side, side);
                    // The interpolation mode is set only for the portrait and then put back, so
                    // later drawing keeps the caller's mode.
                    InterpolationMode mode = g.InterpolationMode;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(p, portrait, crop, GraphicsUnit.Pixel);
                    g.InterpolationMode = mode;
                } else {
                    Gem(g, Color.FromArgb(150, LauncherWindow.Gold),
                        portrait.X + 18, portrait.Y + 18);
                }
                using (Pen pen = new(Color.FromArgb(140, 203, 178, 126)))
                    g.DrawRectangle(pen, portrait.X, portrait.Y, portrait.Width, portrait.Height);
                Write(g, card.Name, body, paper,
                    new RectangleF(m + 46, y - 1, inner - 46, 20), StringAlignment.Near);
                if (card.Detail.Length > 0)
                    Write(g, card.Detail, small, soft,
                        new RectangleF(m + 46, y + 17, inner - 46, 18), StringAlignment.Near);
                y += 44;
            }
            YouVotes votes = you.Votes;
            // The votes block is drawn only if 52 units fit above H - 36; it is otherwise skipped
            // silently.
            if (votes is not null && y + 52 <= H - 36) {
                y += 4;
                Section(g, words["votes_title"], label, m, y, inner);
                y += 22;
                string link = words["votes_link"] + "  ↗";
                float width = g.MeasureString(link, small).Width + 6;
                Write(g, string.Format(words["votes_state"], votes.Voted, votes.Open,
                        votes.Closes.ToLocalTime().ToString("ddd d MMM · HH:mm", Culture)),
                    small, votes.Voted < votes.Open ? paper : soft,
                    new RectangleF(m, y, inner - width - 8, 22), StringAlignment.Near);
                Link(g, link, small, new RectangleF(m + inner - width, y, width, 22),
                    scale, () => VoteRequested?.Invoke());
                y += 24;
            }
        }

        /// <summary>
        /// Each move stores the pointer and repaints, so hover effects follow the mouse.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) {
            pointer = e.Location;
            Invalidate();
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e) {
            // An off-control point clears any hover state on the next paint.
            pointer = new Point(-1, -1);
            Cursor = Cursors.Default;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e) {
            if (e.Button == MouseButtons.Left)
                foreach ((RectangleF box, Action open) in hits.ToArray())
                    if (box.Contains(e.Location)) {
                        open();
                        break;
                    }
            base.OnMouseClick(e);
        }

        protected override void OnLocationChanged(EventArgs e) {
            Invalidate();
            base.OnLocationChanged(e);
        }

        /// <summary>
        /// The backdrop is disposed only when disposing from code, and it is nulled so later use
        /// sees no image.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                backdrop?.Dispose();
                backdrop = null;
            }
            base.Dispose(disposing);
        }
    }
    /// <summary>
    /// One piece of an artifact: a relative path, its size and its SHA-256 string.
    /// </summary>
    private sealed record OnlineChunk(string Path, long Bytes, string Sha256);
    /// <summary>
    /// The whole artifact's size and hash, together with the chunks it is delivered in.
    /// </summary>
    private sealed record OnlineArtifact(long Bytes, string Sha256, OnlineChunk[] Chunks);
    private sealed partial record OnlineChannel(
        int Format,
        int Build,
        string Release,
        string[] FromReleases,
        DateTimeOffset IssuedUtc,
        DateTimeOffset ExpiresUtc,
        OnlineArtifact Full,
        OnlineArtifact Patch);
}
