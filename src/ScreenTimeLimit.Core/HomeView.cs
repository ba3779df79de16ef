/*
 * Turns a StateMessage into the display texts for the home screen. Build estimates usage since the
 * last sync, works out the time left and a progress fraction, and picks the connection text and
 * tone from the server link status. Durations and allowed hours are formatted through the given
 * Strings lookups.
 */
using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Core;

public sealed record HomeView(
    string? ChildName,
    string ProtectionText,
    bool HasLimit,
    string UsedText,
    string LeftText,
    double Progress,
    string DailyLimitText,
    string AllowedHoursText,
    string DeviceStatusText,
    StatusTone DeviceStatusTone)
{
    /// Extrapolating usage past the last sync is capped, because usage can't keep
    /// growing forever while nothing is reported.
    private static readonly TimeSpan MaxExtrapolation = TimeSpan.FromMinutes(30);

    public static HomeView Build(Strings s, StateMessage state, DateTimeOffset now)
    {
        var used = UsedNow(state, now);

        long? limit = state.DailyLimitSecondsToday;
        bool hasLimit = limit != null;
        // Left is null when there is no limit; otherwise it is Extrapolate's value, or, when that
        // is null, the limit minus estimated usage, never below zero.
        long? left = limit == null ? null : TrayText.Extrapolate(state, now)
            ?? Math.Max(0, limit.Value - used);

        var (deviceText, tone) = state.Server switch
        {
            LinkStatus.Ok => (s.Get("home.connected"), StatusTone.Positive),
            LinkStatus.Down => (s.Get("home.notConnected"), StatusTone.Warning),
            _ => (s.Get("home.connecting"), StatusTone.Warning),
        };

        // Progress is the share of the allowance used: used 1800 s with 1800 s left gives 0.5; it
        // is 0 when there is no limit or the sum is not positive.
        return new HomeView(
            string.IsNullOrWhiteSpace(state.ChildName) ? null : state.ChildName,
            ProtectionText: s.Get("home.protectionActive"),
            HasLimit: hasLimit,
            UsedText: Duration(s, used),
            LeftText: left == null ? null! : s.Get("home.left", Duration(s, left.Value, roundUp: true)),
            Progress: left is null || used + left.Value <= 0
                ? 0
                : Math.Clamp((double)used / (used + left.Value), 0, 1),
            DailyLimitText: limit == null ? s.Get("home.noLimit") : Duration(s, limit.Value),
            AllowedHoursText: HoursText(s, state.AllowedHoursToday),
            DeviceStatusText: deviceText,
            DeviceStatusTone: tone);
    }

    /// "1 h 5 min", "35 min", "2 h" — the compact form.
    public static string Duration(Strings s, long seconds, bool roundUp = false)
    {
        var total = Math.Max(0, seconds);
        // Rounding up keeps a partial minute from showing as less: 61 s is 2 min with roundUp and
        // 1 min without; 3900 s is 65 min, giving 1 h and 5 min.
        var minutes = roundUp ? (total + 59) / 60 : total / 60;
        var h = minutes / 60;
        var m = minutes % 60;

        return h <= 0 ? s.Get("duration.m", m)
            : m <= 0 ? s.Get("duration.h", h)
            : s.Get("duration.hm", h, m);
    }

    /// <summary>
    /// Null hours, or any type other than the two matched, shows the all-day text.
    /// </summary>
    private static string HoursText(Strings s, AllowedHours? hours) => hours?.Type switch
    {
        "WINDOW" => hours.Start + " – " + hours.End,
        "BLOCKED_ALL_DAY" => s.Get("home.notAllowedToday"),
        _ => s.Get("home.allDay"),
    };

    private static long UsedNow(StateMessage state, DateTimeOffset now)
    {
        // On the lock screen the number only moves when someone re-reads it.
        if (state.Verdict == "LOCK")
        {
            return state.UsedSecondsToday;
        }

        // An AsOf in the future (a clock that got corrected) means nothing has happened yet.
        var since = state.LastSyncAt ?? state.AsOf;
        var elapsed = now - since;
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        // Example: 600 s were used at the last sync; 10 minutes later this gives 1200, and two
        // hours later it stays at 600 + 1800 = 2400.
        if (elapsed > MaxExtrapolation) elapsed = MaxExtrapolation;

        return state.UsedSecondsToday + (long)elapsed.TotalSeconds;
    }
}
