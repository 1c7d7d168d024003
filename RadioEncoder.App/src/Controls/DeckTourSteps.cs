/*
 * The guided tour of the broadcast deck: one step per deck card, in the order they sit on the
 * deck. Each step names the Tour.Anchor set on its card in MainWindow.xaml, and its title and body
 * are read through Loc each time the list is asked for, so a replayed tour follows the language.
 */
using System.Collections.Generic;
using RadioEncoder.App.Localization;

namespace RadioEncoder.App.Controls;

/// <summary>The steps MainWindow hands to the TourController.</summary>
public static class DeckTourSteps
{
    /// <summary>Anchor names, as set with controls:Tour.Anchor on the deck cards.</summary>
    private static readonly string[] Anchors =
    [
        "OnAir", "Mic", "SystemAudio", "Music", "Jingles", "Sweepers", "Monitor", "Scenes",
        "Voice", "Video", "DeadAir", "Delay", "Moments", "Adaptive", "Playlist",
    ];

    /// <summary>
    /// Built on every read; the step for anchor X takes its text from Tour_X_Title and Tour_X_Body.
    /// </summary>
    public static IReadOnlyList<TourStep> All =>
        Anchors.Select(a => new TourStep(a, Loc.Instance[$"Tour_{a}_Title"], Loc.Instance[$"Tour_{a}_Body"])).ToList();
}
