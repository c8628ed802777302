namespace OfflineRelease;

using System;

internal sealed record TodayWar(
    int Event,
    DateTimeOffset Next,
    DateTimeOffset End,
    bool Active);

internal sealed record TodayBoost(
    int World,
    decimal Points,
    DateTimeOffset Ends);

internal sealed record TodaySeals(
    int Winner,
    int Human,
    int Devil,
    DateTimeOffset At);

internal sealed record SomaClock(
    int Year,
    int Month,
    int Day,
    string Season,
    string NextSeason,
    DateTimeOffset NextAt);

/// <summary>
/// Wars must not be null, since HasContent reads its Length. Last, Boosts and Online never count as
/// content, so a snapshot holding only those reports no usable data.
/// </summary>
internal sealed record TodaySnapshot(
    TodayWar[] Wars,
    int? WotwHuman,
    int? WotwDevil,
    int? SealsHuman,
    int? SealsDevil,
    TodaySeals? Last,
    TodayBoost[]? Boosts,
    bool? Online,
    DateTimeOffset Fetched)
{
    // no war rows and no full WotW or Seals handicap pair means nothing usable arrived
    internal bool HasContent =>
        Wars.Length > 0
        || (WotwHuman is not null && WotwDevil is not null)
        || (SealsHuman is not null && SealsDevil is not null);
}

/// <summary>
/// The signed-in player's card: account name, characters with portraits, and open event votes.
/// Votes is null when the votes could not be read.
/// </summary>
internal sealed record YouContent(
    string Account,
    YouCard[] Cards,
    YouVotes? Votes);

internal sealed record YouCard(
    string Name,
    string Detail,
    System.Drawing.Image? Portrait);

internal sealed record YouVotes(
    int Voted,
    int Open,
    DateTimeOffset Closes);
