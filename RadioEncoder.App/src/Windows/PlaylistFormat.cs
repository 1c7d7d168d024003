/*
 * Formats playlist durations as m:ss, or as h:mm:ss from one hour up.
 */
using System;
using RadioEncoder.App.Localization;

namespace RadioEncoder.App.Windows;

/// <summary>Shared display formatting for the playlist panel rows.</summary>
internal static class PlaylistFormat
{
    public static string Duration(double seconds)
    {
        // NaN, infinite or negative input shows as 0:00. For example, 125 gives 2:05 and 3725
        // gives 1:02:05.
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) seconds = 0;
        var time = TimeSpan.FromSeconds(seconds);
        return time.TotalHours >= 1
            ? $"{(int)time.TotalHours}:{time.Minutes:D2}:{time.Seconds:D2}"
            : $"{time.Minutes}:{time.Seconds:D2}";
    }
}
