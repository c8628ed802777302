/*
 * Draws the window's cached background scene with drifting embers on top, and advances that
 * animation along with other per-tick effects. It also builds the settings dialog, which reads and
 * writes one profile's saved preferences, and keeps a Today panel filled from service reads.
 * Animate moves the embers and invalidates their old and new boxes, and PaintScene redraws only
 * the clipped region. Embers are drawn only inside the window's own paint message, which WndProc
 * marks with selfPaint. RefreshToday runs its reads in parallel, then ShowPanel chooses between
 * the Today view and the plain news labels and updates the play button.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using System.Drawing.Drawing2D;

internal static partial class Program
{
    internal sealed partial class LauncherWindow : Form
    {
        /// <summary>
        /// Ember positions are fractions of the client width and of the art height above the
        /// footer, so they follow resizes without being recomputed.
        /// </summary>
        void PaintScene(PaintEventArgs e)
        {
            // There is nothing to paint when the client area has no width or height.
            if (ClientSize.Width < 1 || ClientSize.Height < 1) return;
            EnsureScene();
            // The same rectangle serves as source and destination, so the scene bitmap is copied
            // pixel for pixel, limited to the invalid part of the client area.
            var clip = Rectangle.Intersect(e.ClipRectangle, ClientRectangle);
            if (scene is null || clip.Width < 1 || clip.Height < 1) return;
            e.Graphics.DrawImage(scene, clip, clip, GraphicsUnit.Pixel);
            // Other paint paths get only the scene. Embers are also hidden while Animate has
            // turned them off because a game is running.
            if (!selfPaint || !embersShown) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            int width = ClientSize.Width;
            int height = ArtHeight();
            for (int index = 0; index < embers.Length; index++)
            {
                var ember = embers[index];
                var box = EmberBox(ember, width, height);
                // Animate invalidates each ember's old and new box, so embers outside the clip are
                // unchanged and can be skipped.
                if (!box.IntersectsWith(clip)) continue;
                // Fades in between 1.02 and 0.94 and fades out as Y rises from 0.4 to 0.1. At Y =
                // 0.25, life = 0.5; at Y = 1.0, life = 0.25. New embers start at Y 1.0 to 1.04, so
                // they appear gradually.
                float life = Math.Clamp((ember.Y - 0.1f) / 0.3f, 0f, 1f) * Math.Clamp((1.02f - ember.Y) / 0.08f, 0f, 1f);
                // Flicker ranges from 0.24 to 1.0. Adding the index keeps embers with similar
                // phases out of step.
                float flicker = 0.62f + 0.38f * (float)Math.Sin(ember.Phase * 4.3f + index);
                float alpha = life * flicker;
                // At an alpha of 0.02 the glow alpha would be (int)(46 * 0.02) = 0, so such embers
                // are skipped.
                if (alpha <= 0.02f) continue;
                // Size is in 96-DPI units. At 144 DPI a size of 2 gives a radius of 3 pixels.
                float radius = ember.Size * DeviceDpi / 96f;
                float centerX = box.X + box.Width / 2f;
                float centerY = box.Y + box.Height / 2f;
                // The faint outer glow is 2.6 radii wide, which is the extent EmberBox reserves,
                // plus its margin.
                using var glow = new SolidBrush(Color.FromArgb((int)(46 * alpha), 255, 128, 48));
                e.Graphics.FillEllipse(glow, centerX - radius * 2.6f, centerY - radius * 2.6f, radius * 5.2f, radius * 5.2f);
                using var core = new SolidBrush(Color.FromArgb((int)(215 * alpha), 255, 188, 96));
                e.Graphics.FillEllipse(core, centerX - radius, centerY - radius, radius * 2f, radius * 2f);
            }
        }

        /// <summary>
        /// The art area ends at the footer panel's top. If that top is 0 or less, the full client
        /// height is used.
        /// </summary>
        int ArtHeight() => footerPanel.Top > 0 ? footerPanel.Top : ClientSize.Height;

        /// <summary>
        /// With anywhere, Y is spread over 0.1 to 1.0 to fill the scene at once. Otherwise the
        /// ember starts at Y 1.0 to 1.04, where its life is near 0, so it fades in. Speed is 0.03
        /// to 0.085 art heights per second, so a climb from 1.0 to 0.08 takes about 11 to 31
        /// seconds.
        /// </summary>
        Ember NewEmber(bool anywhere) => new()
        {
            X = 0.4f + (float)dice.NextDouble() * 0.6f,
            Y = anywhere ? 0.1f + (float)dice.NextDouble() * 0.9f : 1f + (float)dice.NextDouble() * 0.04f,
            Speed = 0.03f + (float)dice.NextDouble() * 0.055f,
            Size = 1.1f + (float)dice.NextDouble() * 1.7f,
            Phase = (float)dice.NextDouble() * 10f,
            Sway = 0.5f + (float)dice.NextDouble() * 1.1f
        };

        /// <summary>
        /// The box must hold the whole glow ellipse: Size * 2.6 plus a 2-pixel margin, scaled by
        /// DPI, with X swaying by up to 1.2 percent of the width. Floor and Ceiling round outward.
        /// For example, Size 2 at 96 DPI gives radius 7.2, and a centre of (500, 300) gives the box
        /// (492, 292) to (508, 308).
        /// </summary>
        Rectangle EmberBox(Ember ember, int width, int height)
        {
            float radius = (ember.Size * 2.6f + 2f) * DeviceDpi / 96f;
            float centerX = (ember.X + (float)Math.Sin(ember.Phase * ember.Sway) * 0.012f) * width;
            float centerY = ember.Y * height;
            return Rectangle.FromLTRB(
                (int)Math.Floor(centerX - radius),
                (int)Math.Floor(centerY - radius),
                (int)Math.Ceiling(centerX + radius),
                (int)Math.Ceiling(centerY + radius));
        }

        /// <summary>
        /// Each call first fades the window in. After that it advances bar, the play button's glow
        /// and the embers by the real seconds since the last processed call.
        /// </summary>
        void Animate()
        {
            if (IsDisposed) return;
            long now = Environment.TickCount64;
            if (Opacity < 1)
            {
                // Opacity rises 0.16 per call, so it goes from 0 to 1 in seven calls. Resetting
                // fxLast keeps the fade time out of the first animation delta.
                Opacity = Math.Min(1, Opacity + 0.16);
                fxLast = now;
                return;
            }
            // The timestamp is kept current while hidden or minimized, so the window does not jump
            // ahead when it returns.
            if (!Visible || WindowState == FormWindowState.Minimized) { fxLast = now; return; }
            // While another window is active, only every fifth call goes on. Delta still covers
            // the whole gap, so motion speed holds while the redraw work drops.
            if (ActiveForm != this && ++fxFrame % 5 != 0) return;
            // A 600 ms stall advances the animation as if 250 ms had passed, so embers cannot leap
            // across the scene.
            float delta = Math.Clamp((now - fxLast) / 1000f, 0f, 0.25f);
            fxLast = now;
            bar.Advance(delta);
            if (play.Glow)
            {
                // The glow phase wraps in 0 to 1 and completes a cycle about every 1.8 seconds.
                play.Phase = (play.Phase + delta * 0.55f) % 1f;
                play.Invalidate();
            }
            // While a game runs, one full invalidate erases the embers and the loop below is
            // skipped, so they freeze and stop costing repaints.
            bool running = GameRunning(WindowSlot.First) || GameRunning(WindowSlot.Second);
            if (running)
            {
                if (embersShown)
                {
                    embersShown = false;
                    Invalidate(false);
                }
                return;
            }
            embersShown = true;
            int width = ClientSize.Width;
            int height = ArtHeight();
            for (int index = 0; index < embers.Length; index++)
            {
                // Invalidating before and after the move repaints both the vacated pixels and the
                // new position.
                Invalidate(EmberBox(embers[index], width, height), false);
                embers[index].Y -= embers[index].Speed * delta;
                embers[index].Phase += delta;
                // Below Y 0.1 an ember's life is already 0, so replacing it at 0.08 is invisible.
                // The replacement starts at the bottom.
                if (embers[index].Y < 0.08f) embers[index] = NewEmber(false);
                Invalidate(EmberBox(embers[index], width, height), false);
            }
        }
        /// <summary>
        /// 0x000F is WM_PAINT. selfPaint lets PaintScene know it runs inside the window's own
        /// paint, and finally clears the flag even if painting throws.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg != 0x000F) base.WndProc(ref m);
            else { selfPaint = true; try { base.WndProc(ref m); } finally { selfPaint = false; } }
        }

        /// <summary>
        /// Builds a modal dialog from the preferences of the selected profile, where index 1 picks
        /// the second profile. Values are written back only in the Save handler, and I/O or access
        /// errors while reading end in the save_error message.
        /// </summary>
        void OpenSettings()
        {
            try
            {
                var second = profile.SelectedIndex == 1;
                var saved = preferences(second);
                using var dialog = Dialog($"{words["settings"]} · {profile.Text}", 590, 674);
                dialog.Name = "LauncherSettings";
                dialog.Controls.Add(LabelAt(words["profile_help"], 24, 18, 542, 35, 10f, Gold));
                int y = 58;
                // IndexOf gives -1 when the normalized saved mode is not in Modes, and both
                // handlers read -1 as automatic.
                var renderer = Choice("renderer", LauncherGraphics.Modes.Select(m => words["renderer_" + m]).ToArray(), Array.IndexOf(LauncherGraphics.Modes, LauncherGraphics.Normalize(saved.Read("Graphics", "Renderer", "automatic"))));
                var testButton = MakeButton("graphics_test");
                testButton.Text = words["graphics_test"];
                testButton.SetBounds(24, y, 542, 36);
                dialog.Controls.Add(testButton);
                y += 54;
                // In automatic mode the renderer capability is probed. An explicit mode is taken
                // as available with no detail. Vulkan, metal and gl2 are approved before the
                // choices are refreshed, so chosen carries the refreshed status.
                testButton.Click += (_, _) =>
                {
                    var auto = renderer.SelectedIndex < 0 || LauncherGraphics.Modes[renderer.SelectedIndex] == "automatic";
                    var candidate = auto ? GetRendererCapability() : new RendererCapability(LauncherGraphics.Modes[renderer.SelectedIndex], true, "");
                    if (candidate.Mode == "vulkan" || candidate.Mode == "metal" || candidate.Mode == "gl2") ApproveRenderer(candidate.Mode);
                    RefreshRendererChoices();
                    var chosen = auto ? candidate : rendererChoices.FirstOrDefault(m => m.Mode == candidate.Mode) ?? candidate;
                    Diagnostic($"Preflight: {chosen.Status} · off-screen scene test");
                    MessageBox.Show(dialog, PreflightSummary(chosen), words["graphics_test"], MessageBoxButtons.OK, chosen.Status == "verified" ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                };
                var wide = Toggle("wide", saved.Flag("Setting", "Wide View", false));
                // Screen values 5 to 8 are the wide variants of 0 to 3. % 5 maps them back to a
                // list index, and saving adds 5 when Wide is checked. For example, a saved 7 shows
                // index 2 and saves as 7 again.
                var resolution = Choice("resolution", ResolutionOptions(wide.Checked), saved.Number("Setting", "Screen", 0, 0, 8) % 5);
                wide.CheckedChanged += (_, _) =>
                {
                    // The list is rebuilt on every toggle. The old index is clamped to the new
                    // length, and only the first entry carries the resolution label.
                    var old = resolution.SelectedIndex;
                    var options = ResolutionOptions(wide.Checked);
                    resolution.Items.Clear();
                    resolution.Items.AddRange(options.Select((option, index) => index == 0 ? $"{words["resolution"]}: {option}" : option).ToArray());
                    resolution.SelectedIndex = Math.Clamp(old, 0, options.Length - 1);
                };
                var fullscreen = Toggle("fullscreen", saved.Flag("Setting", "Fullscreen", false));
                // rates runs parallel to the FPS labels, and 0 means unlimited. A saved rate not
                // in the list gives -1, which Math.Max turns into the first entry, 30 FPS.
                int[] rates = [30, 60, 120, 144, 240, 0];
                var fps = Choice("fps", ["30 FPS", "60 FPS", "120 FPS", "144 FPS", "240 FPS", words["unlimited"]], Math.Max(0, Array.IndexOf(rates, saved.Number("Setting", "FPS Limit", 60, 0, 240))));
                var vsync = Toggle("vsync", saved.Flag("Setting", "VSync", true));
                var detail = Choice("detail", Enumerable.Range(0, 5).Select(i => words["detail" + i]).ToArray(), saved.Number("Performance", "Detail Level", 4, 0, 4));
                var atmosphere = Toggle("orbs", saved.Flag("Performance", "Night Atmosphere", true));
                // The stored 0 to 3000 is shown divided by 30, so 1500 shows as 50. Save
                // multiplies by 30.
                var sound = Track("effects", (int)Math.Round(saved.Number("Setting", "Sound Volume", 3000, 0, 3000) / 30.0));
                // The stored 0 to 99 is scaled to 0 to 100. For example, 50 becomes
                // Math.Round(50.505) = 51, and saving 51 gives Math.Round(50.49) = 50.
                var music = Track("music", (int)Math.Round(saved.Number("Setting", "Music Volume", 99, 0, 99) * 100.0 / 99));
                var transparency = Track("ui_transparency", saved.Number("Interface", "Transparency Percent", 0, 0, 60));
                transparency.Maximum = 60; transparency.TickFrequency = 15; transparency.Width = 222;
                // This label at x 520 mirrors the slider as a percentage and is updated on every
                // change.
                var transparencyValue = LabelAt($"{transparency.Value}%", 520, transparency.Top + 2, 46, 30, 10f, Paper);
                dialog.Controls.Add(transparencyValue);
                transparency.ValueChanged += (_, _) => transparencyValue.Text = $"{transparency.Value}%";
                dialog.Controls.Add(LabelAt(words["transparency_help"], 24, y, 542, 50, 9f, Gold));
                var save = MakeButton("save");
                save.Text = words["save"];
                save.SetBounds(302, 610, 264, 38);
                dialog.Controls.Add(save);
                dialog.AcceptButton = save;
                var cancel = MakeButton("cancelSettings");
                cancel.Text = words["cancel"];
                cancel.SetBounds(24, 610, 264, 38);
                cancel.DialogResult = DialogResult.Cancel;
                dialog.Controls.Add(cancel);
                dialog.CancelButton = cancel;
                // Each value is written into saved first, then everything is persisted by one
                // Save. Only a successful Save resets the font, applies the music volume and
                // closes the dialog with OK.
                save.Click += (_, _) =>
                {
                    var renderMode = renderer.SelectedIndex >= 0 ? LauncherGraphics.Modes[renderer.SelectedIndex] : "automatic";
                    // Unlike the test button, Save approves a renderer only if its listed status
                    // is verified.
                    if ((renderMode == "vulkan" || renderMode == "metal" || renderMode == "gl2") && RendererOptions().Any(m => m.Mode == renderMode && m.Status == "verified")) ApproveRenderer(renderMode);
                    saved.WriteGraphics(renderMode, fullscreen.Checked, 0);
                    saved.Write("Setting", "GraphicMode", 0);
                    saved.Write("Setting", "Screen", wide.Checked ? resolution.SelectedIndex + 5 : resolution.SelectedIndex);
                    saved.Write("Setting", "Wide View", IniFlag(wide.Checked));
                    saved.Write("Setting", "Fullscreen", IniFlag(fullscreen.Checked));
                    // An index outside rates falls back to 60 FPS.
                    saved.Write("Setting", "FPS Limit", fps.SelectedIndex >= 0 && fps.SelectedIndex < rates.Length ? rates[fps.SelectedIndex] : 60);
                    saved.Write("Setting", "VSync", IniFlag(vsync.Checked));
                    saved.Write("Performance", "Detail Level", detail.SelectedIndex);
                    saved.Write("Performance", "Night Atmosphere", IniFlag(atmosphere.Checked));
                    saved.Write("Setting", "Sound Volume", sound.Value * 30);
                    // This inverts the load mapping, so 100 becomes 99.
                    saved.Write("Setting", "Music Volume", (int)Math.Round(music.Value * 99.0 / Math.Max(100, music.Maximum)));
                    saved.Write("Interface", "Transparency Percent", Math.Min(60, transparency.Value));
                    // A failure here never reaches the catch around ShowDialog: the dialog's message
                    // loop hands a click's exception to the application instead. The launcher's own
                    // games count as open even where their process is named after a runtime (Mono).
                    try { if (GameRunning(WindowSlot.First) || GameRunning(WindowSlot.Second)) throw new IOException("A game window is open."); saved.Save(); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Returning without setting DialogResult keeps the dialog open, so the
                        // user can retry or cancel.
                        Diagnostic($"Settings save: {ex.GetType().Name}");
                        MessageBox.Show(dialog, words["save_error"], words["settings"]);
                        return;
                    }
                    // After a save the window font is reset to Tahoma 10.5 and reapplied to every
                    // control.
                    systemFont = new Font("Tahoma", 10.5f);
                    ApplyFont(this);
                    ApplyMusicVolume();
                    dialog.DialogResult = DialogResult.OK;
                };
                dialog.ResumeLayout(true);
                // The status text changes only when Save closed the dialog. Cancel leaves it as it
                // was.
                if (dialog.ShowDialog(this) == DialogResult.OK) status.Text = words["saved"];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // This covers failures while reading preferences or building the dialog; save
                // failures are handled in the click handler.
                Diagnostic($"Settings read: {ex.GetType().Name}");
                MessageBox.Show(this, words["save_error"], words["settings"]);
            }
        }

        /// <summary>
        /// Must run before the window is shown, since it hooks Shown to start both timers and the
        /// first refresh. The Today view starts hidden over the news panel until ShowPanel finds
        /// something to display.
        /// </summary>
        void InitToday(Panel news, Func<CancellationToken, Task<LauncherNews>> newsReader)
        {
            readNews = newsReader;
            todayView = new TodayView(words, landscape) { Name = "Today", Dock = DockStyle.Fill, Visible = false };
            todayView.NotesRequested += () => OpenLink("https://launcher.example/pages/updates.html");
            todayView.SignInRequested += () => { if (!busy) OpenAccount(false); };
            // Voting opens the event times, then forces a refresh of the account data.
            todayView.VoteRequested += async () => { if (!busy) { OpenEventTimes(); await RefreshYou(true); } };
            // Only page 2 triggers a refresh, and it is not forced.
            todayView.PageChosen += async page => { if (page == 2) await RefreshYou(false); };
            news.Controls.Add(todayView);
            todayView.BringToFront();
            // Account data is force-refreshed at most every 5 minutes (300,000 ms) on this timer.
            todayRefresh.Tick += async (_, _) =>
            {
                await RefreshToday();
                if (Environment.TickCount64 - youRead > 300_000) await RefreshYou(true);
            };
            // When the visible data has expired, the snapshot is dropped and the panel is rebuilt.
            // Otherwise the view is only repainted.
            todayClock.Tick += (_, _) =>
            {
                if (todayView is { Visible: true })
                {
                    if (todayView.Expired && todaySnapshot is not null)
                    {
                        todaySnapshot = null;
                        ShowPanel();
                    }
                    else
                    {
                        todayView.Invalidate();
                    }
                }
            };
            Shown += async (_, _) => { todayRefresh.Start(); todayClock.Start(); await RefreshToday(); };
            // In-flight reads are cancelled only once closing is not vetoed by an earlier handler.
            FormClosing += (_, e) => { if (!e.Cancel) todayLifetime.Cancel(); };
            // The source is cancelled before it is disposed, so awaiting reads see cancellation.
            // Cached images are released too.
            Disposed += (_, _) =>
            {
                todayRefresh.Dispose();
                todayClock.Dispose();
                todayLifetime.Cancel();
                todayLifetime.Dispose();
                ClearYouCache();
            };
        }

        /// <summary>
        /// The server counts as down only when the snapshot explicitly reports Online false. The
        /// Today view replaces the plain news labels whenever any source has something to show, or
        /// the server is down.
        /// </summary>
        void ShowPanel()
        {
            if (todayView is null || IsDisposed) return;
            serverDown = todaySnapshot is { Online: false };
            bool hasVisual = todaySnapshot is { HasContent: true } || latestNews is not null || somaClock is not null || you is not null || serverDown;
            if (hasVisual) todayView.Show(todaySnapshot, latestNews, somaClock, you);
            todayView.Visible = hasVisual;
            newsHeading.Visible = newsTitle.Visible = newsBody.Visible = !hasVisual;
            var active = todaySnapshot is { HasContent: true } ? todaySnapshot.Wars.FirstOrDefault(war => war.Active) : null;
            play.SubtitleWarns = serverDown;
            // The subtitle is maintenance when the server is down, otherwise the first active
            // war's event name with live_now, otherwise empty. Only the part of the event text
            // before " · " is kept, so "A · B" gives "A".
            play.Subtitle = serverDown ? words["maintenance"]
                : active is null ? ""
                : words["event_" + active.Event].Split(" · ")[0] + " · " + words["live_now"];
            // The button glows only while the launcher is ready, idle, enabled and the server is
            // up.
            play.Glow = ready && !busy && play.Enabled && !serverDown;
            play.Invalidate();
        }

        /// <summary>
        /// These exception types mean a read failed and yields no data. Any other type propagates.
        /// </summary>
        static bool TodayFailure(Exception e) => e is HttpRequestException or AccountServiceException
            or OperationCanceledException or JsonException or InvalidDataException
            or InvalidOperationException or KeyNotFoundException or FormatException or IOException;

        async Task RefreshToday()
        {
            // todayBusy stops the timer and the Shown handler from running overlapping refreshes.
            if (todayBusy || IsDisposed || todayLifetime.IsCancellationRequested) return;
            todayBusy = true;
            try
            {
                var token = todayLifetime.Token;
                var service = accounts[0];
                // Each read is wrapped so that one failing endpoint gives null instead of failing
                // the rest. The four reads start before any is awaited, so they run concurrently.
                async Task<JsonElement?> Read(Func<CancellationToken, Task<JsonElement>> read)
                {
                    try { return await read(token); }
                    catch (Exception e) when (TodayFailure(e)) { return null; }
                }
                var world = Read(service.WorldCalendar);
                var seals = Read(service.SealsStatus);
                var server = Read(service.ServerStatus);
                var seasons = Read(service.MapSeasons);
                // News is fetched at most every 10 minutes (600,000 ms). Otherwise the cached
                // latestNews stands in, and Task.Run keeps the reader off the UI thread.
                bool wantNews = Environment.TickCount64 - newsRead >= 600_000;
                Task<LauncherNews?> news = wantNews ? Task.Run(() => readNews!(token))! : Task.FromResult(latestNews);
                await Task.WhenAll(world, seals, server, seasons, news);
                // The window may have closed or been disposed during the await.
                if (IsDisposed || token.IsCancellationRequested) return;
                var fetched = DateTimeOffset.UtcNow;
                var snapshot = LauncherTodayData.Parse(world.Result, seals.Result, server.Result, fetched);
                var clock = LauncherTodayData.Clock(seasons.Result, fetched);
                // If the seasons read failed, both values are null and the previous clock is kept.
                // A successful read that yields no clock clears it.
                if (clock is not null || seasons.Result is not null) somaClock = clock;
                if (wantNews) { newsRead = Environment.TickCount64; latestNews = news.Result; }
                // An empty snapshot with unknown online state replaces the current one only when
                // the view is missing or its data has expired, so valid older data stays on
                // screen.
                if (snapshot is { HasContent: true } || snapshot?.Online is not null || todayView is not { Expired: false })
                    todaySnapshot = snapshot;
                ShowPanel();
                if (serverDown) await BackgroundCheck();
            }
            catch (ObjectDisposedException) { }
            finally { todayBusy = false; }
        }

        /// <summary>
        /// The key is the profile index plus the account name, or empty when signed out. An
        /// unchanged key does nothing, and a change drops the cached data before a forced refresh.
        /// </summary>
        void SyncYou()
        {
            // A SelectedIndex of -1 (no selection) falls back to the first account.
            int index = Math.Max(0, profile.SelectedIndex);
            var service = accounts[index];
            string key = service.Authenticated ? $"{index}:{service.AccountName}" : "";
            if (key == youKey) return;
            youKey = key;
            ClearYouCache();
            if (key.Length == 0) { you = null; ShowPanel(); return; }
            // The refresh is not awaited, so profile switching is never blocked.
            _ = RefreshYou(true);
        }

        void ClearYouCache()
        {
            // The second item of each cached tuple is disposable and is released before the
            // entries are dropped.
            foreach (var cached in youCache.Values) cached.Item2?.Dispose();
            youCache.Clear();
        }

        /// <summary>
        /// Returns the named string only if parent is an object and the value is a non-empty string
        /// of at most limit characters with no control characters. Otherwise it returns null. For
        /// example, with limit 5, "abc" passes, while "abcdef" and "a\nb" give null.
        /// </summary>
        static string? Plain(JsonElement parent, string name, int limit)
        {
            if (parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String
                && value.GetString() is { Length: > 0 } text && text.Length <= limit && !text.Any(char.IsControl))
                return text;
            return null;
        }
    }
}
