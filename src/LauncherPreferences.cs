/*
 * Edits a settings file outside the game. The constructor snapshots the file text, and Read,
 * Number and Flag query only that snapshot. Write calls collect values in the edits map, which
 * Save then merges into the snapshot. Save refuses while a MoS2 process is running or when the
 * file on disk no longer matches the snapshot. It writes the merged text to a temporary file and
 * then swaps it into place. A fresh instance must be made to see the newly saved values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

internal sealed class LauncherPreferences
{
    internal readonly string PathName;
    readonly string original;

    // Values written since the file was read, saved together by Save().
    readonly Dictionary<(string Section, string Key), string> edits = new();

    internal LauncherPreferences(string path)
    {
        PathName = path;
        // A missing file reads as empty text, so reads return their fallbacks and Save creates the
        // file.
        original = File.Exists(path) ? File.ReadAllText(path) : "";
    }

    /// <summary>
    /// The empty segment for the first client is skipped by Path.Combine, so its file sits directly
    /// in the app folder.
    /// </summary>
    internal static string ProfilePath(bool second) =>
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData),
            "Godot", "app_userdata", "Myth of Soma-Reborn",
            second ? "second_client" : "", "settings.cfg");

    internal string Read(string section, string key, string fallback)
    {
        var current = "";
        var value = fallback;
        // Lines are split on '\n' only, and Trim drops any trailing '\r'. Keys before the first
        // header belong to section "". When a key repeats, the last one wins.
        foreach (var raw in original.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                current = line[1..^1];
                continue;
            }
            if (current == section
                && Split(line, out var name, out var found)
                && name == key)
            {
                value = found.Trim('"');
            }
        }
        return value;
    }

    /// <summary>
    /// A parsed value is clamped, while unparsable text returns the fallback unclamped; with min 0
    /// and max 100, a stored 250 reads as 100.
    /// </summary>
    internal int Number(string section, string key, int fallback,
        int min, int max) =>
        int.TryParse(Read(section, key, fallback.ToString()),
            out var value)
            ? Math.Clamp(value, min, max)
            : fallback;

    internal bool Flag(string section, string key, bool fallback) =>
        bool.TryParse(
                Read(section, key, fallback.ToString()), out var value)
            ? value
            : fallback;

    static bool Split(string line, out string key, out string value)
    {
        value = key = "";
        // Lines starting with ';' or '#' are comments, and a line with no '=' or a leading '=' is
        // not a key/value line.
        if (line.StartsWith(';') || line.StartsWith('#'))
        {
            return false;
        }
        var split = line.IndexOf('=');
        if (split < 1)
        {
            return false;
        }
        key = line[..split].Trim().Trim('"');
        value = line[(split + 1)..].Trim();
        return true;
    }

    internal static void RequireClosed()
    {
        foreach (var process in Process.GetProcessesByName("MoS2"))
        {
            using (process)
            {
                if (!process.HasExited)
                {
                    throw new IOException("Close both game windows " +
                        "before saving settings.");
                }
            }
        }
    }

    internal string Merge(
        Dictionary<(string Section, string Key), string> edits)
    {
        // The copy tracks which edits are still unwritten, so the caller's map is left unchanged.
        var pending = new Dictionary<(string, string), string>(edits);
        var lines = new List<string>();
        var section = "";
        // Appends this section's unwritten edits. It runs just before a new header, so new keys
        // land at the end of the section they belong to.
        void WriteRemaining()
        {
            foreach (var item in pending
                .Where(p => p.Key.Item1 == section)
                .ToArray())
            {
                lines.Add($"{item.Key.Item2}={item.Value}");
                pending.Remove(item.Key);
            }
        }
        foreach (var raw in original.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                WriteRemaining();
                section = line[1..^1];
                lines.Add(raw);
                continue;
            }
            // Lookup uses edits, not pending, so every copy of a repeated key is replaced. The
            // line is rewritten as key=value, and the original spacing and quotes around the key
            // are dropped.
            if (Split(line, out var key, out var _)
                && edits.TryGetValue((section, key), out var replacement))
            {
                lines.Add($"{key}={replacement}");
                pending.Remove((section, key));
                continue;
            }
            lines.Add(raw);
        }
        WriteRemaining();
        // Edits for sections the file lacks become new sections at the end, each preceded by a
        // blank line.
        foreach (var group in pending.GroupBy(p => p.Key.Item1))
        {
            lines.Add("");
            lines.Add($"[{group.Key}]");
            foreach (var item in group)
            {
                lines.Add($"{item.Key.Item2}={item.Value}");
            }
        }
        // Output always uses CRLF and ends with exactly one line break, whatever the original line
        // endings were.
        return string.Join("\r\n", lines).TrimEnd() + "\r\n";
    }

    internal void Write(string section, string key, int value) =>
        edits[(section, key)] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    internal void Write(string section, string key, string value) =>
        edits[(section, key)] = value;

    /// <summary>
    /// The renderer is stored as its normalized mode, the window mode as 3 for fullscreen and 0
    /// for windowed, and the monitor by its index.
    /// </summary>
    internal void WriteGraphics(string renderer, bool fullscreen, int monitor)
    {
        Write("Graphics", "Renderer", LauncherGraphics.Normalize(renderer));
        Write("Graphics", "Window Mode", fullscreen ? 3 : 0);
        Write("Graphics", "Monitor", monitor);
    }

    /// <summary>
    /// Saving is refused while a game window is open, since the game writes this file too.
    /// </summary>
    internal void Save()
    {
        RequireClosed();
        Save(edits);
    }

    /// <summary>
    /// This overload skips RequireClosed and checks only that the file is unchanged since
    /// construction.
    /// </summary>
    internal void Save(
        Dictionary<(string Section, string Key), string> edits)
    {
        var now = File.Exists(PathName) ? File.ReadAllText(PathName) : "";
        if (now != original)
        {
            throw new IOException(
                "Settings changed. Reopen Settings and try again.");
        }
        // Creates the profile folder on a first run, when the game has never written it.
        Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
        // The GUID makes the temporary name unique. Because the file sits in the same folder,
        // Replace and Move act on one volume.
        var temporary = PathName + ".launcher-" +
            Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(
                temporary, Merge(edits), new UTF8Encoding(false));
            if (File.Exists(PathName))
            {
                // The previous file is kept as .launcher-backup. The last argument ignores
                // metadata merge errors.
                File.Replace(temporary, PathName,
                    PathName + ".launcher-backup", true);
            }
            else
            {
                File.Move(temporary, PathName);
            }
        }
        finally
        {
            // After a successful Replace or Move the temporary file is gone, so this only removes
            // a leftover from a failed write.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
