/*
 * Defines IOException subtypes that let callers tell install-space, open-game and
 * missing-reusable-file failures apart, a record pairing a manifest with its signature, and a vote
 * record whose Parse throws InvalidDataException for any event payload that breaks its shape
 * rules.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Linq;
using Microsoft.Win32;

internal static partial class Program
{
    private sealed class InstallSpaceException : IOException
    {
        public InstallSpaceException(string message) : base(message) { }
    }

    private sealed class GameOpenException : IOException
    {
        public GameOpenException(string message) : base(message) { }
    }

    private sealed class MissingReusableFileException : IOException
    {
        public MissingReusableFileException(string message) : base(message) { }
    }

    private sealed record StageLease(string Manifest, string Signature);
}

internal sealed record LauncherEventVote(
    int EventId,
    int WeekKey,
    DateTimeOffset Closes,
    DateTimeOffset ProposedStart,
    int MyHour,
    bool Fixed,
    int LeadingHour,
    long Total,
    long[] Hours)
{
    /// <summary>
    /// Reads the root's timeZone and events properties; if either property is absent, GetProperty
    /// throws KeyNotFoundException rather than InvalidDataException.
    /// </summary>
    internal static LauncherEventVote[] Parse(JsonElement root)
    {
        if (root.GetProperty("timeZone").GetString() != "Europe/London")
            throw new InvalidDataException("Invalid event time zone.");
        // A JSON null for events becomes an empty array, which then fails the count check.
        var events = JsonSerializer.Deserialize<LauncherEventVote[]>(
            root.GetProperty("events"), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? Array.Empty<LauncherEventVote>();
        if (events.Length != 4)
            throw new InvalidDataException("Incomplete event times.");
        for (int i = 0; i < events.Length; i++)
        {
            var e = events[i];
            // Each event must have id i+1 in order and 24 non-negative hourly counts that sum to
            // Total. Its WeekKey must read as a yyyyMMdd Monday, and its ProposedStart must fall
            // at or after Closes but less than eight days later.
            if (e.EventId != i + 1 || e.MyHour is < -1 or > 23 || e.LeadingHour is < 0 or > 23 ||
                e.Hours == null || e.Hours.Length != 24 || e.Hours.Any(h => h < 0) || e.Hours.Sum() != e.Total ||
                !DateTime.TryParseExact(
                    e.WeekKey.ToString(CultureInfo.InvariantCulture), "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var weekStart) ||
                weekStart.DayOfWeek != DayOfWeek.Monday ||
                e.ProposedStart < e.Closes ||
                e.ProposedStart >= e.Closes.AddDays(8))
                throw new InvalidDataException("Invalid event times.");
        }
        return events;
    }
}
