/*
 * Runs the game executable once per renderer (Vulkan, Direct3D 12, OpenGL) in benchmark mode, then
 * checks the JSON result each run writes and recommends a rendering mode. Compare drives the loop.
 * AddArguments supplies the renderer flags, Validate rejects receipts that don't match the run,
 * and Recommend ranks the accepted results. Each run gets a fresh GUID token and its own profile
 * directory, so a leftover result file fails the token check. The whole session is saved as
 * Comparison.json under the evidence root.
 */
using System.Diagnostics;
using System.Text.Json;
static class LauncherGraphics {
	public static readonly string[] Modes = ["automatic", "vulkan", "opengl", "directx12"];
	public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
	/// <summary>
	/// Null or unknown values fall back to "automatic", for which AddArguments adds no renderer
	/// flags.
	/// </summary>
	public static string Normalize(string? value) => Modes.Contains(value) ? value! : "automatic";
	public static void AddArguments(ProcessStartInfo start, string mode) {
		switch (Normalize(mode)) {
			case "directx12": foreach (var arg in new[] { "--rendering-method", "forward_plus", "--rendering-driver", "d3d12" }) start.ArgumentList.Add(arg); break;
			case "vulkan": foreach (var arg in new[] { "--rendering-method", "forward_plus", "--rendering-driver", "vulkan" }) start.ArgumentList.Add(arg); break;
			case "opengl": foreach (var arg in new[] { "--rendering-method", "gl_compatibility", "--rendering-driver", "opengl3" }) start.ArgumentList.Add(arg); break;
		}
	}
	public sealed record Sample(string Name, int Frames, double ElapsedMs, double MeanMs, double MedianMs, double P95Ms, double P99Ms);
	public sealed record Receipt(int Version, string Token, int Build, string Status, string Failure, string Driver, string Adapter, int Width, int Height, Sample[] Scenarios);
	public sealed record Result(string Mode, string State, Receipt? Receipt = null) {
		/// <summary>
		/// Mean of the per-scenario 95th-percentile frame times, where lower is better. A result
		/// without a receipt scores positive infinity, so it sorts last.
		/// </summary>
		internal double Score => Receipt != null ? Receipt.Scenarios.Average(x => x.P95Ms) : Double.PositiveInfinity;
	}
	public sealed record Comparison(Result[] Results, string? Recommendation);
	public static Receipt Validate(string text, string token, int build, string mode) {
		var receipt = JsonSerializer.Deserialize<Receipt>(text, Json) ?? throw new InvalidDataException("Missing graphics result.");
		// Any mode other than vulkan or directx12, including "automatic", expects the receipt to
		// report "opengl3".
		var expected = mode == "vulkan" ? "vulkan" : mode == "directx12" ? "d3d12" : "opengl3";
		if (receipt.Version != 1 || receipt.Token != token || receipt.Build != build || receipt.Status != "ok" || receipt.Driver != expected || String.IsNullOrWhiteSpace(receipt.Adapter) || receipt.Width != 1280 || receipt.Height != 720 || receipt.Scenarios == null || receipt.Scenarios.Length != 3) throw new InvalidDataException("Incomplete or unexpected graphics result.");
		if (!receipt.Scenarios.Select(x => x.Name).SequenceEqual(["town", "woodland", "combat"])) throw new InvalidDataException("Different graphics workload.");
		foreach (var sample in receipt.Scenarios) {
			// Elapsed time must be between 5.5 and 30 s, and the percentiles must run median ≤ P95
			// ≤ P99. The mean must match elapsed/frames within 0.1 ms. For example, 6000 ms over
			// 600 frames gives 10 ms, so a reported mean of 10.2 fails.
			if (sample.Frames is < 30 or > 1_000_000 || !Double.IsFinite(sample.ElapsedMs) || sample.ElapsedMs < 5_500 || sample.ElapsedMs > 30_000 || new[] { sample.MeanMs, sample.MedianMs, sample.P95Ms, sample.P99Ms }.Any(v => !Double.IsFinite(v) || v <= 0 || v > 30_000) || sample.P95Ms < sample.MedianMs || sample.P99Ms < sample.P95Ms || Math.Abs(sample.MeanMs - sample.ElapsedMs / sample.Frames) > .1) throw new InvalidDataException("Invalid graphics timing.");
		}
		return receipt;
	}
	public static string? Recommend(IReadOnlyList<Result> results) {
		// Only "ok" results with a receipt compete, sorted fastest first. None gives null, and one
		// gives its mode.
		var valid = results.Where(x => x.State == "ok" && x.Receipt != null).OrderBy(x => x.Score).ToArray(); if (valid.Length == 0) return null; if (valid.Length == 1) return valid[0].Mode;
		// Vulkan within 10% of the best score yields "automatic". For example, with a best of 10
		// ms, Vulkan at 10.8 gives a ratio of 1.08, so "automatic"; Vulkan at 11.5 gives the
		// fastest mode. Vulkan winning gives a ratio of 1, so "automatic".
		var vulkan = valid.FirstOrDefault(x => x.Mode == "vulkan"); return vulkan != null && vulkan.Score / valid[0].Score < 1.10 ? "automatic" : valid[0].Mode;
	}
	public static async Task<Comparison> Compare(string executable, int build, string evidenceRoot, CancellationToken token, Action<string> progress) {
		var results = new List<Result>(); var session = Path.Combine(evidenceRoot, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(session);
		foreach (var mode in new[] { "vulkan", "directx12", "opengl" }) {
			token.ThrowIfCancellationRequested(); progress(mode); var id = Guid.NewGuid().ToString("N"); var profile = Path.Combine(session, mode); Directory.CreateDirectory(profile);
			var start = new ProcessStartInfo(executable) { WorkingDirectory = Path.GetDirectoryName(executable), UseShellExecute = false, CreateNoWindow = true };
			// The id follows "--" as a user argument. Redirecting APPDATA and LOCALAPPDATA places
			// the game's user data, including the result file, inside this run's profile.
			AddArguments(start, mode); start.ArgumentList.Add("--windowed"); start.ArgumentList.Add("--audio-driver"); start.ArgumentList.Add("Dummy"); start.ArgumentList.Add("--log-file"); start.ArgumentList.Add(Path.Combine(profile, "Engine.log")); start.ArgumentList.Add("--"); start.ArgumentList.Add("--graphics-benchmark=" + id); start.Environment["APPDATA"] = profile; start.Environment["LOCALAPPDATA"] = profile;
			Result result;
			using (var process = Process.Start(start) ?? throw new IOException("Graphics test could not start.")) {
				// The 170-second limit applies per run, and linking it means caller cancellation
				// also ends the wait.
				using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(170));
				try {
					await process.WaitForExitAsync(timeout.Token);
					token.ThrowIfCancellationRequested();
					var file = Path.Combine(profile, "Godot", "app_userdata", "Myth of Soma-Reborn", "graphics_benchmark", id + ".json");
					// Checked in order: a failed exit or missing file is "unavailable". Error
					// lines in the log, a file over 64 KiB, or a failed validation are
					// "incomplete".
					if (process.ExitCode != 0 || !File.Exists(file)) result = new(mode, "unavailable");
					else if (File.ReadLines(Path.Combine(profile, "Engine.log")).Any(line => line.StartsWith("ERROR:") || line.StartsWith("SCRIPT ERROR:") || line.StartsWith("SHADER ERROR:"))) result = new(mode, "incomplete");
					else if (new FileInfo(file).Length > 65_536) result = new(mode, "incomplete");
					else {
						try { result = new(mode, "ok", Validate(await File.ReadAllTextAsync(file, token), id, build, mode)); }
						catch (Exception ex) when (ex is JsonException or InvalidDataException or NullReferenceException) { result = new(mode, "incomplete"); }
					}
				} catch (OperationCanceledException) {
					// Either the timeout or the caller lands here. The process tree is killed and
					// awaited without a token. Caller cancellation is then rethrown, so only a
					// real timeout is recorded as "timeout".
					if (!process.HasExited) { process.Kill(true); await process.WaitForExitAsync(CancellationToken.None); }
					token.ThrowIfCancellationRequested();
					result = new(mode, "timeout");
				}
			}
			results.Add(result);
		}
		var comparison = new Comparison([.. results], Recommend(results));
		await File.WriteAllTextAsync(Path.Combine(session, "Comparison.json"), JsonSerializer.Serialize(comparison, Json), token);
		return comparison;
	}
}
