/*
 * Parses and checks a launcher news JSON payload, then serves its note lines per language.
 * LauncherNewsData.Parse caps the payload size, reads the fields with Whole and Notes, and rejects
 * anything unknown, missing, out of range or badly dated before it builds a LauncherNews.
 * LauncherNews.Lines then picks the lines for a language, falling back to English.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

internal sealed record LauncherNews(
    int Build,
    DateTimeOffset Issued,
    Dictionary<string, string[]> Notes)
{
    /// <summary>
    /// A language that is absent or has an empty array falls back to "en", and the result is empty
    /// only when "en" is also missing. Parse never produces an empty language or a record without
    /// "en", but a record built directly could.
    /// </summary>
    internal string[] Lines(string language)
    {
        if (!Notes.TryGetValue(language, out var lines)
            || lines.Length == 0)
        {
            if (!Notes.TryGetValue("en", out lines))
            {
                return Array.Empty<string>();
            }
        }

        return lines;
    }
}

internal static class LauncherNewsData
{
    internal const int MaxLines = 6;
    internal const int MaxLength = 110;
    internal const int MaxBytes = 16 * 1024;
    static readonly string[] Languages =
        { "en", "ko", "es", "pt" };

    internal static LauncherNews Parse(
        byte[] payload,
        DateTimeOffset now)
    {
        // The size is checked on the raw bytes before any JSON parsing, so a payload over 16 KiB
        // is rejected without being read.
        if (payload.Length > MaxBytes)
        {
            throw new InvalidDataException(
                "Launcher news is too large.");
        }
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(
                "Launcher news is not an object.");
        }
        int? format = null, build = null;
        DateTimeOffset? issued = null;
        Dictionary<string, string[]>? notes = null;
        // A repeated top-level field overwrites the earlier value, because each case only assigns.
        foreach (var field in root.EnumerateObject())
        {
            switch (field.Name)
            {
                case "format":
                    format = Whole(field.Value);
                    break;
                case "build":
                    build = Whole(field.Value);
                    break;
                case "issued":
                    // A non-string or unparsable date leaves issued null, and the completeness
                    // check below then rejects the payload.
                    if (field.Value.ValueKind ==
                            JsonValueKind.String
                        && field.Value.TryGetDateTimeOffset(
                            out var value))
                    {
                        issued = value;
                    }
                    break;
                case "notes":
                    notes = Notes(field.Value);
                    break;
                default:
                    throw new InvalidDataException(
                        "Launcher news has an unknown field.");
            }
        }
        // The build pattern reads as (not >= MinimumOnlineBuild) or (> 1_000_000), so a null build
        // also fails and only builds from Program.MinimumOnlineBuild through 1,000,000 pass.
        if (format != 1
            || build is not >= Program.MinimumOnlineBuild or > 1_000_000
            || issued is null
            || notes is null
            || !notes.ContainsKey("en"))
        {
            throw new InvalidDataException(
                "Launcher news is incomplete.");
        }
        // Accepts at most ten minutes of clock skew into the future and nothing older than 180
        // days; with now at 12:00, an issue time of 12:09 passes and 12:11 fails.
        if (issued > now.AddMinutes(10)
            || issued < now.AddDays(-180))
        {
            throw new InvalidDataException(
                "Launcher news has an invalid date.");
        }
        return new(build.Value, issued.Value, notes);
    }

    /// <summary>
    /// Fractions such as 1.5 and values outside int's range such as 3e9 make TryGetInt32 fail, so
    /// they yield null just as non-numbers do.
    /// </summary>
    static int? Whole(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var number)
            ? number
            : null;

    static Dictionary<string, string[]> Notes(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(
                "Launcher news notes are invalid.");
        }
        var notes = new Dictionary<string, string[]>(
            StringComparer.Ordinal);
        foreach (var language in value.EnumerateObject())
        {
            // Duplicate language keys are rejected here, not silently overwritten.
            if (!Languages.Contains(language.Name)
                || notes.ContainsKey(language.Name)
                || language.Value.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException(
                    "Launcher news has an unknown language.");
            }
            var lines = new List<string>();
            foreach (var item in language.Value.EnumerateArray())
            {
                var text = item.ValueKind == JsonValueKind.String
                    ? item.GetString()
                    : null;
                // The count check runs before the add, so a seventh line throws. Each line must
                // also be 1 to 110 characters with no surrounding whitespace and no control
                // characters.
                if (text is null
                    || text.Length is 0
                        or > MaxLength
                    || text != text.Trim()
                    || text.Any(char.IsControl)
                    || lines.Count >= MaxLines)
                {
                    throw new InvalidDataException(
                        "Launcher news has an invalid line.");
                }
                lines.Add(text);
            }
            if (lines.Count == 0)
            {
                throw new InvalidDataException(
                    "Launcher news has an empty language.");
            }
            notes[language.Name] = lines.ToArray();
        }
        return notes;
    }
}
