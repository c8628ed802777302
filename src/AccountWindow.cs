/*
 * Builds the account window's character screen. It shows a header with a sign-out button, a
 * scrolling list of character cards, and a monster-kill table with a search box, a kind filter and
 * previous/next paging. The handlers write the shared fields query, kind, page and character and
 * then await LoadStatistics. After the cards are laid out, portraits are fetched one at a time. If
 * no character is selected yet, the first one is selected. Dispose cancels the lifetime token,
 * frees the fetched bitmaps and disposes the API client unless keepSession is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static partial class Program
{
    internal sealed partial class AccountWindow : Form
    {
        private async Task ShowCharacters()
        {
            Clear();
            Label(words["your_characters"] + " · " + api.AccountName, 25, 16, 650, 50, 19).ForeColor = LauncherWindow.Gold;
            var logout = Button("signout", 695, 20, 180);
            // A process launched for one explicit account cannot safely switch identities.
            // Pressing Sign out would close the whole launcher instead of returning to login.
            logout.Enabled = lockedAccount.Length == 0;
            // The button is disabled first so repeated clicks cannot start a second logout.
            // Failures accepted by ServiceFailure are swallowed, so Close still runs.
            logout.Click += async (_, __) =>
            {
                logout.Enabled = false;
                try { await api.Logout(lifetime.Token); }
                catch (Exception ex) when (ServiceFailure(ex))
                {
                }
                Close();
            };
            Label(words["account_private"], 25, 67, 850, 43, 10);
            // Copied into an array because the roster is used three times: the empty check, the
            // card loop and the default selection of roster[0].
            var roster = api.Session.GetProperty("characters").EnumerateArray().ToArray();
            var characters = new FlowLayoutPanel
            {
                Name = "characters",
                Bounds = new Rectangle(25, 112, 222, 446),
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
            };
            Controls.Add(characters);
            summary = Label(words["select_character"], 270, 112, 605, 122, 11);
            var search = new TextBox { Name = "monsterSearch", PlaceholderText = words["search_monsters"], Bounds = new Rectangle(270, 242, 280, 30), MaxLength = 80 };
            Controls.Add(search);
            var filter = new ComboBox
            {
                Name = "monsterKind",
                DropDownStyle = ComboBoxStyle.DropDownList,
                Bounds = new Rectangle(562, 242, 170, 30),
            };
            filter.Items.AddRange([words["all_monsters"], words["normal"], words["mini_boss"], words["boss"]]);
            filter.SelectedIndex = 0;
            Controls.Add(filter);
            var apply = Button("filter", 744, 240, 131);
            // The filter index picks the kind string by position, so this array must stay in the
            // same order as the items added above. Page returns to 1 because the result set
            // changes.
            apply.Click += async (_, __) => { query = search.Text; kind = new[] { "all", "normal", "mini-boss", "boss" }[filter.SelectedIndex]; page = 1; await LoadStatistics(); };
            // Enter applies only the search text and keeps the current kind. SuppressKeyPress
            // stops the key from reaching the text box.
            search.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; query = search.Text; page = 1; await LoadStatistics(); } };
            kills = new ListView { Name = "monsterKills", Bounds = new Rectangle(270, 288, 605, 219), View = View.Details, FullRowSelect = true, GridLines = false, HideSelection = false, BackColor = LauncherWindow.Ink, ForeColor = LauncherWindow.Paper, ShowItemToolTips = true };
            kills.Columns.Add(words["monster"], 310); kills.Columns.Add(words["kills"], 85); kills.Columns.Add(words["last_hunted"], 180);
            Controls.Add(kills);
            previous = Button("previous", 270, 522, 135); next = Button("next", 420, 522, 135);
            // Paging is clamped to 1..pages, so clicks at either end do nothing.
            previous.Click += async (_, __) => { if (page > 1) { page--; await LoadStatistics(); } };
            next.Click += async (_, __) => { if (page < pages) { page++; await LoadStatistics(); } };
            message = Label(words["loading"], 25, 575, 850, 54, 10);

            // With an empty roster, the method returns before portrait loading and default
            // selection, so character stays empty.
            if (roster.Length == 0) { message.Text = words["empty_account"]; FitControls(); return; }
            var portraits = new List<(string Id, PictureBox Picture)>();
            foreach (var entry in roster)
            {
                var id = entry.GetProperty("id").GetString()!;
                var row = new Panel
                {
                    Name = "character_" + id,
                    Size = new Size(196, 205),
                    Margin = new Padding(0, 0, 0, 12),
                    BackColor = Color.FromArgb(30, 34, 36),
                };
                var portrait = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(15, 5, 166, 142) };
                row.Controls.Add(portrait);
                var button = LauncherWindow.MakeButton("select_" + id);
                button.Text = entry.GetProperty("name").GetString()!;
                button.SetBounds(10, 155, 176, 36);
                button.Click += async (_, __) => await SelectCharacter(id);
                row.Controls.Add(button);
                characters.Controls.Add(row);
                portraits.Add((id, portrait));
            }
            // Layout happens before any network wait, so the cards appear without portraits first.
            FitControls();
            // Portraits are fetched one after another, and each await finishes before the next
            // request starts.
            foreach (var portrait in portraits)
            {
                try
                {
                    using var stream = new MemoryStream(await api.Portrait(portrait.Id, lifetime.Token));
                    using var image = Image.FromStream(stream);
                    // Image.FromStream needs its stream to stay open for the image's lifetime.
                    // Copying into a new Bitmap lets both the stream and the decoded image be
                    // disposed here.
                    var loaded = new Bitmap(image);
                    // The images list owns every loaded bitmap, and Dispose frees them.
                    images.Add(loaded);
                    // The window can close during the await, which disposes the picture box.
                    if (!portrait.Picture.IsDisposed) portrait.Picture.Image = loaded;
                }
                catch (Exception ex) when (ServiceFailure(ex) || ex is ArgumentException)
                {
                    // A failed portrait is skipped. Once the lifetime is cancelled, the loop stops
                    // and no default character is selected.
                    if (lifetime.IsCancellationRequested) return;
                }
            }
            // This runs only after all portraits, and only when no character was chosen in the
            // meantime.
            if (character.Length == 0) await SelectCharacter(roster[0].GetProperty("id").GetString()!);
        }

        /// <summary>
        /// Each new character starts its statistics at page 1.
        /// </summary>
        private async Task SelectCharacter(string id) { character = id; page = 1; await LoadStatistics(); }

        protected override void Dispose(bool disposing)
        {
            // The resourcesDisposed flag makes a second Dispose call skip the cleanup.
            if (disposing && !resourcesDisposed)
            {
                resourcesDisposed = true; lifetime.Cancel(); selection?.Cancel(); selection?.Dispose(); lifetime.Dispose();
                // When keepSession is set, the API client and its session outlive this window.
                if (!keepSession) api.Dispose();
                foreach (var image in images) image.Dispose();
                images.Clear();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only JSON numbers are formatted, with up to two decimals: 3.14159 gives "3.14" and 2.0
        /// gives "2". Missing or non-numeric keys give "—".
        /// </summary>
        internal static string Attribute(string key, JsonElement attributes) { return attributes.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d.ToString("0.##") : "—"; }
    }
}
