using System.Diagnostics;
using System.Text.Json;

internal static partial class Program
{
    internal sealed partial class LauncherWindow : Form
    {
        readonly LauncherText words = new();
        readonly string root;
        bool busy, ready, updating, failed, serverDown, layoutReady, selfPaint, embersShown, readyNote, resourcesDisposed;
        bool newerKnown, checkingNewer, todayBusy;
        // Off when the desktop asks for reduced motion: no fade-in and no embers.
        readonly bool motion = LauncherMotion.Enabled;
        readonly PlayButton play = new() { Name = "play" };
        readonly WindowTabs tabs = new() { Name = "tabs" };
        readonly ProgressStrip bar = new() { Name = "progress" };
        readonly StepStrip steps = new() { Name = "steps" };
        readonly Label rate = new() { TextAlign = ContentAlignment.MiddleRight, UseMnemonic = false };
        readonly Label status = new() { Name = "status", UseMnemonic = false, AutoEllipsis = true };
        readonly Label foot = new() { Name = "foot", UseMnemonic = false, AutoEllipsis = true };
        readonly Label installationInfo = new() { Name = "installationInfo", UseMnemonic = false, AutoEllipsis = true };
        readonly Label newsTitle = new() { Name = "newsTitle", UseMnemonic = false };
        readonly Label newsHeading = new() { Name = "newsHeading", UseMnemonic = false };
        readonly Label newsBody = new() { Name = "newsBody", UseMnemonic = false };
        readonly BrandHeading brandHeading = new() { Name = "brand" };
        readonly ComboBox language = new() { Name = "language", DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ComboBox profile = new() { Name = "profile", DropDownStyle = ComboBoxStyle.DropDownList };
        readonly Panel newsPanel = new() { Name = "news" };
        readonly Panel footerPanel = new() { Name = "footer" };
        readonly PictureBox brandLogo = new() { Name = "logo" };
        readonly Button settings = MakeButton("settings"), repair = MakeButton("repair"), openFolder = MakeButton("openFolder");
        readonly Button cancel = MakeButton("cancel"), retry = MakeButton("retry");
        readonly Dictionary<string, Button> links = new();
        readonly ContextMenuStrip folderMenu = new() { Name = "folderMenu" };
        readonly ToolTip installationHint = new();
        // fx paints about 30 frames a second; recheck looks for a newer release every minute.
        readonly System.Windows.Forms.Timer fx = new() { Interval = 33 }, recheck = new() { Interval = 60_000 };
        readonly System.Windows.Forms.Timer todayRefresh = new() { Interval = 120_000 }, todayClock = new() { Interval = 1000 };
        readonly System.Windows.Forms.Timer gameTimer = new() { Interval = 1000 };
        readonly Ember[] embers = new Ember[26];
        readonly Random dice = new();
        long fxLast;
        int fxFrame;
        Bitmap? scene;
        Size sceneSize;
        Rectangle sceneLogo;
        // No art ships with the launcher yet, so both images are plain placeholders.
        readonly Image landscape = Blank(16, 9, Ink), logo = Blank(1, 1, Color.Transparent);
        readonly Queue<(long, long)> samples = new();
        (long, long) lastSample;
        long rateShown;
        Func<CancellationToken, Task<(bool, int)>> latestRelease = null!;
        int latestBuild;
        long lastCheck;
        readonly CancellationTokenSource infoCancellation = new();
        CancellationTokenSource? cancellation;
        Exception? lastError;
        LauncherInstallationInfo.Snapshot? installation;
        readonly LauncherAccountClient[] accounts = [new(), new()];
        readonly string[] runningAccounts = ["", ""];
        readonly Process?[] games = new Process?[2];
        readonly Func<bool, Action<string, int>, CancellationToken, Task> update;
        readonly Func<bool, LauncherAccountClient?, Process?> launch;
        readonly Func<bool, LauncherPreferences> preferences;
        TodayView? todayView;
        TodaySnapshot? todaySnapshot;
        LauncherNews? latestNews;
        SomaClock? somaClock;
        YouContent? you;
        string youKey = "";
        readonly Dictionary<string, (string, Image?)> youCache = new();
        long youRead, newsRead = long.MinValue / 2;
        Func<CancellationToken, Task<LauncherNews>>? readNews;
        readonly CancellationTokenSource todayLifetime = new();
        FileStream? sessionLease;
        Font systemFont = new("Segoe UI", 10f);

        internal LauncherWindow(string root,
            Func<CancellationToken, Task<(bool, int)>> check,
            Func<bool, Action<string, int>, CancellationToken, Task> update,
            Func<bool, LauncherAccountClient?, Process?> launch,
            Func<bool, LauncherPreferences> preferences,
            Func<CancellationToken, Task<LauncherNews>> news)
        {
            this.root = root;
            this.update = update;
            this.launch = launch;
            this.preferences = preferences;
            words.Language = SavedLanguage() ?? "en";
            LauncherIcon.Apply(this);
            Name = "Launcher";
            Text = "Soma Reborn Launcher";
            BackColor = Ink;
            ForeColor = Paper;
            Font = systemFont;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(DeviceDpi * 1100 / 96, DeviceDpi * 720 / 96);
            MinimumSize = new Size(640, 480);
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            try { sessionLease = LauncherRelocation.Session(root); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Diagnostic("Session lock unavailable: " + error.GetType().Name); }

            foreach (var label in new[] { status, foot, installationInfo, rate })
            {
                label.BackColor = Color.Transparent;
                footerPanel.Controls.Add(label);
            }
            status.ForeColor = Paper;
            status.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            foot.ForeColor = installationInfo.ForeColor = Gold;
            footerPanel.BackColor = Color.FromArgb(230, 10, 13, 14);
            footerPanel.Controls.AddRange([bar, openFolder, cancel, retry]);
            newsPanel.BackColor = Color.FromArgb(200, 13, 17, 19);
            newsTitle.ForeColor = Gold;
            newsTitle.Font = new Font("Georgia", 15f);
            newsHeading.ForeColor = Paper;
            newsHeading.Font = new Font("Georgia", 18f);
            newsBody.ForeColor = Paper;
            newsPanel.Controls.AddRange([newsTitle, newsHeading, newsBody]);
            foreach (var control in new Control[] { newsTitle, newsHeading, newsBody, brandHeading, brandLogo })
                control.BackColor = Color.Transparent;
            play.Font = new Font("Georgia", 20f, FontStyle.Bold);
            Controls.AddRange([brandHeading, language, newsPanel, brandLogo, profile, play, settings, repair, footerPanel]);
            foreach (var name in new[] { "website", "forum", "calendar", "account", "create_account" })
            {
                var link = MakeButton(name);
                links[name] = link;
                Controls.Add(link);
            }
            language.Items.AddRange(LauncherText.Names);
            language.SelectedIndex = Math.Max(0, Array.IndexOf(LauncherText.Codes, words.Language));
            language.SelectedIndexChanged += (_, _) =>
            {
                words.Language = LauncherText.Codes[Math.Max(0, language.SelectedIndex)];
                SaveLanguage();
                // An idle status line is shown again in the new language.
                if (!busy && (ready || failed))
                {
                    status.Text = words[failed ? "error" : "ready"];
                    foot.Text = lastError is null ? "" : ErrorHint(lastError);
                }
                ApplyLanguage();
            };
            profile.Items.AddRange([words["window1"], words["window2"]]);
            profile.SelectedIndex = 0;
            profile.SelectedIndexChanged += (_, _) => ApplyLanguage();

            play.Click += (_, _) => Play();
            settings.Click += (_, _) => { if (!busy) OpenSettings(); };
            repair.Click += async (_, _) => await Start(true);
            retry.Click += async (_, _) => await Start(false);
            cancel.Click += (_, _) => cancellation?.Cancel();
            openFolder.Click += (_, _) => ShowFolderActions();
            links["website"].Click += (_, _) => OpenLink("https://launcher.example/");
            links["forum"].Click += (_, _) => OpenLink("https://launcher.example/forum/");
            links["calendar"].Click += (_, _) => OpenEventTimes();
            links["account"].Click += (_, _) => { if (!busy) OpenAccount(false); };
            links["create_account"].Click += (_, _) => { if (!busy) OpenAccount(true); };
            // The game timer notices a game window closing and frees its slot.
            gameTimer.Tick += (_, _) =>
            {
                for (int index = 0; index < 2; index++)
                    if (games[index] is { } game && !GameRunning(index))
                    {
                        game.Dispose();
                        games[index] = null;
                        runningAccounts[index] = "";
                        ApplyLanguage();
                    }
            };
            Paint += (_, e) => PaintScene(e);
            Resize += (_, _) => LayoutLauncher();

            InitPolish(check);
            InitToday(newsPanel, news);
            Shown += async (_, _) =>
            {
                layoutReady = true;
                ApplyLanguage();
                if (SavedLanguage() is null) ChooseLanguage();
                gameTimer.Start();
                await ReadInstallation();
                _ = LearnLatest();
                await Start(false);
            };
            ApplyLanguage();
        }

        /// <summary>
        /// The launcher language chosen at first start, kept beside the game.
        /// </summary>
        string LanguageFile => Path.Combine(root, "launcher-language.txt");

        string? SavedLanguage()
        {
            try { return File.Exists(LanguageFile) && File.ReadAllText(LanguageFile).Trim() is var code && LauncherText.Codes.Contains(code) ? code : null; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
        }

        void SaveLanguage()
        {
            try { Directory.CreateDirectory(root); File.WriteAllText(LanguageFile, words.Language); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Diagnostic("Language not saved: " + error.GetType().Name); }
        }

        /// <summary>
        /// The first start asks for the launcher language; it can be switched later at the top.
        /// </summary>
        void ChooseLanguage()
        {
            using var dialog = Dialog(words["choose"], 460, 250);
            dialog.Name = "LauncherLanguage";
            dialog.ControlBox = false;
            dialog.Controls.Add(LabelAt(words["choose"], 24, 18, 412, 34, 14f, Gold));
            var choice = new ComboBox { Name = "languageChoice", DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(24, 62, 412, 30) };
            choice.Items.AddRange(LauncherText.Names);
            choice.SelectedIndex = Math.Max(0, Array.IndexOf(LauncherText.Codes, words.Language));
            dialog.Controls.Add(choice);
            dialog.Controls.Add(LabelAt(words["language_help"], 24, 104, 412, 70, 9.5f));
            var go = MakeButton("continue");
            go.Text = words["continue"];
            go.SetBounds(256, 190, 180, 38);
            go.DialogResult = DialogResult.OK;
            dialog.Controls.Add(go);
            dialog.AcceptButton = go;
            dialog.ResumeLayout(true);
            dialog.ShowDialog(this);
            language.SelectedIndex = Math.Max(0, choice.SelectedIndex);
            words.Language = LauncherText.Codes[language.SelectedIndex];
            SaveLanguage();
        }

        /// <summary>
        /// Shows every text in the current language and every control in the current state.
        /// </summary>
        void ApplyLanguage()
        {
            if (IsDisposed) return;
            int slot = Math.Max(0, profile.SelectedIndex);
            bool installed = File.Exists(Path.Combine(root, "active.txt"));
            bool running = GameRunning(slot);
            profile.Items[0] = words["window1"];
            profile.Items[1] = words["window2"];
            settings.Text = words["settings"];
            repair.Text = words["repair"];
            cancel.Text = words["cancel"];
            retry.Text = words["retry"];
            foreach (var link in links) link.Value.Text = words[link.Key];
            newsTitle.Text = words["news"];
            newsHeading.Text = words["welcome"];
            newsBody.Text = words["welcome_body"];
            play.Text = running ? words["running"] : ready || !failed ? words["play"] : words["offline"];
            // Play waits for the update check; after a failed check it still starts an installed game.
            play.Enabled = !busy && !running && (ready || failed && installed);
            settings.Enabled = !busy;
            repair.Enabled = !busy && installed;
            cancel.Visible = busy && updating;
            retry.Visible = failed && !busy;
            installationHint.SetToolTip(repair, words["repair_help"]);
            if (!busy && ready && status.Text.Length == 0) status.Text = words["ready"];
            ShowInstallationInfo();
            ApplyPolish();
            tabs.Invalidate();
            LayoutLauncher();
        }

        internal bool GameRunning(int slot)
        {
            try { return slot is 0 or 1 && games[slot] is { } game && !game.HasExited; }
            catch (InvalidOperationException) { return false; }
        }

        async Task ReadInstallation()
        {
            try
            {
                installation = await Task.Run(() => LauncherInstallationInfo.Read(root, infoCancellation.Token));
                if (!IsDisposed) ShowInstallationInfo();
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Installs, updates or repairs the game, showing each step, and leaves the play area
        /// ready, failed or cancelled.
        /// </summary>
        async Task Start(bool repairFiles)
        {
            if (busy) return;
            busy = true; updating = true; failed = false; ready = false; readyNote = false; lastError = null;
            cancellation?.Dispose();
            cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            status.Text = words["checking"];
            foot.Text = "";
            bar.Value = 0;
            ApplyLanguage();
            try
            {
                await Task.Run(() => update(repairFiles, (text, percent) =>
                {
                    if (IsDisposed) return;
                    BeginInvoke(() =>
                    {
                        // Progress posted before the update ended is dropped.
                        if (!updating) return;
                        bar.Value = Math.Clamp(percent, 0, 100);
                        status.Text = ProgressText(text, percent);
                        ShowProgress(text, percent);
                    });
                }, token), token);
                ready = true;
                newerKnown = false;
                readyNote = true;
                status.Text = words[repairFiles ? "repaired" : "ready"];
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                Diagnostic("Update: " + error.GetType().Name + ": " + error.Message);
                failed = true;
                lastError = error;
                status.Text = error is OperationCanceledException ? words["cancelled"] : words["error"];
                foot.Text = ErrorHint(error);
            }
            finally
            {
                busy = false;
                updating = false;
                if (!IsDisposed)
                {
                    ApplyLanguage();
                    await ReadInstallation();
                }
            }
        }

        internal static Button MakeButton(string name) => new ReadableButton
        {
            Name = name,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(36, 40, 40),
            ForeColor = Paper,
            UseVisualStyleBackColor = false,
            UseMnemonic = false,
            FlatAppearance = { BorderColor = Color.FromArgb(120, 203, 178, 126) },
        };

        internal static Label LabelAt(string text, int x, int y, int w, int h, float size, Color? color = null) => new()
        {
            Text = text,
            Bounds = new Rectangle(x, y, w, h),
            Font = new Font("Segoe UI", size),
            ForeColor = color ?? Paper,
            BackColor = Color.Transparent,
            UseMnemonic = false,
        };

        // The settings dialog being built and the top of its next row.
        Form? rows;
        int rowTop;

        /// <summary>
        /// A fixed dialog in the launcher's colours, with layout suspended until it is filled.
        /// Settings rows start at 172 and step down 39 units each.
        /// </summary>
        Form Dialog(string title, int w, int h)
        {
            var dialog = new Form
            {
                Text = title,
                ClientSize = new Size(w, h),
                BackColor = Ink,
                ForeColor = Paper,
                Font = new Font("Segoe UI", 10f),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.CenterParent,
            };
            LauncherIcon.Apply(dialog);
            dialog.SuspendLayout();
            rows = dialog;
            rowTop = 172;
            return dialog;
        }

        /// <summary>
        /// The next settings row's label, with the control that holds its value on the right.
        /// </summary>
        T Row<T>(string key, T control) where T : Control
        {
            rows!.Controls.Add(LabelAt(words[key], 24, rowTop + 4, 266, 30, 10f));
            control.Name = key;
            control.SetBounds(298, rowTop, 268, 32);
            rows.Controls.Add(control);
            rowTop += 39;
            return control;
        }

        /// <summary>
        /// The first option also carries the row's name, as the resolution list does after a change.
        /// </summary>
        ComboBox Choice(string key, string[] options, int selected)
        {
            var box = Row(key, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            box.Items.AddRange(options.Select((option, index) => index == 0 ? $"{words[key]}: {option}" : option).ToArray());
            box.SelectedIndex = Math.Clamp(selected, 0, options.Length - 1);
            return box;
        }

        CheckBox Toggle(string key, bool value) => Row(key, new CheckBox { Checked = value, BackColor = Color.Transparent });

        TrackBar Track(string key, int value) => Row(key, new TrackBar { Minimum = 0, Maximum = 100, TickFrequency = 10, Value = Math.Clamp(value, 0, 100) });

        void ApplyFont(Control control)
        {
            control.Font = systemFont;
            LayoutLauncher();
        }

        static Image Blank(int width, int height, Color color)
        {
            var image = new Bitmap(width, height);
            using var g = Graphics.FromImage(image);
            g.Clear(color);
            return image;
        }
    }
}
