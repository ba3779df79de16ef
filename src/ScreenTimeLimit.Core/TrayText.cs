using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Core;

/// <summary>
/// The words the tray and the overlay show, and the clock that keeps those words honest between
/// service ticks.
/// </summary>
public static class TrayText
{
    /// Remaining time as the tray label and overlay show it: never counted down past zero, and a
    /// no-limit text where no limit restricts this device at all.
    public static string TimeLeft(Strings s, long? remainingSeconds)
    {
        // Null means no limit applies.
        if (remainingSeconds is not { } left) return s.Get("time.noLimit");
        left = Math.Max(0, left);
        // H:MM, with hours uncapped. For example, 3725 gives "1:02" and 90000 gives "25:00".
        return $"{left / 3600}:{left % 3600 / 60:D2}";
    }

    /// Today's allowed window.
    public static string AvailableToday(Strings s, AllowedHours? hours) => hours?.Type switch
    {
        "BLOCKED_ALL_DAY" => s.Get("window.blocked"),
        "WINDOW" => $"{hours.Start}–{hours.End}",
        _ => s.Get("window.allDay"),
    };

    /// The service's counted-down allowance, extrapolated by the local wall clock since the state
    /// was written, clamped at zero.
    public static long? Extrapolate(StateMessage state, DateTimeOffset now)
    {
        if (state.RemainingSeconds is not { } remaining) return null;
        // A state stamped in the future adds no time. Elapsed time is truncated to whole seconds,
        // so 300 remaining at 42.7 s old gives 258.
        var elapsed = (long)Math.Max(0, (now - state.AsOf).TotalSeconds);
        return Math.Max(0, remaining - elapsed);
    }

    /// Seconds until the device stops being usable, in whichever comes first: the allowance
    /// running out, or the next change this state carries.
    public static long? SecondsUntilLock(StateMessage state, DateTimeOffset now)
    {
        var remaining = Extrapolate(state, now);
        // A change time already past gives 0, not a negative value.
        long? untilChange = state.NextChangeAt is { } change
            ? Math.Max(0, (long)(change - now).TotalSeconds)
            : null;
        if (remaining is { } left && untilChange is { } next) return Math.Min(left, next);
        // Null only when neither the allowance nor a change time is known.
        return remaining ?? untilChange;
    }

    /// The warning notification, which tells allowed hours ending, a parent session ending and
    /// time running out apart.
    public static string WarnToast(Strings s, StateMessage state, long secondsLeft)
    {
        // This rounds up to whole minutes, at least 1. For example, 61 s gives 2 and 0 s gives 1.
        var minutes = Math.Max(1, (Math.Max(0, secondsLeft) + 59) / 60);
        var key = state.Reason switch
        {
            "ALLOWED_HOURS_ENDING" => "warn.hoursToast",
            ParentUnlock.SessionReason => "warn.parentToast",
            _ => "warn.toast",
        };
        return s.Get(key, minutes);
    }

    /// The tray's hover text, with the remaining time extrapolated from the state's age.
    public static string Tooltip(Strings s, StateMessage? state, DateTimeOffset now)
    {
        // Order matters: a missing state, then no connection, then a lock all win over showing
        // time left.
        if (state is null) return s.Get("tooltip.starting");
        if (!state.Connected) return s.Get("tooltip.notConnected");
        if (state.Verdict == "LOCK") return s.Get("tooltip.unavailable");
        return s.Get(state.Reason == ParentUnlock.SessionReason ? "tooltip.parentUnlock" : "tooltip.timeLeft", TimeLeft(s, Extrapolate(state, now)));
    }

    /// <summary>
    /// Any other reason falls back to the generic overlay text, so only known keys are looked up.
    /// </summary>
    private static string? OverlayReason(string reason) =>
        reason is "OUTSIDE_HOURS" or "LIMIT_REACHED" or "MANUAL_BLOCK" or "NO_CONNECTION"
        ? reason
        : null;

    /// The message the overlay shows, with the resume instant shown in the parent's timezone.
    public static string OverlayMessage(Strings s, string reason, DateTimeOffset? until, string timezone)
    {
        var message = s.Get("overlay." + (OverlayReason(reason) ?? "generic"));
        if (until is not { } instant) return message;
        var zoned = ToZone(instant, timezone);
        // HH:mm is the 24-hour clock in the chosen zone.
        return message + "\n\n" + s.Get("overlay.resumeAt", zoned.ToString("HH:mm"));
    }

    private static DateTimeOffset ToZone(DateTimeOffset instant, string timezone)
    {
        // With an empty timezone, or an id the system does not know, the machine's local time is
        // used.
        if (string.IsNullOrWhiteSpace(timezone)) return instant.ToLocalTime();
        try
        {
            return TimeZoneInfo.ConvertTime(instant, TimeZoneInfo.FindSystemTimeZoneById(timezone));
        }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return instant.ToLocalTime();
        }
    }
}
