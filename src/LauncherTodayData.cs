/*
 * Turns optional JSON elements for wars, seal battles, server status and seasons into display
 * records, dropping any value that is missing, of the wrong JSON kind or out of range instead of
 * guessing. The small helpers return null rather than throwing, so a null or non-object parent
 * flows through a chain of lookups without checks. Parse builds the war, percentage, seal and
 * boost snapshot relative to the supplied now; Clock builds the calendar only from fresh season
 * data; Remaining formats a countdown using unit suffixes chosen by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>
/// The bounded server, world-war and season snapshot read from the status data.
/// Parsing is pure and strict: any missing or out-of-range field is ignored and
/// the affected section stays hidden, never a guess.
/// </summary>
internal static class LauncherTodayData
{
    // War series names; an event number is the index here plus one.
    private static readonly string[] Names = ["Human guild village war", "Devil guild village war", "War of the Worlds", "Three War Seals"];
    /// <summary>
    /// A current or upcoming season name is accepted only if it matches one of these exactly.
    /// </summary>
    private static readonly string[] Seasons = ["Spring", "Summer", "Autumn", "Winter"];

    /// <summary>
    /// Yields null when the parent is null, is not an object or lacks the name, which lets lookups
    /// on absent sections chain safely.
    /// </summary>
    private static JsonElement? Property(JsonElement? parent, string name)
        => parent is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var value)
            ? value : null;

    /// <summary>
    /// A fractional number or one outside Int32 fails TryGetInt32 and is treated like an
    /// out-of-range value; with bounds 0 to 100, 100 is kept and 101 becomes null.
    /// </summary>
    private static int? Whole(JsonElement? parent, string name, int minimum, int maximum)
        => Property(parent, name) is { ValueKind: JsonValueKind.Number } v
            && v.TryGetInt32(out var n) && n >= minimum && n <= maximum
            ? n : null;

    private static DateTimeOffset? Time(JsonElement? parent, string name)
        => Property(parent, name) is { ValueKind: JsonValueKind.String } v
            && v.TryGetDateTimeOffset(out var instant) ? instant : null;

    /// <summary>
    /// Tri-state result: a missing property or a non-boolean such as the string "true" gives null,
    /// not false.
    /// </summary>
    private static bool? Flag(JsonElement? parent, string name)
        => Property(parent, name) is { } v
            ? v.ValueKind == JsonValueKind.True ? true : v.ValueKind == JsonValueKind.False ? false : null
            : null;

    internal static TodaySnapshot? Parse(
        JsonElement? world, JsonElement? seals, JsonElement? server, DateTimeOffset now)
    {
        // Null only when every source is absent; otherwise a snapshot is returned even if all its
        // sections are empty.
        if (world is null && seals is null && server is null) return null;

        var wars = new List<TodayWar>();
        int? wotwHuman = null, wotwDevil = null, sealsHuman = null, sealsDevil = null;
        if (Flag(world, "available") == true)
        {
            if (Property(world, "wars") is { ValueKind: JsonValueKind.Array } array)
                foreach (var war in array.EnumerateArray().Take(8))
                {
                    // An unknown or non-string name gives -1 and the entry is skipped; "War of the
                    // Worlds" gives index 2, stored as event 3.
                    var index = Property(war, "name") is { ValueKind: JsonValueKind.String } s
                        ? Array.IndexOf(Names, s.GetString()) : -1;
                    var next = Time(war, "next");
                    var end = Time(war, "end");
                    // Keeps a war only if its window is ordered, not yet over, starts within 21
                    // days and is the first entry for its event.
                    if (index < 0 || next is null || end is null || end <= next
                        || end <= now || next > now.AddDays(21)
                        || wars.Any(w => w.Event == index + 1)) continue;
                    // Active requires both the flag and a start that has already passed.
                    wars.Add(new TodayWar(index + 1, next.Value, end.Value,
                        Flag(war, "active") == true && next <= now));
                }
            // The percentages are read whenever world is available, even if the wars array is
            // missing.
            wotwHuman = Whole(world, "humanPercent", 0, 100);
            wotwDevil = Whole(world, "devilPercent", 0, 100);
            var sealHandicap = Property(world, "sealHandicap");
            sealsHuman = Whole(sealHandicap, "humanPercent", 0, 100);
            sealsDevil = Whole(sealHandicap, "devilPercent", 0, 100);
        }

        TodaySeals? latestSeals = null;
        var boosts = new List<TodayBoost>();
        if (Flag(seals, "available") == true)
        {
            var latest = Property(seals, "latestBattle");
            var latestHumans = Whole(latest, "humanPoints", 0, 10_000_000);
            var latestDevils = Whole(latest, "devilPoints", 0, 10_000_000);
            var latestAt = Time(latest, "at");
            // Winner code is 0 for humans, 10 for devils and -1 for a tie, so 500 to 300 gives 0;
            // the battle must be complete, dated no more than 10 minutes ahead and within the last
            // 60 days.
            if (Flag(latest, "complete") == true && latestHumans is not null
                && latestDevils is not null && latestAt is not null
                && latestAt <= now.AddMinutes(10) && latestAt > now.AddDays(-60))
                latestSeals = new TodaySeals(
                    latestHumans > latestDevils ? 0 : latestDevils > latestHumans ? 10 : -1,
                    latestHumans.Value, latestDevils.Value, latestAt.Value);
            if (Property(seals, "activeBoosts") is { ValueKind: JsonValueKind.Array } active)
                foreach (var boost in active.EnumerateArray().Take(4))
                {
                    var side = Whole(boost, "world", 0, 10);
                    var ends = Time(boost, "endsAt");
                    // Each boost needs world 0 or 10, an end within the next 8 days, a fraction
                    // above 0 up to 1, and must be the first for its side.
                    if (side is (0 or 10) && ends is not null && ends > now
                        && ends <= now.AddDays(8) && !boosts.Any(b => b.World == side)
                        && Property(boost, "percentagePoints") is { ValueKind: JsonValueKind.Number } p
                        && p.TryGetDecimal(out var fraction) && fraction > 0 && fraction <= 1)
                        boosts.Add(new TodayBoost(side.Value, fraction, ends.Value));
                }
        }

        // Wars are sorted by next start and boosts by world; the server flag stays null when
        // unknown.
        return new TodaySnapshot([.. wars.OrderBy(w => w.Next)], wotwHuman, wotwDevil,
            sealsHuman, sealsDevil, latestSeals, [.. boosts.OrderBy(b => b.World)],
            Flag(server, "online"), now);
    }

    internal static SomaClock? Clock(JsonElement? seasons, DateTimeOffset now)
    {
        // Season data counts only if updated within the last 5 minutes, allowing 1 minute of clock
        // skew ahead.
        if (Flag(seasons, "available") != true || Time(seasons, "updated") is not { } updated
            || updated > now.AddMinutes(1) || now - updated > TimeSpan.FromMinutes(5)) return null;
        var calendar = Property(seasons, "calendar");
        var year = Whole(calendar, "year", 1, 9999);
        var month = Whole(calendar, "month", 1, 12);
        var day = Whole(calendar, "day", 1, 31);
        var current = Property(seasons, "season") is { ValueKind: JsonValueKind.String } s
            ? s.GetString() : null;
        if (year is null || month is null || day is null || current is null
            || !Seasons.Contains(current)) return null;
        var next = "";
        DateTimeOffset turns = default;
        // Only the first change entry is considered.
        if (Property(seasons, "changes") is { ValueKind: JsonValueKind.Array } a
            && a.GetArrayLength() > 0)
        {
            var change = a[0];
            var upcoming = Property(change, "season") is { ValueKind: JsonValueKind.String } n
                ? n.GetString() : null;
            var estimated = Time(change, "estimatedAt");
            if (upcoming is not null && Seasons.Contains(upcoming) && estimated is not null
                && estimated > now && estimated < now.AddDays(200))
            {
                next = upcoming;
                turns = estimated.Value;
            }
        }
        // With no valid upcoming change, the next season repeats the current one and turns keeps
        // its default value.
        return new SomaClock(year.Value, month.Value, day.Value, current, next.Length > 0 ? next : current, turns);
    }

    internal static string Remaining(TimeSpan left, string day, string hour, string minute)
    {
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        // 90 minutes shows 1 hour and 30 minutes; under an hour rounds up, so 10 seconds or zero
        // shows 1 minute.
        return left.TotalDays >= 1
            ? $"{(int)left.TotalDays}{day} {left.Hours}{hour}"
            : left.TotalHours >= 1
                ? $"{(int)left.TotalHours}{hour} {left.Minutes}{minute}"
                : $"{Math.Max(1, (int)Math.Ceiling(left.TotalMinutes))}{minute}";
    }
}
