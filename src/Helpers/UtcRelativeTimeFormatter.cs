/*
 * Turns a timestamp into a short French "time ago" label, first coercing it to UTC.
 */
using System;

namespace KayakAudioguide.Helpers;

public static class UtcRelativeTimeFormatter
{
    public static DateTime? EnsureUtc(DateTime? date)
    {
        if (date == null)
            return null;

        return EnsureUtc(date.Value);
    }

    /// <summary>
    /// An Unspecified kind is treated as already UTC and only relabelled, while Local is converted.
    /// </summary>
    public static DateTime EnsureUtc(DateTime date)
    {
        if (date.Kind == DateTimeKind.Unspecified)
            return DateTime.SpecifyKind(date, DateTimeKind.Utc);

        if (date.Kind == DateTimeKind.Local)
            return date.ToUniversalTime();

        return date;
    }

    /// <summary>
    /// Null gives "jamais", and future times clamp to zero and read as "à l'instant". Each unit is
    /// truncated: 90 minutes ago gives "il y a 1 h", and 47 hours gives "il y a 1 j".
    /// </summary>
    public static string FormatRelativeUtc(DateTime? utcDate)
    {
        var safeDate = EnsureUtc(utcDate);

        if (safeDate == null)
            return "jamais";

        var diff = DateTime.UtcNow - safeDate.Value;

        if (diff < TimeSpan.Zero)
            diff = TimeSpan.Zero;

        if (diff < TimeSpan.FromMinutes(1))
            return "à l'instant";

        if (diff < TimeSpan.FromHours(1))
            return $"il y a {(int)diff.TotalMinutes} min";

        if (diff < TimeSpan.FromDays(1))
            return $"il y a {(int)diff.TotalHours} h";

        return $"il y a {(int)diff.TotalDays} j";
    }
}
