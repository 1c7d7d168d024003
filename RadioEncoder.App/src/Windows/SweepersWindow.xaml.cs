/*
 * Lists every station ID held by the container's sweeper store and edits one at a time in place,
 * swapping the list panel for the editor panel in the same window. The list is rebuilt from
 * scratch by RenderList, driven by a one-second timer and by the store's PropertyChanged, but only
 * while _editing is null, so an open editor is never rebuilt under the user. Every change goes
 * through Sweepers.Edit with a lambda that mutates the sweeper; track changes copy the list,
 * change the copy and assign it back to Tracks. The _populating flag keeps the editor's change
 * handlers from writing back while PopulateEditor fills the controls. Due times, last-played times
 * and previews come from the container's Engine.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RadioEncoder.App.Localization;
using RadioEncoder.Core.Data;

namespace RadioEncoder.App.Windows;

/// <summary>
/// Manage the Station IDs (sweepers): list of every ID with
/// an enabled toggle and status pills, plus an in-place editor
/// (replaces the list) for editing one ID — name,
/// interval, play mode, tracks, and a Preview Now button.
/// </summary>
public partial class SweepersWindow : Window
{
    private readonly AppContainer _container;
    /// <summary>
    /// Ticks once a second so the due-in countdown and the last-played age in each row stay current
    /// without any store change.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>null when showing the list, set when editing one ID.</summary>
    private Sweeper? _editing;

    /// <summary>True while we're populating editor fields from data, so
    /// the change handlers don't echo back as a fresh edit.</summary>
    private bool _populating;

    public SweepersWindow(AppContainer container)
    {
        _container = container;
        InitializeComponent();
        // Subscribed for the window's lifetime and removed again in Closed, so the store's event
        // no longer references this window once it is closed.
        _container.Sweepers.PropertyChanged += Sweepers_PropertyChanged;
        _tick.Tick += (_, _) =>
        {
            // Skipped while editing, because RenderList only touches the list panel and the editor
            // must not be rebuilt mid-edit, and while a row or checkbox holds the mouse, so its
            // press still ends in a Click.
            if (_editing is null && !IsMouseCaptureWithin) RenderList();
        };
        _tick.Start();
        Closed += (_, _) =>
        {
            _tick.Stop();
            _container.Sweepers.PropertyChanged -= Sweepers_PropertyChanged;
        };
        // First render happens here, since neither the timer nor the store event fires straight
        // away.
        RenderList();
    }

    private void Sweepers_PropertyChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_editing is null) RenderList();
    }

    private void AddSweeper_Click(object sender, RoutedEventArgs e)
    {
        // The default number comes from the current count, not from existing names: with three IDs
        // the new one is named "Station ID 4".
        var next = _container.Sweepers.Sweepers.Count + 1;
        var fresh = _container.Sweepers.Create($"Station ID {next}");
        // The new ID opens straight in the editor instead of returning to the list.
        OpenEditor(fresh);
    }

    private void RenderList()
    {
        var sweepers = _container.Sweepers.Sweepers;
        // With no IDs, the empty-state card, which has its own add button, replaces both the list
        // and the header add button.
        EmptyState.Visibility = sweepers.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
        ListScroll.Visibility = sweepers.Count == 0
            ? Visibility.Collapsed : Visibility.Visible;
        AddSweeperButton.Visibility = sweepers.Count == 0
            ? Visibility.Collapsed : Visibility.Visible;

        // All rows are discarded and rebuilt on every call, so per-row controls hold no state
        // between renders.
        SweepersPanel.Children.Clear();
        foreach (var s in sweepers)
        {
            SweepersPanel.Children.Add(BuildSweeperRow(s));
        }
    }

    /// <summary>
    /// Build one sweeper row: a card with a speaker-wave icon column, a
    /// stack of the name + status pills, and an enable checkbox on
    /// the right. Clicking the body opens the editor; clicking the
    /// checkbox toggles enabled without opening.
    /// </summary>
    private Border BuildSweeperRow(Sweeper s)
    {
        var eng = _container.Engine;
        // Either value may be null; the status pill and the last-played line below appear only
        // when the engine returns a time.
        var due = eng.SweeperNextDueAt(s);
        var last = eng.SweeperLastFiredAt(s);

        // Leading app-icon-style square
        var iconBox = new Border
        {
            Width = 40, Height = 40,
            CornerRadius = new CornerRadius(11),
            Margin = new Thickness(0, 0, 12, 0),
            Background = (Brush)FindResource("BrandSoftBrush"),
        };
        iconBox.Child = new TextBlock
        {
            Text = "\uE789",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 18,
            Foreground = (Brush)FindResource("CyanBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Middle column: name + status pills + last-played line
        var middle = new StackPanel();
        middle.Children.Add(new TextBlock
        {
            Text = s.Name,
            FontWeight = FontWeights.Bold,
            FontSize = 15,
        });
        var pillRow = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        pillRow.Children.Add(MakePill(string.Format(Loc.Instance["Sweeper_EveryMin"], s.IntervalMinutes)));
        pillRow.Children.Add(MakePill(Loc.Instance[s.Mode == SweeperPlayMode.All ? "Sweeper_AllTracks" : "Sweeper_RandomOne"]));
        // The second format argument is a plural suffix: one track gives an empty string, three
        // give "s".
        pillRow.Children.Add(MakePill(
            string.Format(Loc.Instance["Sweeper_FileCount"], s.Tracks.Count, s.Tracks.Count == 1 ? "" : "s")));
        // A disabled ID always shows the grey "off" pill, even when the engine has a due time; an
        // enabled ID with no due time gets no status pill at all.
        if (!s.Enabled)
        {
            pillRow.Children.Add(MakePill(
                Loc.Instance["Sweeper_Off"],
                (Brush)FindResource("Surface2Brush"),
                (Brush)FindResource("MuteBrush")));
        }
        else if (due is { } d)
        {
            pillRow.Children.Add(MakePill(
                FormatDueIn(d),
                SoftBrush("GoodBrush"),
                (Brush)FindResource("GoodBrush")));
        }

        middle.Children.Add(pillRow);

        if (last is { } l)
        {
            middle.Children.Add(new TextBlock
            {
                Text = string.Format(Loc.Instance["Sweeper_LastPlayed"], FormatAgo(l)),
                Foreground = (Brush)FindResource("MuteBrush"),
                FontSize = 11.5,
                Margin = new Thickness(0, 3, 0, 0),
            });
        }

        // Row body grid: icon | middle (clickable area opens editor)
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(iconBox, 0);
        Grid.SetColumn(middle, 1);
        row.Children.Add(iconBox);
        row.Children.Add(middle);

        var rowButton = new Button
        {
            Style = (Style)FindResource("RowOpenButtonStyle"),
            Content = row,
        };
        // The lambda captures this row's sweeper, so each row opens its own ID even after the list
        // is rebuilt.
        rowButton.Click += (_, _) => OpenEditor(s);

        // The checkbox sits in its own column outside rowButton, so clicking it toggles Enabled
        // without also raising the button's Click that opens the editor.
        var toggle = new CheckBox
        {
            IsChecked = s.Enabled,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 4, 0),
        };
        toggle.Click += (_, _) =>
        {
            // Reads IsChecked at click time, after the checkbox has already flipped itself, and
            // stores that as the new Enabled value.
            _container.Sweepers.Edit(s, x => x.Enabled = toggle.IsChecked == true);
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(rowButton, 0);
        Grid.SetColumn(toggle, 1);
        grid.Children.Add(rowButton);
        grid.Children.Add(toggle);

        return new Border
        {
            Style = (Style)FindResource("DeckCard"),
            Margin = new Thickness(0, 0, 0, 10),
            Child = grid,
        };
    }

    private Border MakePill(string text,
        Brush? background = null, Brush? foreground = null)
    {
        // A corner radius far larger than any pill height rounds both ends fully, whatever the
        // text length.
        var b = new Border
        {
            Background = background ?? (Brush)FindResource("Surface2Brush"),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 6, 0),
        };
        b.Child = new TextBlock
        {
            Text = text,
            FontSize = 11,
            Foreground = foreground ?? (Brush)FindResource("Ink2Brush"),
        };
        return b;
    }

    /// <summary>Tinted-background counterpart of an accent brush, used
    /// for pill fills. Builds a new SolidColorBrush
    /// from the accent color at the given alpha.</summary>
    private Brush SoftBrush(string key, byte alpha = 30)
    {
        // The resource under key must be a SolidColorBrush, otherwise the cast throws
        // InvalidCastException.
        var src = (SolidColorBrush)FindResource(key);
        var c = src.Color;
        // Keeps the accent's RGB and replaces only its alpha; the default 30 out of 255 gives
        // roughly 12% opacity.
        return new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
    }

    private static string FormatDueIn(DateTimeOffset due)
    {
        // Zero or negative means the due time has passed, so "due now" is shown instead of a
        // negative countdown.
        var delta = due - DateTimeOffset.Now;
        if (delta <= TimeSpan.Zero) return Loc.Instance["Sweeper_DueNow"];
        // Rounds up so the countdown reaches zero only when the time is actually due: 61.2 seconds
        // left becomes 62, shown as 1 minute 2 seconds.
        var total = (int)Math.Ceiling(delta.TotalSeconds);
        var m = total / 60;
        var s = total % 60;
        return string.Format(Loc.Instance["Sweeper_DueIn"], m, s);
    }

    private static string FormatAgo(DateTimeOffset when)
    {
        // A time in the future, such as from clock skew, shows as "just now" instead of a negative
        // age.
        var delta = DateTimeOffset.Now - when;
        if (delta <= TimeSpan.Zero) return Loc.Instance["Sweeper_JustNow"];
        // Truncates instead of rounding: 125.9 seconds becomes 125, shown as "2m 5s", and 42
        // seconds shows as "42s".
        var total = (int)delta.TotalSeconds;
        var m = total / 60;
        var s = total % 60;
        return m > 0 ? $"{m}m {s}s" : $"{s}s";
    }

    // MARK: - In-place editor

    /// <summary>Common interval choices for the chip row, in
    /// minutes.</summary>
    private static readonly int[] QuickIntervals = { 5, 10, 15, 20, 30, 45, 60 };

    private void OpenEditor(Sweeper s)
    {
        // Set before the panels switch, so any timer tick or store event from now on skips
        // RenderList.
        _editing = s;
        PopulateEditor(s);
        ListView.Visibility = Visibility.Collapsed;
        EditView.Visibility = Visibility.Visible;
    }

    private void CloseEditor()
    {
        // Cleared first, then RenderList runs once so the list reflects everything edited while
        // the list was not refreshing.
        _editing = null;
        EditView.Visibility = Visibility.Collapsed;
        ListView.Visibility = Visibility.Visible;
        RenderList();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        CloseEditor();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Deletion asks for Yes/No confirmation with the ID's name; any answer other than Yes
        // leaves the ID untouched and the editor open.
        if (_editing is null) return;
        var confirm = MessageBox.Show(this,
            string.Format(Loc.Instance["Sweeper_DeleteConfirmTitle"], _editing.Name),
            Loc.Instance["Sweeper_Delete"],
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;
        _container.Sweepers.Delete(_editing);
        // Returns to the list only after the delete, so the rebuilt list no longer contains the
        // removed ID.
        CloseEditor();
    }

    /// <summary>Fill the editor with the sweeper's current state and
    /// clear the populating flag afterwards.</summary>
    private void PopulateEditor(Sweeper s)
    {
        // Setting Text and Value below raises TextChanged and ValueChanged synchronously; with the
        // flag set, those handlers return without calling Edit.
        _populating = true;
        NameBox.Text = s.Name;
        EnabledCheck.IsChecked = s.Enabled;
        // The slider is limited to 1–120, so a stored value of 200 shows the slider at 120 while
        // the label still reads 200; nothing is saved unless the user moves the slider.
        IntervalSlider.Value = Math.Clamp(s.IntervalMinutes, 1, 120);
        RenderIntervalLabel(s);
        RenderIntervalChips(s);
        RenderModeButtons(s);
        RenderTracks(s);
        _populating = false;
    }

    private void RenderIntervalLabel(Sweeper s)
    {
        IntervalLabel.Text = string.Format(Loc.Instance["Sweeper_EveryMinutes"], s.IntervalMinutes);
    }

    private void RenderIntervalChips(Sweeper s)
    {
        IntervalChipsPanel.Children.Clear();
        foreach (var m in QuickIntervals)
        {
            var chip = new Button
            {
                Style = (Style)FindResource("ChipButtonStyle"),
                Content = $"{m}m",
            };
            if (s.IntervalMinutes == m)
            {
                chip.Background = (Brush)FindResource("BrandBrush");
                chip.Foreground = Brushes.White;
            }
            // A chip only moves the slider; the slider's ValueChanged handler then saves the
            // interval and redraws the chips. Clicking the chip that is already selected changes
            // nothing, so no event fires.
            chip.Click += (_, _) => IntervalSlider.Value = m;
            IntervalChipsPanel.Children.Add(chip);
        }
    }

    private void IntervalSlider_ValueChanged(object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        if (_populating || _editing is null) return;
        // The slider reports a double, so the value is rounded to whole minutes: 14.6 is saved as
        // 15.
        var minutes = (int)Math.Round(IntervalSlider.Value);
        _container.Sweepers.Edit(_editing, x => x.IntervalMinutes = minutes);
        RenderIntervalLabel(_editing);
        // Rebuilt on every slider move, even while dragging, so the chip highlight follows the
        // saved value.
        RenderIntervalChips(_editing); // refresh selected chip highlight
    }

    private void RenderModeButtons(Sweeper s)
    {
        SetModeButtonContent(ModeAllButton, "\uE8EE",
            Loc.Instance["Sweeper_PlayAllTracks"], s.Mode == SweeperPlayMode.All);
        SetModeButtonContent(ModeRandomButton, "\uE8B1",
            Loc.Instance["Sweeper_PlayOneRandom"], s.Mode == SweeperPlayMode.Random);
    }

    /// <summary>Builds a glyph-over-text button content for a mode
    /// button, highlighting when the current mode matches.</summary>
    private void SetModeButtonContent(Button button, string glyph, string label,
        bool selected)
    {
        // The selected mode uses white text on the brand fill; the other keeps the ink brush.
        var textBrush = selected ? Brushes.White : (Brush)FindResource("InkBrush");
        var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        sp.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 18,
            Foreground = textBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        sp.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = textBrush,
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0),
            TextAlignment = TextAlignment.Center,
        });
        button.Content = sp;
        if (selected)
        {
            button.Background = (Brush)FindResource("BrandBrush");
            button.BorderBrush = (Brush)FindResource("BrandBrush");
        }
        else
        {
            // ClearValue removes the local value instead of assigning a brush, so the button falls
            // back to its style's default look.
            button.ClearValue(Button.BackgroundProperty);
            button.ClearValue(Button.BorderBrushProperty);
        }
    }

    private void ModeAll_Click(object sender, RoutedEventArgs e)
    {
        SetMode(SweeperPlayMode.All);
    }

    private void ModeRandom_Click(object sender, RoutedEventArgs e)
    {
        SetMode(SweeperPlayMode.Random);
    }

    private void SetMode(SweeperPlayMode mode)
    {
        // Saves first, then redraws both buttons, so only one of them is ever highlighted.
        if (_editing is null) return;
        _container.Sweepers.Edit(_editing, x => x.Mode = mode);
        RenderModeButtons(_editing);
    }

    private void EnabledCheck_Click(object sender, RoutedEventArgs e)
    {
        // Click is raised only by user interaction, not when PopulateEditor sets IsChecked, so
        // this handler needs no _populating check.
        if (_editing is null) return;
        _container.Sweepers.Edit(_editing,
            x => x.Enabled = EnabledCheck.IsChecked == true);
    }

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_populating || _editing is null) return;
        // Saves the name on every keystroke, including an empty name, with no separate
        // confirmation step.
        _container.Sweepers.Edit(_editing, x => x.Name = NameBox.Text);
    }

    /// <summary>Build the tracks list as a vertical stack of rows, each
    /// with name, ↑ ↓, ✕. Reordering and removal replace the
    /// Sweeper's track list through Edit rather than mutating the
    /// list directly.</summary>
    private void RenderTracks(Sweeper s)
    {
        // Rebuilds the header, the empty card and every track row from the sweeper's current
        // Tracks; it runs on open and after every track change.
        TracksHeaderText.Text = string.Format(Loc.Instance["Sweeper_TracksHeader"], s.Tracks.Count);

        NoTracksCard.Visibility = s.Tracks.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;

        TracksPanel.Children.Clear();
        for (var i = 0; i < s.Tracks.Count; i++)
        {
            // Copied into a per-iteration local so each button's lambda keeps its own row index
            // instead of sharing the loop variable.
            var index = i;
            var path = s.Tracks[i];

            var name = new TextBlock
            {
                Text = Path.GetFileName(path),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0),
            };

            // Up is disabled on the first row and down on the last, so a one-track list has both
            // disabled.
            var up = new Button { Style = (Style)FindResource("IconButtonStyle"), IsEnabled = index > 0, ToolTip = Loc.Instance["Sweeper_MoveUp"] };
            up.Content = new TextBlock { Text = "\uE70E", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12 };
            up.Click += (_, _) => MoveTrack(s, index, index - 1);

            var down = new Button { Style = (Style)FindResource("IconButtonStyle"), IsEnabled = index < s.Tracks.Count - 1, ToolTip = Loc.Instance["Sweeper_MoveDown"] };
            down.Content = new TextBlock { Text = "\uE70D", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12 };
            down.Click += (_, _) => MoveTrack(s, index, index + 1);

            var remove = new Button { Style = (Style)FindResource("IconButtonStyle"), ToolTip = Loc.Instance["Sweeper_Remove"] };
            remove.Content = new TextBlock { Text = "\uE711", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12 };
            remove.Click += (_, _) => RemoveTrack(s, index);

            var rowGrid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(name, 0);
            Grid.SetColumn(up, 1);
            Grid.SetColumn(down, 2);
            Grid.SetColumn(remove, 3);
            rowGrid.Children.Add(name);
            rowGrid.Children.Add(up);
            rowGrid.Children.Add(down);
            rowGrid.Children.Add(remove);

            var row = new Border
            {
                Background = (Brush)FindResource("SurfaceBrush"),
                BorderBrush = (Brush)FindResource("LineBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = (CornerRadius)FindResource("RadiusInput"),
                Padding = new Thickness(4, 2, 4, 2),
                Margin = new Thickness(0, 0, 0, 6),
                Child = rowGrid,
            };
            TracksPanel.Children.Add(row);
        }
    }

    private void MoveTrack(Sweeper s, int from, int to)
    {
        // Guards the target index; with three tracks, moving from 2 to 1 removes the item at 2 and
        // inserts it at 1.
        if (to < 0 || to >= s.Tracks.Count) return;
        _container.Sweepers.Edit(s, x =>
        {
            // Works on a copy and assigns it back, so Tracks is replaced as a whole inside Edit
            // instead of being changed in place.
            var list = x.Tracks.ToList();
            var item = list[from];
            list.RemoveAt(from);
            list.Insert(to, item);
            x.Tracks = list;
        });
        // Redrawn immediately, because the indexes captured by the old buttons no longer match the
        // new order.
        RenderTracks(s);
    }

    private void RemoveTrack(Sweeper s, int index)
    {
        _container.Sweepers.Edit(s, x =>
        {
            var list = x.Tracks.ToList();
            list.RemoveAt(index);
            x.Tracks = list;
        });
        RenderTracks(s);
    }

    private void AddTracks_Click(object sender, RoutedEventArgs e)
    {
        if (_editing is null) return;
        // Opened modally with this window as owner; only a true dialog result with at least one
        // picked path changes anything.
        var dlg = new AudioLibraryWindow(_container, Loc.Instance["Sweeper_AddSweeperTracksTitle"])
        { Owner = this };
        if (dlg.ShowDialog() == true && dlg.PickedPaths.Count > 0)
        {
            // Captures the sweeper being edited into a local, which the Edit lambda and the redraw
            // below then use.
            var target = _editing;
            _container.Sweepers.Edit(target, x =>
            {
                var tracks = x.Tracks.ToList();
                // Picked paths are appended after the existing tracks in the order they were
                // picked; a path already in the list is not added again.
                tracks.AddRange(dlg.PickedPaths.Where(p => !tracks.Contains(p)));
                x.Tracks = tracks;
            });
            RenderTracks(target);
        }
    }

    private void PreviewNow_Click(object sender, RoutedEventArgs e)
    {
        if (_editing is null) return;
        // Returns null when the preview starts; any other value is a message, shown in a warning
        // box.
        var err = _container.Engine.PreviewSweeper(_editing);
        if (err is not null)
        {
            MessageBox.Show(this, err, Loc.Instance["Sweeper_PreviewNow"],
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
