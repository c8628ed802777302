/*
 * Lists weekly event-time votes and records the user's vote, and runs a game-folder move in a
 * modal window. The vote window rebuilds one card per vote row after each refresh. Each card's
 * button sends the chosen hour, checks that the reply echoes the same event, week and hour, and
 * then reloads every card. The move window runs the move on a worker thread, passes progress back
 * to the UI thread and keeps itself open until the move ends, then starts the executable from the
 * new folder.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Reflection;
using System.Text.Json;

internal static partial class Program
{
	internal sealed partial class EventVoteWindow : Form
	{
		/// <summary>
		/// Returns at once while another operation holds the busy flag. It refreshes the session
		/// first, then fetches and parses the rows before replacing any card, so a failed fetch
		/// leaves the old cards showing.
		/// </summary>
		private async Task RefreshVotes()
		{
			if (busy) return;
			SetBusy(true);
			status.Text = words["loading"];
			try
			{
				await api.Refresh(lifetime.Token);
				var rows = LauncherEventVote.Parse(await api.EventVotes(lifetime.Token));
				// The window may have closed during the awaits, and controls must not be touched
				// after disposal.
				if (IsDisposed || lifetime.IsCancellationRequested) return;
				// Removing a control from its parent does not dispose it, so each old card is
				// disposed here.
				foreach (var card in cards) { list.Controls.Remove(card); card.Dispose(); }
				cards.Clear();
				foreach (var row in rows) AddCard(row);
				login.Visible = !api.Authenticated;
				status.Text = api.Authenticated ? words["voting_as"] + " " + api.AccountName : words["vote_signin"];
				FitCards();
			}
			catch (Exception exception) when (ServiceFailure(exception))
			{
				// Only exceptions that ServiceFailure accepts are caught; any other exception
				// propagates after the finally block clears the busy flag.
				if (!IsDisposed && !lifetime.IsCancellationRequested) status.Text = exception is AccountServiceException failure ? failure.Message : words["vote_unavailable"];
			}
			finally { if (!IsDisposed) SetBusy(false); }
		}

		private void AddCard(LauncherEventVote row)
		{
			Label Label(string text) { return new Label { AutoSize = true, UseMnemonic = false, Text = text, Dock = DockStyle.Top, Margin = new(0, 0, 0, 8) }; }
			var panel = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, BackColor = Color.FromArgb(25, 33, 34), Padding = new(14), Margin = new(0, 8, 0, 8) };
			panel.ColumnStyles.Add(new(SizeType.Percent, 100));
			var title = Label(words["event_" + row.EventId]); title.ForeColor = LauncherWindow.Gold; title.Font = new(Font.FontFamily, 12, FontStyle.Bold); panel.Controls.Add(title);
			// "GMT Standard Time" is the Windows zone for the UK, so converted times follow the
			// summer-time shift.
			var london = TimeZoneInfo.FindSystemTimeZoneById("GMT Standard Time");
			string When(DateTimeOffset date) { return TimeZoneInfo.ConvertTime(date, london).ToString("ddd d MMM, HH:mm", System.Globalization.CultureInfo.CurrentCulture) + " UK"; }
			panel.Controls.Add(Label(words["vote_leading"] + " " + When(row.ProposedStart) + "\n" + words["vote_closes"] + " " + When(row.Closes) + " · " + words["vote_total"] + " " + row.Total));
			var choices = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Top };
			var hour = new ComboBox { Name = "eventHour" + row.EventId, AccessibleName = words["vote_hour"] + " · " + words["event_" + row.EventId], DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
			// Builds exactly 24 items so that an item's index equals its hour; row.Hours must
			// therefore hold at least 24 counts.
			hour.Items.AddRange(Enumerable.Range(0, 24).Select(h => $"{h:D2}:00 UK · {row.Hours[h]} {words["vote_count"]}").ToArray());
			// A negative MyHour means no vote yet, so the leading hour is preselected. For
			// example, MyHour -1 with LeadingHour 19 selects "19:00 UK".
			hour.SelectedIndex = row.MyHour >= 0 ? row.MyHour : row.LeadingHour;
			var vote = LauncherWindow.MakeButton("vote" + row.EventId); vote.Text = words[row.MyHour < 0 ? "save_vote" : "replace_vote"]; vote.AutoSize = true; vote.MinimumSize = new(150, 32);
			// Computed once when the card is built, so a card stays enabled after the closing time
			// passes until the next refresh.
			var enabled = api.Authenticated && !row.Fixed && DateTimeOffset.UtcNow < row.Closes;
			hour.Enabled = vote.Enabled = enabled;
			choices.Controls.Add(hour); choices.Controls.Add(vote); panel.Controls.Add(choices);
			panel.Controls.Add(Label(row.Fixed ? words["vote_fixed"] : row.MyHour < 0 ? words["vote_none"] : words["vote_yours"] + " " + row.MyHour.ToString("D2") + ":00 UK"));
			vote.Click += async (_, _) =>
			{
				if (busy) return;
				SetBusy(true);
				status.Text = words["loading"];
				try
				{
					var selected = hour.SelectedIndex;
					var result = await api.Vote(row.EventId, row.WeekKey, selected, lifetime.Token);
					// The reply counts only if it is accepted and repeats the event, week and hour
					// that were sent; any mismatch is reported as an uncertain vote.
					if (!result.GetProperty("accepted").GetBoolean() || result.GetProperty("eventId").GetInt32() != row.EventId || result.GetProperty("weekKey").GetInt32() != row.WeekKey || result.GetProperty("hour").GetInt32() != selected) throw new InvalidDataException("Vote was not confirmed.");
					if (IsDisposed || lifetime.IsCancellationRequested) return;
					// The busy flag is cleared first because RefreshVotes returns immediately
					// while it is set.
					SetBusy(false);
					await RefreshVotes();
				}
				catch (Exception exception) when (ServiceFailure(exception))
				{
					if (!IsDisposed && !lifetime.IsCancellationRequested) status.Text = exception is AccountServiceException failure ? failure.Message : words["vote_uncertain"];
				}
				finally { if (!IsDisposed) SetBusy(false); }
			};
			cards.Add(panel); list.Controls.Add(panel);
		}

		/// <summary>
		/// These types cover network, cancellation, parsing and missing-field failures from the
		/// service and the JSON reply.
		/// </summary>
		private static bool ServiceFailure(Exception e) { return e is AccountServiceException or HttpRequestException or OperationCanceledException or JsonException or InvalidDataException or KeyNotFoundException or InvalidOperationException or FormatException or OverflowException; }
		protected override void Dispose(bool disposing)
		{
			// The flag keeps the token source from being cancelled twice. Cancelling it makes
			// pending service calls stop, and the guards after each await skip UI updates.
			if (disposing && !disposed) { disposed = true; lifetime.Cancel(); lifetime.Dispose(); }
			base.Dispose(disposing);
		}
	}

	private sealed record MoveHelperOwner(int Version, string Sha256);

	internal sealed class RelocationWindow : Form
	{
		private readonly LauncherText words;
		private readonly CancellationTokenSource cancellation = new();
		private readonly Label status = new();
		private readonly ProgressBar progress = new();
		private readonly Button cancel;
		/// <summary>
		/// Volatile because the progress callback sets it on the worker thread while the UI
		/// thread's button and closing handlers read it.
		/// </summary>
		private volatile bool finalizing;
		private bool finished;

		internal RelocationWindow(string source, string destination, string language)
		{
			LauncherIcon.Apply(this);
			words = new() { Language = LauncherText.Codes.Contains(language) ? language : "en" };
			Text = words["move_folder"];
			ClientSize = new(620, 240);
			Font = new("Segoe UI", 10F);
			BackColor = LauncherWindow.Ink;
			ForeColor = LauncherWindow.Paper;
			AutoScaleDimensions = new(96F, 96F);
			AutoScaleMode = AutoScaleMode.Dpi;
			StartPosition = FormStartPosition.CenterScreen;
			MaximizeBox = false;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			var label = LauncherWindow.LabelAt(string.Format(words["move_destination"], destination), 24, 20, 572, 90, 10F); label.AutoEllipsis = true; Controls.Add(label);
			status.SetBounds(24, 116, 572, 28); status.Text = words["move_working"]; Controls.Add(status);
			progress.SetBounds(24, 154, 572, 12); Controls.Add(progress);
			cancel = LauncherWindow.MakeButton("cancelMove"); cancel.Text = words["cancel"]; cancel.SetBounds(396, 188, 200, 36);
			// From 95 percent onward the move is finishing, so cancel requests are ignored.
			cancel.Click += (_, _) => { if (!finalizing) cancellation.Cancel(); };
			Controls.Add(cancel);
			// Closing is refused until the move ends; a close request becomes a cancellation
			// unless the move is finishing.
			FormClosing += (_, e) => { if (!finished) { e.Cancel = true; if (!finalizing) cancellation.Cancel(); } };
			Shown += async (_, _) =>
			{
				LauncherWindow.FitScreen(this);
				bool transferred = false;
				try
				{
					var result = await Task.Run(() => LauncherRelocation.Move(source, destination, VerifyMovableGame, () => RequireMoveClosed(source), cancellation.Token, p =>
					{
						// Two thresholds apply: at 90 the status reads "verifying", and at 95
						// cancelling stops. For example, 92 shows verifying while Cancel is still
						// enabled.
						if (p >= 95) finalizing = true;
						BeginInvoke(() => { progress.Value = p; status.Text = words[p >= 90 ? "move_verifying" : "move_working"]; cancel.Enabled = p < 95; });
					}, () => LauncherMoveIntegration.Activate(source, destination)));
					// Set after Move returns, so a later failure, such as the launch, reports that
					// the files moved and the new folder should be opened.
					transferred = true;
					MessageBox.Show(this, string.Format(words[result.OriginalFolderRemoved ? "move_done" : "move_done_retained"], destination), words["move_folder"]);
					// Starts the executable from the destination directly, without the shell, and
					// passes the new install root.
					Process.Start(new ProcessStartInfo(Path.Combine(destination, "MoS2Release.exe")) { WorkingDirectory = destination, UseShellExecute = false, ArgumentList = { "launch", "--install-root", destination } });
				}
				catch (Exception exception) { MessageBox.Show(this, !transferred ? words[exception is OperationCanceledException ? "move_cancelled" : exception is LauncherRelocation.MoveException move ? move.Reason : "move_failed"] : string.Format(words["move_open_new"], destination), words["move_folder"]); }
				finally { finished = true; Close(); }
			};
		}
		/// <summary>
		/// Disposed here only; the token source is not cancelled on disposal.
		/// </summary>
		protected override void Dispose(bool disposing) { if (disposing) cancellation.Dispose(); base.Dispose(disposing); }
	}

	internal static partial class LauncherMotion
	{
		/// <summary>
		/// Declares the user32 SystemParametersInfo call with an int out parameter.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int SystemParametersInfo(uint action, uint parameter, out int value, uint flags);
	}
}
