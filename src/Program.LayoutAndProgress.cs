/*
 * Lays out the launcher window, reports update download progress, runs the periodic release check
 * and prepares a move of the game folder. LayoutLauncher places every control in 96-DPI units
 * scaled by DeviceDpi, and ShowProgress calls it again whenever the rate label switches between
 * empty and filled, because the status width depends on it. ShowProgress turns download text into
 * megabyte counts, keeps a sliding window of timed samples and derives speed and time left from
 * it. InitPolish stores the release-check delegate that NewerRelease and LearnLatest call, and
 * starts the timer that drives BackgroundCheck. EnsureScene caches the painted background and
 * rebuilds it only when the client size or logo bounds change.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

static internal partial class Program
{
  internal sealed partial class LauncherWindow : Form
  {
    /// <summary>
    /// Lays out in logical units, then converts each value with px. Below 860x676 logical the
    /// positions stop shrinking and the form scrolls instead.
    /// </summary>
    private void LayoutLauncher()
    {
      // Skips layout before the controls exist and while the client area is empty, for example
      // when the window is minimized.
      if (!layoutReady || ClientSize.Width < 1 || ClientSize.Height < 1)
        return;
      SuspendLayout();
      // Converts from 96 DPI, so at 144 DPI dpi is 1.5 and px(28) gives 42 pixels.
      float dpi = DeviceDpi / 96f;
      int px(float value) => (int)Math.Round(value * dpi);
      Rectangle Bounds(float x, float y, float width, float height) => new Rectangle(px(x), px(y), px(width), px(height));
      float width = Math.Max(860f, ClientSize.Width / dpi);
      float height = Math.Max(676f, ClientSize.Height / dpi);
      AutoScrollMinSize = new Size(px(860f), px(676f));
      AutoScroll = true;
      // Wide windows of 1200 logical units or more get larger margins and a larger gap between the
      // news and action columns.
      float margin = width >= 1200f ? 40 : 28;
      float gap = width >= 1200f ? 48 : 32;
      float footerHeight = 128f;
      float linkHeight = 38f;
      // With the minimum height of 676 the links start at 676 - 128 - 38 - 18 = 492, which leaves
      // a content height of 492 - 82 - 22 = 388.
      float linkTop = height - footerHeight - linkHeight - 18f;
      float top = 82f;
      float contentHeight = linkTop - top - 22f;
      float inner = width - 2f * margin;
      // At the minimum width of 860 the inner width is 804, the news column is (804 - 32) * 0.47 ≈
      // 362.8 and the action column gets the remaining ≈ 409.2.
      float newsWidth = (inner - gap) * 0.47f;
      float actionLeft = margin + newsWidth + gap;
      float actionWidth = inner - newsWidth - gap;
      brandHeading.Bounds = Bounds(margin, 16f, width - 2f * margin - 210f, 48f);
      language.Bounds = Bounds(width - margin - 180f, 18f, 180f, 34f);
      newsPanel.Bounds = Bounds(margin, top, newsWidth, contentHeight);
      newsTitle.Bounds = Bounds(22f, 20f, newsWidth - 44f, 32f);
      // The heading's height comes from its wrapped text, with at least 60 logical units, so a
      // long heading pushes the body down.
      int headingHeight = TextRenderer.MeasureText(newsHeading.Text, newsHeading.Font, new Size(px(newsWidth - 44f), int.MaxValue), TextFormatFlags.WordBreak).Height;
      newsHeading.Bounds = new Rectangle(px(22f), px(65f), px(newsWidth - 44f), Math.Max(px(60f), headingHeight + px(6f)));
      int bodyTop = newsHeading.Bottom + px(22f);
      int bodyWidth = px(newsWidth - 54f);
      int bodyHeight = TextRenderer.MeasureText(newsBody.Text, newsBody.Font, new Size(bodyWidth, int.MaxValue), TextFormatFlags.WordBreak).Height + px(12f);
      newsPanel.AutoScroll = true;
      // The body is at least as tall as the space left in the panel. Longer text makes it taller,
      // and the panel's AutoScroll then lets the user scroll it.
      newsBody.Bounds = new Rectangle(px(22f), bodyTop, bodyWidth, Math.Max(bodyHeight, newsPanel.Height - bodyTop - px(20f)));
      // The action column is at most 510 units wide and is centered in the space to the right of
      // the news panel.
      float column = Math.Min(510f, actionWidth);
      float columnLeft = actionLeft + (actionWidth - column) / 2f;
      // At the minimum height, 388 * 0.38 ≈ 147 lies inside the 140–220 clamp.
      float logoHeight = Math.Clamp(contentHeight * 0.38f, 140f, 220f);
      // The sum matches the y steps below (logo + 24, profile 32 + 18, play 64 + 14, settings 42 +
      // 12, repair 42). The block is centered vertically and pinned to the top when it does not
      // fit.
      float stack = logoHeight + 24f + 32f + 18f + 64f + 14f + 42f + 12f + 42f;
      float y = top + Math.Max(0f, (contentHeight - stack) / 2f);
      brandLogo.Bounds = Bounds(columnLeft - 6f, y, column + 12f, logoHeight);
      y += logoHeight + 24f;
      profile.Bounds = Bounds(columnLeft, y, column, 32f);
      // The tabs sit in the profile's slot, one unit higher and taller, because InitPolish hides
      // the profile box and shows the tabs instead.
      tabs.Bounds = Bounds(columnLeft, y - 1f, column, 36f);
      y += 50f;
      play.Bounds = Bounds(columnLeft, y, column, 64f);
      y += 78f;
      settings.Bounds = Bounds(columnLeft, y, column, 42f);
      y += 54f;
      repair.Bounds = Bounds(columnLeft, y, column, 42f);
      string[] names = new string[] { "website", "forum", "calendar", "account", "create_account" };
      float spacing = 16f;
      // Five links share the inner width with 16-unit gaps, so at 860 wide each is (804 - 64) / 5
      // = 148 units.
      float linkWidth = (inner - (names.Length - 1) * spacing) / names.Length;
      for (int index = 0; index < names.Length; index++)
        links[names[index]].Bounds = Bounds(margin + index * (linkWidth + spacing), linkTop, linkWidth, linkHeight);
      footerPanel.Bounds = Bounds(0f, height - footerHeight, width, footerHeight);
      float buttonWidth = 176f;
      float progressWidth = width - 2f * margin - buttonWidth - 24f;
      // An empty rate label gets zero width, so the status text takes the whole progress width.
      float rateWidth = rate.Text.Length > 0 ? Math.Min(290f, progressWidth * 0.45f) : 0f;
      status.Bounds = Bounds(margin, 10f, progressWidth - rateWidth, 25f);
      rate.Bounds = Bounds(margin + progressWidth - rateWidth, 10f, rateWidth, 25f);
      bar.Bounds = Bounds(margin, 42f, progressWidth, 12f);
      foot.Bounds = Bounds(margin, 61f, progressWidth, 24f);
      // foot and steps share the same rectangle, and ApplyPolish makes only one of them visible at
      // a time.
      steps.Bounds = Bounds(margin, 61f, progressWidth, 24f);
      installationInfo.Bounds = Bounds(margin, 94f, progressWidth, 26f);
      openFolder.Bounds = Bounds(width - margin - buttonWidth, 88f, buttonWidth, 32f);
      cancel.Bounds = Bounds(width - margin - buttonWidth, 48f, buttonWidth, 32f);
      retry.Bounds = Bounds(width - margin - buttonWidth, 9f, buttonWidth, 32f);
      // Passing false resumes without forcing an immediate layout pass. Invalidate repaints the
      // background, which depends on the new logo bounds.
      ResumeLayout(false);
      Invalidate();
    }

    /// <summary>
    /// Shrinks a form that does not fit its screen's working area (minus 40 wide and 72 tall, with
    /// floors of 400x300) and turns on scrolling, using the old client size as the scroll extent.
    /// For example, a 1366x728 area and a 1200x800 client give a limit of 1326x656 and a new client
    /// size of 1200x656.
    /// </summary>
    static internal void FitScreen(Form form)
    {
      Rectangle area = Screen.FromControl(form).WorkingArea;
      Size limit = new Size(Math.Max(400, area.Width - 40), Math.Max(300, area.Height - 72));
      if (form.ClientSize.Width <= limit.Width && form.ClientSize.Height <= limit.Height)
        return;
      form.AutoScroll = true;
      form.AutoScrollMinSize = form.ClientSize;
      form.ClientSize = new Size(Math.Min(form.ClientSize.Width, limit.Width), Math.Min(form.ClientSize.Height, limit.Height));
      // Only the vertical offset is clamped, so the title bar never moves above the top of the
      // working area.
      form.Location = new Point(area.Left + (area.Width - form.Width) / 2, area.Top + Math.Max(0, (area.Height - form.Height) / 2));
    }

    /// <summary>
    /// Rebuilt on every open so that the move item's enabled state reflects the current busy and
    /// game state.
    /// </summary>
    internal void RefreshFolderMenu()
    {
      folderMenu.Items.Clear();
      folderMenu.Items.Add(words["open_folder"], null, (_, _) =>
      {
        try
        {
          Process.Start(new ProcessStartInfo(root) { UseShellExecute = true });
        }
        catch (Exception error) when (error is IOException || error is Win32Exception)
        {
          // Only the exception type is logged, and the menu click otherwise does nothing.
          Program.Diagnostic("Game folder unavailable: " + error.GetType().Name);
        }
      });
      ToolStripItem move = folderMenu.Items.Add(words["move_folder"], null, (_, _) => MoveGame());
      move.Name = "moveGameFolder";
      // Moving needs an idle launcher, neither window slot (indexes 0 and 1) running a game, and
      // an active.txt file in the root.
      move.Enabled = !busy && Enumerable.Range(0, 2).All(index => !GameRunning(index)) && File.Exists(Path.Combine(root, "active.txt"));
    }

    private void ShowFolderActions()
    {
      RefreshFolderMenu();
      // Drops the menu down from the bottom-left corner of the folder button.
      folderMenu.Show(openFolder, 0, openFolder.Height);
    }

    private void MoveGame()
    {
      if (busy)
        return;
      using (FolderBrowserDialog chooser = new FolderBrowserDialog { Description = words["move_choose"], UseDescriptionForTitle = true, ShowNewFolderButton = true })
      {
        if (chooser.ShowDialog(this) != DialogResult.OK)
          return;
        string destination = chooser.SelectedPath;
        try
        {
          // A MoveException carries its own text key in Reason. Any other failure here is shown
          // with the move_close text.
          LauncherRelocation.ValidateDestination(root, destination);
          Program.RequireMoveClosed(root);
        }
        catch (Exception error)
        {
          MessageBox.Show(this, words[error is LauncherRelocation.MoveException refused ? refused.Reason : "move_close"], words["move_folder"]);
          return;
        }
        if (MessageBox.Show(this, string.Format(words["move_confirm"], root, destination), words["move_folder"], MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
          return;
        try
        {
          string current = Environment.ProcessPath;
          // The running executable must hash the same as MoS2Release.exe in the root, otherwise
          // the move is refused with the move_repair text.
          if (Program.HashFile(current) != Program.HashFile(Path.Combine(root, "MoS2Release.exe")))
            throw new LauncherRelocation.MoveException("move_repair");
          // The GUID in "N" format gives a fresh temp folder name on each attempt.
          string helperFolder = Path.Combine(Path.GetTempPath(), "GalviBexMove-" + Guid.NewGuid().ToString("N"));
          LauncherRelocation.Plain(helperFolder);
          Directory.CreateDirectory(helperFolder);
          string helper = Path.Combine(helperFolder, "GalviBexMove.exe");
          // The copy never overwrites, and the hash comparison that follows rejects a copy that
          // differs from the running executable.
          File.Copy(current, helper, false);
          if (Program.HashFile(helper) != Program.HashFile(current))
            throw new IOException("Move helper copy failed.");
          // Records version 1 and the helper's hash in .owner.json next to the helper.
          File.WriteAllBytes(Path.Combine(helperFolder, ".owner.json"), JsonSerializer.SerializeToUtf8Bytes(new Program.MoveHelperOwner(1, Program.HashFile(helper))));
          ProcessStartInfo start = new ProcessStartInfo(helper) { WorkingDirectory = helperFolder, UseShellExecute = false, CreateNoWindow = true };
          // ArgumentList quotes each argument separately, so paths with spaces reach the helper
          // intact. The helper also receives this process's id and the current language.
          foreach (string argument in new string[] { "relocate-helper", "--source", root, "--destination", destination, "--parent", Environment.ProcessId.ToString(), "--language", words.Language })
            start.ArgumentList.Add(argument);
          if (Process.Start(start) == null)
            throw new IOException("Move helper did not start.");
          // The window closes only after the helper process has started.
          Close();
        }
        catch (Exception error)
        {
          Program.Diagnostic("Prepare move: " + error.Message);
          MessageBox.Show(this, words[error is LauncherRelocation.MoveException refused ? refused.Reason : "move_failed"], words["move_folder"]);
        }
      }
    }

    /// <summary>
    /// Called once with the release-check delegate. It wires the tabs, timers and disposal so that
    /// later code can rely on latestRelease being set.
    /// </summary>
    private void InitPolish(Func<CancellationToken, Task<(bool, int)>> check)
    {
      latestRelease = check;
      profile.Visible = false;
      brandLogo.Visible = false;
      Controls.Add(tabs);
      // Mirrors the tab choice into the hidden profile box only when the index exists and differs,
      // so setting the same value twice is avoided.
      tabs.SelectedChanged += () =>
      {
        if (tabs.Selected < profile.Items.Count && profile.SelectedIndex != tabs.Selected)
          profile.SelectedIndex = tabs.Selected;
      };
      rate.ForeColor = Gold;
      rate.BackColor = Ink;
      footerPanel.Controls.Add(rate);
      footerPanel.Controls.Add(steps);
      for (int index = 0; index < embers.Length; index++)
        embers[index] = NewEmber(true);
      fx.Tick += (_, _) => Animate();
      recheck.Tick += async (_, _) => await BackgroundCheck();
      Load += (_, _) =>
      {
        // Records the start time that Animate works from.
        fxLast = Environment.TickCount64;
        if (motion)
        {
          Opacity = 0d;
          fx.Start();
        }
        recheck.Start();
      };
      // Releases the two timers and the cached background bitmap along with the form.
      Disposed += (_, _) =>
      {
        fx.Dispose();
        recheck.Dispose();
        scene?.Dispose();
        scene = null;
      };
    }

    private void ApplyPolish()
    {
      bool signedOut = false;
      for (int index = 0; index < 2; index++)
      {
        // A running account name wins over a signed-in account name. With neither, the tab shows
        // only its window label and counts as signed out.
        string name = runningAccounts[index].Length > 0 ? runningAccounts[index] : accounts[index].Authenticated ? accounts[index].AccountName : "";
        signedOut |= name.Length == 0;
        tabs.Labels[index] = words[index == 1 ? "window2" : "window1"] + (name.Length > 0 ? " · " + name : "");
        tabs.Open[index] = GameRunning(index);
      }
      // The tooltip appears when at least one of the two slots has no name.
      installationHint.SetToolTip(tabs, signedOut ? words["signed_out"] : "");
      tabs.Enabled = !busy;
      // A SelectedIndex of -1 (no selection) maps to the first tab.
      tabs.Selected = Math.Max(0, profile.SelectedIndex);
      // Only an active update swaps the footer text for the step list and animates the bar.
      // Otherwise the play progress, the speed samples and the rate text are reset.
      bool downloading = busy && updating;
      steps.Visible = downloading;
      foot.Visible = !downloading;
      bar.Running = downloading;
      if (downloading)
        ShowSteps(bar.Value);
      else
      {
        play.Progress = null;
        samples.Clear();
        if (rate.Text.Length > 0)
          rate.Text = "";
      }
      // The play button glows only when the launcher is ready and idle, play is enabled and the
      // server is not marked down.
      play.Glow = ready && !busy && play.Enabled && !serverDown;
      play.Invalidate();
      SyncYou();
    }

    private void ShowSteps(int percent)
    {
      // The step index is 0–4, where 4 means every step is done.
      steps.Show(new string[] { words["step_check"], words["step_download"], words["step_verify"], words["step_install"] }, percent >= 100 ? 4 : percent >= 95 ? 3 : percent >= 87 ? 2 : percent >= 5 ? 1 : 0);
    }

    /// <summary>
    /// Ignored unless an update is running. Text that does not parse as a download clears the speed
    /// samples and the rate label.
    /// </summary>
    private void ShowProgress(string text, int percent)
    {
      if (!updating)
        return;
      percent = Math.Clamp(percent, 0, 100);
      play.Progress = percent;
      play.UpdatingText = string.Format(words["updating"], percent);
      play.Invalidate();
      ShowSteps(percent);
      string rateText = rate.Text;
      long now = Environment.TickCount64;
      if (TryParseDownload(text, out long done, out long total))
      {
        if (samples.Count > 0)
        {
          // Values are in megabytes. The window restarts when the count goes backwards, or when it
          // jumps by 32 MB or more less than a second after the last sample, so a new file or a
          // burst does not skew the speed.
          if (done < lastSample.Item2 || done - lastSample.Item2 >= 32L && now - lastSample.Item1 < 1000L)
            samples.Clear();
        }
        lastSample = (now, done);
        samples.Enqueue(lastSample);
        // Keeps about the last 8 seconds of samples, and always at least one.
        while (samples.Count > 1 && now - samples.Peek().Item1 > 8000L)
          samples.Dequeue();
        status.Text = string.Format(words["download_detail"], Megabytes(done), Megabytes(total));
        // The rate is recalculated at most every 500 ms, and the previous text stays in place in
        // between.
        if (now - rateShown >= 500L)
        {
          (long, long) oldest = samples.Peek();
          double seconds = (now - oldest.Item1) / 1000d;
          // Speed is measured against the oldest kept sample and needs at least 1.5 s of history.
          // For example, 100 MB at 0 s and 180 MB at 4 s give 20 MB/s, and 320 MB left gives 16 s,
          // which TimeLeft shows as 20 seconds.
          double speed = seconds >= 1.5 ? (done - oldest.Item2) / seconds : 0d;
          rateText = speed > 0.05 ? string.Format(words["download_rate"], speed.ToString(speed >= 10d ? "0" : "0.0", CultureInfo.CurrentCulture), TimeLeft((total - done) / speed)) : "";
          rateShown = now;
        }
      }
      else
      {
        samples.Clear();
        rateText = "";
      }
      if (rate.Text != rateText)
      {
        // Only a switch between empty and non-empty text changes the status and rate widths, so
        // only that switch triggers a new layout.
        bool resize = (rate.Text.Length == 0) != (rateText.Length == 0);
        rate.Text = rateText;
        if (resize)
          LayoutLauncher();
      }
    }

    /// <summary>
    /// Accepts text such as "Downloading · 120 / 850 MB": the first '·', the first '/' and the last
    /// " MB" must appear in that order. NumberStyles.None allows digits only, and total must be
    /// positive and at least done.
    /// </summary>
    static private bool TryParseDownload(string text, out long done, out long total)
    {
      done = total = 0L;
      if (!text.StartsWith("Downloading", StringComparison.Ordinal))
        return false;
      int dot = text.IndexOf('·');
      int slash = text.IndexOf('/');
      int unit = text.LastIndexOf(" MB", StringComparison.Ordinal);
      return dot > 0 && slash > dot && unit > slash
        && long.TryParse(text.AsSpan(dot + 1, slash - dot - 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out done)
        && long.TryParse(text.AsSpan(slash + 1, unit - slash - 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out total)
        && total > 0L && done <= total;
    }

    /// <summary>
    /// Input is in megabytes, so 512 gives "512 MB" and 1536 gives "1.5 GB".
    /// </summary>
    static private string Megabytes(long value)
    {
      if (value < 1024L)
        return value.ToString() + " MB";
      return (value / 1024d).ToString("0.0", CultureInfo.CurrentCulture) + " GB";
    }

    /// <summary>
    /// Under 55 s the value rounds up to a multiple of 5 with a minimum of 5 (12 s gives 15). Under
    /// an hour it shows whole minutes rounded up (61 s gives 2). Longer times show hours and
    /// truncated minutes (5000 s gives 1 hour 23 minutes).
    /// </summary>
    private string TimeLeft(double seconds)
    {
      if (seconds < 55d)
        return Math.Max(5, (int)Math.Ceiling(seconds / 5d) * 5).ToString() + words["unit_second"];
      if (seconds < 3600d)
        return ((int)Math.Ceiling(seconds / 60d)).ToString() + words["unit_minute"];
      return ((int)(seconds / 3600d)).ToString() + words["unit_hour"] + " " + ((int)(seconds % 3600d / 60d)).ToString() + words["unit_minute"];
    }

    /// <summary>
    /// Once a newer release has been seen, it returns true without asking again. A check that is
    /// already running, or one within 60 s of the last success, returns false.
    /// </summary>
    private async Task<bool> NewerRelease()
    {
      if (newerKnown)
        return true;
      if (checkingNewer || Environment.TickCount64 - lastCheck < 60000L)
        return false;
      checkingNewer = true;
      try
      {
        (bool newer, int build) = await Task.Run(() => latestRelease(infoCancellation.Token));
        // Only a successful check sets lastCheck, so after a failure the next tick tries again.
        lastCheck = Environment.TickCount64;
        newerKnown = newer;
        if (build > 0 && build != latestBuild)
        {
          latestBuild = build;
          ShowInstallationInfo();
        }
        return newer;
      }
      catch (Exception error) when (error is not OutOfMemoryException)
      {
        Program.Diagnostic("Update check skipped: " + error.GetType().Name);
        return false;
      }
      finally
      {
        checkingNewer = false;
      }
    }

    /// <summary>
    /// Fetches only the build number, to show the installed build against the latest. It ignores
    /// the newer flag and does nothing if the form was disposed meanwhile.
    /// </summary>
    private async Task LearnLatest()
    {
      try
      {
        int build = (await Task.Run(() => latestRelease(infoCancellation.Token))).Item2;
        if (build > 0 && !IsDisposed)
        {
          latestBuild = build;
          ShowInstallationInfo();
        }
      }
      catch (Exception error) when (error is not OutOfMemoryException)
      {
        Program.Diagnostic("Latest version unknown: " + error.GetType().Name);
      }
    }

    /// <summary>
    /// For example, installed 40 with latest 42 shows the client_behind text. When latestBuild is 0
    /// (unknown), only the number is shown.
    /// </summary>
    private string ClientText(int installed)
    {
      if (latestBuild > 0)
      {
        if (installed < latestBuild)
          return string.Format(words["client_behind"], installed, latestBuild);
        return string.Format(words["client_latest"], installed);
      }
      return installed.ToString();
    }

    private string ReadyNote()
    {
      int? build = installation?.Build;
      if (build.HasValue && latestBuild > 0 && build.Value >= latestBuild)
        return string.Format(words["ready_version"], build.Value);
      return words["verified"];
    }

    /// <summary>
    /// Timer callback. The busy and disposed state is checked again after the await, because it can
    /// change while the release check runs.
    /// </summary>
    private async Task BackgroundCheck()
    {
      bool skip = busy || !ready || IsDisposed;
      if (!skip)
        skip = !await NewerRelease();
      if (skip || busy || IsDisposed)
        return;
      if (GameRunning(WindowSlot.First) || GameRunning(WindowSlot.Second))
      {
        status.Text = words["update_close_game"];
        return;
      }
      await Start(false);
    }

    /// <summary>
    /// English users get the detailed text from UpdateErrorText, while other languages get a
    /// translated key, or nothing for a cancellation.
    /// </summary>
    private string ErrorHint(Exception error)
    {
      if (error is OperationCanceledException)
        return words.Language == "en" ? Program.UpdateErrorText(error) : "";
      if (error is Program.GameOpenException)
        return words["error_game_open"];
      if (error is Program.InstallSpaceException)
        return words.Language == "en" ? error.Message : words["error_space"];
      // Walks the whole InnerException chain, so a network error wrapped in another exception
      // still maps to error_network.
      for (Exception? inner = error; inner != null; inner = inner.InnerException)
      {
        if (inner is HttpRequestException || inner is SocketException || inner is TimeoutException)
          return words["error_network"];
      }
      return words.Language == "en" ? Program.UpdateErrorText(error) : words["repair_help"];
    }

    private void EnsureScene()
    {
      Rectangle logoBounds = brandLogo.Bounds;
      if (scene != null && sceneSize == ClientSize && sceneLogo == logoBounds)
        return;
      scene?.Dispose();
      scene = new Bitmap(ClientSize.Width, ClientSize.Height, PixelFormat.Format32bppPArgb);
      sceneSize = ClientSize;
      sceneLogo = logoBounds;
      using (Graphics graphics = Graphics.FromImage(scene))
      {
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.Clear(Ink);
        // Cover scaling fills the whole client area and crops the overflow evenly. A 1920x1080
        // image in a 1000x700 client scales by 0.648, and the 1244-wide result starts at x ≈ -122.
        float scale = Math.Max((float)ClientSize.Width / landscape.Width, (float)ClientSize.Height / landscape.Height);
        graphics.DrawImage(landscape, new RectangleF((ClientSize.Width - landscape.Width * scale) / 2f, (ClientSize.Height - landscape.Height * scale) / 2f, landscape.Width * scale, landscape.Height * scale));
        // A horizontal darkening layer runs from alpha 130 on the left to alpha 60 on the right.
        using (LinearGradientBrush shade = new LinearGradientBrush(ClientRectangle, Color.FromArgb(130, 5, 10, 12), Color.FromArgb(60, 8, 8, 8), 0f))
          graphics.FillRectangle(shade, ClientRectangle);
        if (logoBounds.Width > 0 && logoBounds.Height > 0)
        {
          // The logo is fitted inside its bounds with its aspect ratio kept and centered on both
          // axes.
          float fit = Math.Min((float)logoBounds.Width / logo.Width, (float)logoBounds.Height / logo.Height);
          float logoWidth = logo.Width * fit;
          float logoHeight = logo.Height * fit;
          graphics.DrawImage(logo, logoBounds.X + (logoBounds.Width - logoWidth) / 2f, logoBounds.Y + (logoBounds.Height - logoHeight) / 2f, logoWidth, logoHeight);
        }
      }
    }
  }
}
