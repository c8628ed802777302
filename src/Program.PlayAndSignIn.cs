/*
 * Holds two launcher windows' logic: the main window's installation summary, progress wording,
 * game launch flow, link opening and disposal, and an account dialog for signing in or
 * registering. Play checks for a newer release while the launcher is ready, refuses to update
 * while any game window is open, then launches into the selected profile slot with a refreshed
 * account. The account dialog rebuilds its controls per screen through Clear and FitControls. All
 * its network calls share one lifetime token, which is cancelled when the form closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

static partial class Program
{
    internal sealed partial class LauncherWindow : Form
    {
        /// <summary>
        /// Shared palette; AccountWindow reuses these colours for its own background and text.
        /// </summary>
        internal static readonly Color Ink = Color.FromArgb(17, 21, 23);
        internal static readonly Color Gold = Color.FromArgb(203, 178, 126);
        internal static readonly Color Paper = Color.FromArgb(238, 231, 211);

        /// <summary>
        /// A true argument gives the 16:9 sizes and false gives the 4:3 sizes, as display strings.
        /// </summary>
        internal static string[] ResolutionOptions(bool wide) => wide
            ? ["1280 × 720", "1600 × 900", "1920 × 1080", "2560 × 1440"]
            : ["800 × 600", "1200 × 900", "1600 × 1200", "2400 × 1800"];
        /// <summary>
        /// Lowercase boolean text for writing ini values.
        /// </summary>
        internal static string IniFlag(bool value) => value ? "true" : "false";

        /// <summary>
        /// The version slot shows the build if known, else "version_unavailable" when installed and
        /// "not_installed" otherwise. The size slot reads "measuring" until installation exists and
        /// gets a trailing " +" while the measurement is incomplete. The footer is refreshed only
        /// in the ready, idle, ready-note state.
        /// </summary>
        void ShowInstallationInfo()
        {
            openFolder.Text = words["folder_actions"];
            installationInfo.Text = string.Format(
                words["installation_info"],
                installation?.Build is { } build ? ClientText(build) : words[installation?.Installed == true ? "version_unavailable" : "not_installed"],
                LauncherInstallationInfo.Version,
                installation == null ? words["measuring"] : LauncherInstallationInfo.FormatBytes(installation.Bytes) + (installation.Complete ? "" : " +"));
            installationInfo.AccessibleDescription = words["folder_size_help"] + " " + root;
            installationHint.SetToolTip(installationInfo, words["folder_size_help"] + "\n" + root);
            if (readyNote && ready && !busy)
                foot.Text = ReadyNote();
        }

        /// <summary>
        /// The checks run in order and their ranges overlap, so order decides the result: text
        /// starting with "Downloading" always yields the download percentage (even at 97).
        /// Otherwise 96 gives install, 90 gives verify, 2 gives files, 3 gives cleanup, 100 gives
        /// ready, and anything else gives checking.
        /// </summary>
        string ProgressText(string text, int percent)
        {
            if (text.StartsWith("Downloading", StringComparison.Ordinal))
                return words["download"] + " " + percent + "%";
            if (percent >= 95 && percent < 100)
                return words["install"];
            if (percent >= 87 && percent < 100)
                return words["verify"];
            if (percent == 2)
                return words["files"];
            if (percent == 3)
                return words["cleanup"];
            return words[percent == 100 ? "ready" : "checking"];
        }

        /// <summary>
        /// async void UI handler; the busy flag makes clicks during an update check or launch
        /// return at once.
        /// </summary>
        async void Play()
        {
            if (busy) return;
            if (ready)
            {
                busy = true;
                ApplyLanguage();
                status.Text = words["checking"];
                var newer = await NewerRelease();
                busy = false;
                if (newer)
                {
                    // An update cannot proceed while either game window is running, so the launch
                    // is abandoned with a hint to close the game.
                    if (GameRunning(WindowSlot.First) || GameRunning(WindowSlot.Second))
                    {
                        ApplyLanguage();
                        status.Text = words["update_close_game"];
                        return;
                    }
                    // Continues to launch only if Start(false) left the launcher ready and idle.
                    await Start(false);
                    if (!ready || busy)
                        return;
                }
            }
            busy = true; ApplyLanguage();
            status.Text = words["starting"];
            try
            {
                // The selected profile index is the slot; slot 1 passes true as launch's first
                // argument.
                var slot = profile.SelectedIndex;
                if (GameRunning(slot)) throw new InvalidOperationException("This game window is already open.");
                LauncherAccountClient account = accounts[slot];
                // The session is refreshed before launch; if it is no longer authenticated
                // afterwards, launching stops with a sign-in error.
                if (account.CanLaunch) await account.Refresh(CancellationToken.None);
                if (account.CanLaunch && !account.Authenticated) throw new InvalidDataException("Please sign in again.");
                // Launch runs off the UI thread; an account that cannot launch is passed as null.
                games[slot] = await Task.Run(() => launch(slot == 1, account.CanLaunch ? account : null));
                // The account name is recorded only when a game object came back and an account
                // was actually used; otherwise the slot's entry is empty.
                runningAccounts[slot] = games[slot] is null || !account.CanLaunch ? "" : account.AccountName;
                busy = false; ApplyLanguage(); status.Text = words["launched"];
            }
            catch (Exception error)
            {
                // Any failure clears ready, so the next Play skips the release check and tries to
                // launch directly.
                Diagnostic("LAUNCHER PLAY: " + error.Message);
                busy = false; failed = true; ready = false; ApplyLanguage();
                status.Text = words["error"];
            }
        }

        static void OpenLink(string url)
        {
            // Shell execution hands the URL to the system's default handler; only the two listed
            // exception types are caught and logged by type name.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception error) when (error is Win32Exception or InvalidOperationException) { Diagnostic("Browser unavailable: " + error.GetType().Name); }
        }

        protected override void Dispose(bool disposing)
        {
            // The resourcesDisposed flag makes a second Dispose call skip the cleanup block;
            // infoCancellation is cancelled before disposal so pending work sees the cancellation.
            if (disposing && !resourcesDisposed)
            {
                resourcesDisposed = true;
                sessionLease?.Dispose();
                folderMenu.Dispose();
                infoCancellation.Cancel();
                infoCancellation.Dispose();
                installationHint.Dispose();
                gameTimer.Dispose();
                cancellation?.Dispose();
                landscape?.Dispose();
                logo?.Dispose();
                foreach (var account in accounts) account.Dispose();
                foreach (var game in games) game?.Dispose();
            }
            base.Dispose(disposing);
        }
        sealed class ReadableButton : Button
        {
            protected override void OnPaint(PaintEventArgs e)
            {
                // Enabled buttons paint normally; disabled ones get a flat border and muted,
                // centred, wrapped text instead of the default greyed look.
                if (Enabled) { base.OnPaint(e); return; }
                e.Graphics.Clear(BackColor);
                using (var pen = new Pen(Color.FromArgb(88, 87, 76)))
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
                    Color.FromArgb(166, 166, 157),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                    TextFormatFlags.WordBreak);
            }
        }

        /// <summary>
        /// Plain mutable value type of six floats with no behaviour of its own.
        /// </summary>
        struct Ember
        {
            internal float X;
            internal float Y;
            internal float Speed;
            internal float Size;
            internal float Phase;
            internal float Sway;
        }
    }

    internal sealed partial class AccountWindow : Form
    {
        readonly LauncherText words;
        readonly LauncherAccountClient api;
        readonly bool keepSession;
        readonly string lockedAccount;
        readonly Func<string, bool> accountAllowed;
        /// <summary>
        /// Cancelled on FormClosing and passed to every request, so awaits end when the dialog
        /// closes.
        /// </summary>
        readonly CancellationTokenSource lifetime = new();
        /// <summary>
        /// Cancelled and dropped by Clear whenever the screen is rebuilt.
        /// </summary>
        CancellationTokenSource? selection;
        string character = "";
        string kind = "all";
        string query = "";
        int page = 1;
        int pages = 1;
        Label message = null!;
        Label summary = null!;
        ListView kills = null!;
        Button previous = null!;
        Button next = null!;
        readonly List<Image> images = [];
        bool requestBusy;
        bool resourcesDisposed;

        /// <summary>
        /// Exception types treated as expected service failures; any other exception is not caught
        /// by the handlers that use this filter.
        /// </summary>
        static bool ServiceFailure(Exception error)
            => error is AccountServiceException or HttpRequestException or OperationCanceledException
                or JsonException or InvalidDataException or KeyNotFoundException or InvalidOperationException or FormatException;

        internal AccountWindow(LauncherText words, bool register,
            LauncherAccountClient? api = null, bool keepSession = false,
            Func<string, bool>? accountAllowed = null, string lockedAccount = "")
        {
            LauncherIcon.Apply(this);
            this.lockedAccount = lockedAccount;
            this.keepSession = keepSession;
            // Without a filter every account name is accepted; without a client a new one is
            // created.
            this.accountAllowed = accountAllowed ?? (_ => true);
            this.words = words;
            this.api = api ?? new LauncherAccountClient();
            Text = words[register ? "create_account" : "account"];
            Name = "LauncherAccount";
            ClientSize = new Size(900, 640);
            Font = new Font("Segoe UI", 10f);
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = LauncherWindow.Ink; ForeColor = LauncherWindow.Paper;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Shown += (_, _) => LauncherWindow.FitScreen(this);
            // A previously authenticated client is refreshed and goes straight to the character
            // screen. If the refresh fails or loses the session, the sign-in or registration form
            // is shown instead, unless the dialog has already closed.
            Shown += async (_, _) =>
            {
                if (this.api.Authenticated)
                {
                    try { await this.api.Refresh(lifetime.Token); if (this.api.Authenticated) { await ShowCharacters(); return; } }
                    catch (Exception error) when (ServiceFailure(error)) { }
                }
                if (!IsDisposed && !lifetime.IsCancellationRequested)
                    ShowAuthentication(register);
            };
            FormClosing += (_, _) => lifetime.Cancel();
        }

        Label Label(string text, int x, int y, int w, int h, float size = 10f)
        { var l = LauncherWindow.LabelAt(text, x, y, w, h, size, LauncherWindow.Paper); Controls.Add(l); return l; }
        Button Button(string key, int x, int y, int w = 180)
        { var b = LauncherWindow.MakeButton(key); b.Text = words[key]; b.SetBounds(x, y, w, 36); Controls.Add(b); return b; }

        void FitControls()
        {
            // Layout coordinates assume 96 DPI; at 144 DPI the factor is 1.5, so a 240-wide button
            // becomes 360. It must run after all of a screen's controls are added.
            var scale = DeviceDpi / 96f;
            if (scale != 1) foreach (Control control in Controls) control.Scale(new SizeF(scale, scale));
        }

        void Clear()
        {
            AcceptButton = null;
            selection?.Cancel(); selection?.Dispose(); selection = null;
            // The array copy is needed because controls are removed while iterating.
            foreach (var control in Controls.Cast<Control>().ToArray()) { Controls.Remove(control); control.Dispose(); }
            foreach (var image in images) image.Dispose(); images.Clear();
        }

        void ShowAuthentication(bool register)
        {
            Clear(); character = "";
            Text = words[register ? "create_account" : "account"];
            Label(words[register ? "create_account" : "signin"], 210, 35, 600, 48, 23).ForeColor = LauncherWindow.Gold;
            Label(words["account_hint"], 210, 88, 480, 60);
            int y = 160;
            // Each field places its label at the left and a textbox right-aligned by Width - 210 -
            // 255, then advances y by 55. Starting at 160, the rows fall at 160, 215, 270 and 325.
            TextBox field(string key, int max, bool secret) { Label(words[key], 210, y, 255, 30); var t = new TextBox { Bounds = new Rectangle(Width - 210 - 255, y, 255, 30), MaxLength = max, UseSystemPasswordChar = secret, BackColor = LauncherWindow.Paper, ForeColor = LauncherWindow.Ink, BorderStyle = BorderStyle.FixedSingle }; Controls.Add(t); y += 55; return t; }
            var account = field("account_name", 12, false);
            var password = field("password", 12, true);
            // A locked account prefills the name read-only; the switch button is disabled for it
            // below.
            if (lockedAccount.Length > 0)
            {
                account.Text = lockedAccount;
                account.ReadOnly = true;
            }
            var confirm = register ? field("confirm_password", 12, true) : null;
            var email = register ? field("email", 50, false) : null;
            message = Label(register ? words["register_hint"] : "", 210, y, 480, 64);
            y += 71;
            var submit = Button(register ? "create_account" : "signin", 450, y, 240);
            AcceptButton = submit;
            var other = Button(register ? "back_signin" : "create_account", 210, y, 225);
            other.Click += (_, _) => ShowAuthentication(!register);
            other.Enabled = lockedAccount.Length == 0;
            submit.Click += async (_, _) =>
            {
                try
                {
                    requestBusy = true;
                    submit.Enabled = false;
                    message.Text = words["checking"];
                    if (register)
                    {
                        // A password mismatch is caught locally before any request is sent.
                        if (password.Text != confirm!.Text) { message.Text = words["password_mismatch"]; return; }
                        string code;
                        // A hidden error or "server_error" leaves the outcome unknown and is
                        // handled as a null code. Cancellation from closing the dialog exits
                        // silently.
                        try { code = await api.RequestRegistrationCode(account.Text, password.Text, email!.Text, lifetime.Token); }
                        catch (AccountServiceException error) when (error.Hidden || error.Code == "server_error") { code = null!; }
                        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
                        // For an unknown outcome the dialog waits 1.5 seconds, then switches to
                        // the sign-in screen.
                        if (code is null)
                        {
                            message.Text = words["register_uncertain"];
                            await Task.Delay(1500, lifetime.Token);
                            if (!IsDisposed && !lifetime.IsCancellationRequested) ShowAuthentication(false);
                            return;
                        }
                        // With a code in hand, the registration is verified, and the message below
                        // reports it as registered.
                        await api.VerifyRegistration(account.Text, password.Text, code, lifetime.Token);
                    }
                    else if (await api.SignInWithSessionLock(account.Text, password.Text, lifetime.Token))
                    {
                        // A sign-in to a disallowed account is logged out again so its session is
                        // not kept.
                        if (!accountAllowed(api.AccountName))
                        { await api.Logout(); message.Text = words["other_account"]; return; }
                        message.Text = words["signed_in"];
                        await Task.Delay(500, lifetime.Token);
                        // With keepSession the session lock is released and the dialog closes;
                        // otherwise the character screen replaces this one.
                        if (keepSession)
                        {
                            await api.ReleaseSessionLock();
                            Close();
                        }
                        else
                            await ShowCharacters();
                        return;
                    }
                    // Reached after a successful registration or when sign-in returned false.
                    message.Text = register ? words["registered"] : words["signin_failed"];
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
                catch (AccountServiceException error) { message.Text = AccountText.Error(words, error); }
                catch (Exception error) when (ServiceFailure(error)) { message.Text = words["service_error"]; }
                finally { requestBusy = false; if (!IsDisposed && !lifetime.IsCancellationRequested) submit.Enabled = true; }
            };
            // Scaling happens once per rebuilt screen, after every control exists.
            FitControls();
            account.Focus();
        }
    }
}
