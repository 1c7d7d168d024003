/*
 * Shows the broadcast history held by the container's History object as a stats header plus one
 * card per entry, and rebuilds both panels from scratch whenever History reports that its entries
 * changed. The constructor renders once, then subscribes to PropertyChanged and unsubscribes when
 * the window closes. Render works out the session count, the summed air time and the summed bytes.
 * The static helpers turn each entry into a card with a formatted duration, a relative start time
 * and coloured pills. Clearing asks for a Yes/No confirmation before History.Clear is called.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RadioEncoder.App.Localization;
using RadioEncoder.Core.Data;

namespace RadioEncoder.App.Windows;

/// <summary>
/// On-air history: every broadcast as a card, with a stats header and a Clear
/// button.
///
/// <para>Renders imperatively off <c>History</c>: there are no bindings in
/// this fixed-shape utility window, each change rebuilds <c>StatsRow</c>
/// and <c>EntriesPanel</c>. Live updates hang off
/// <see cref="CommunityToolkit.Mvvm.ComponentModel.ObservableObject.PropertyChanged"/>.</para>
/// </summary>
public partial class HistoryWindow : Window
{
    private readonly AppContainer _container;

    public HistoryWindow(AppContainer container)
    {
        _container = container;
        InitializeComponent();
        // Render runs before the subscription so the current entries are drawn even if History
        // never changes while the window is open.
        Render();
        _container.History.PropertyChanged += OnHistoryChanged;
        // Without this unsubscribe, History would keep a reference to the closed window and keep
        // calling Render on it.
        Closed += (_, _) => _container.History.PropertyChanged -= OnHistoryChanged;
    }

    private void OnHistoryChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name means every property changed, so it is treated like an Entries
        // change; changes to any other named property are ignored.
        if (e.PropertyName is null or "Entries")
        {
            // Dispatcher.Invoke runs the rebuild on the UI thread, because Render creates and
            // changes UI elements. It also blocks whichever thread raised the event until the
            // rebuild is finished.
            Dispatcher.Invoke(Render);
        }
    }

    private void Render()
    {
        var entries = _container.History.Entries;
        var hasEntries = entries.Count > 0;
        // The Clear button is hidden whenever there is nothing to clear.
        ClearButton.Visibility = hasEntries ? Visibility.Visible : Visibility.Collapsed;

        // On the empty path, StatsRow and EntriesPanel keep their previous children; only the
        // EmptyPanel/ListScroll visibility switch changes.
        if (!hasEntries)
        {
            EmptyPanel.Visibility = Visibility.Visible;
            ListScroll.Visibility = Visibility.Collapsed;
            return;
        }

        EmptyPanel.Visibility = Visibility.Collapsed;
        ListScroll.Visibility = Visibility.Visible;

        // Both totals are plain sums over every entry. For example, entries of 90 s and 3,600 s
        // give 3,690 s, which FmtDuration shows as 1:01:30.
        var totalSeconds = entries.Sum(e => e.Duration.TotalSeconds);
        var totalBytes = entries.Sum(e => e.Bytes);

        StatsRow.Children.Clear();
        // The tiles go into columns 0, 2 and 4 of StatsRow, and the odd columns are left empty.
        StatsRow.Children.Add(Tile(Loc.Instance["History_Stat_Sessions"], entries.Count.ToString(), 0));
        StatsRow.Children.Add(Tile(Loc.Instance["History_Stat_OnAir"], FmtDuration(totalSeconds), 2));
        StatsRow.Children.Add(Tile(Loc.Instance["History_Stat_DataSent"], FmtBytes(totalBytes), 4));

        EntriesPanel.Children.Clear();
        foreach (var entry in entries)
        {
            EntriesPanel.Children.Add(EntryCard(entry));
            // A 10-unit-high empty Border separates the cards; one is also added after the last
            // card.
            EntriesPanel.Children.Add(new Border { Height = 10 });
        }
    }

    /// <summary>
    /// Builds one stats card, with the value in large semibold text above its muted label, placed
    /// in the given column of StatsRow.
    /// </summary>
    private static Border Tile(string label, string value, int column)
    {
        var card = new Border
        {
            Style = (Style)Application.Current.Resources["DeckCard"],
            Padding = new Thickness(14, 12, 14, 12),
        };
        Grid.SetColumn(card, column);

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = value, FontSize = 20, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock { Text = label, Style = (Style)Application.Current.Resources["MutedText"], FontSize = 12.5 });
        card.Child = stack;
        return card;
    }

    // 2-column head: station on the left, the headline duration on the
    // right; start time below, then broadcast format/bytes/reconnects pills.
    private Border EntryCard(BroadcastEntry entry)
    {
        var card = new Border
        {
            Style = (Style)Application.Current.Resources["DeckCard"],
            Padding = new Thickness(14),
        };

        var stack = new StackPanel();

        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var station = new TextBlock
        {
            Text = entry.Station,
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(station, 0);

        var duration = new TextBlock
        {
            Text = FmtDuration(entry.Duration.TotalSeconds),
            Style = (Style)Application.Current.Resources["MutedText"],
        };
        Grid.SetColumn(duration, 1);

        head.Children.Add(station);
        head.Children.Add(duration);
        stack.Children.Add(head);

        stack.Children.Add(new TextBlock
        {
            Text = When(entry.StartedAt),
            Style = (Style)Application.Current.Resources["MutedText"],
            FontSize = 13,
            Margin = new Thickness(0, 4, 0, 8),
        });

        var pillRow = new WrapPanel();
        pillRow.Children.Add(Pill($"{entry.Bitrate} kbps", null));
        pillRow.Children.Add(Pill(FmtBytes(entry.Bytes), null));
        // The reconnect pill appears only for a nonzero count, and the count replaces the {0}
        // placeholder in the localized template.
        if (entry.Reconnects > 0)
        {
            pillRow.Children.Add(Pill(Loc.Instance["History_Reconnects"].Replace("{0}", entry.Reconnects.ToString()), "WarnBrush"));
        }
        // Any non-empty RecordingPath marks the session as recorded, whether or not the file still
        // exists.
        if (!string.IsNullOrEmpty(entry.RecordingPath))
        {
            pillRow.Children.Add(Pill(Loc.Instance["History_Recorded"], "BadBrush"));
        }
        // "Ended" and "Ended by presenter" count as normal endings and get no pill. Any other
        // non-empty reason is shown word for word in the bad colour.
        if (!string.IsNullOrEmpty(entry.EndReason) && entry.EndReason != "Ended" && entry.EndReason != "Ended by presenter")
        {
            pillRow.Children.Add(Pill(entry.EndReason, "BadBrush"));
        }
        stack.Children.Add(pillRow);

        card.Child = stack;
        return card;
    }

    // `brushKey: null` keeps the neutral text colour — most pills describe
    // the broadcast's own facts, not a status; only reconnect/recorded/failed
    // tint anything.
    private static Border Pill(string text, string? brushKey)
    {
        var brush = brushKey is null
            ? (Brush)Application.Current.Resources["Ink2Brush"]
            : (Brush)Application.Current.Resources[brushKey];
        var pill = new Border
        {
            Background = (Brush)Application.Current.Resources["Surface2Brush"],
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 6, 6),
        };
        pill.Child = new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = brush,
        };
        return pill;
    }

    /// <summary>
    /// Converts the start to local time. Sessions that started today or yesterday get a localized
    /// label plus HH:mm, and older ones show dd/MM/yyyy HH:mm; for example, a start at 21:05 on the
    /// previous day reads as the Yesterday label followed by 21:05.
    /// </summary>
    private static string When(DateTimeOffset d)
    {
        var now = DateTimeOffset.Now;
        var local = d.ToLocalTime();
        var time = local.ToString("HH:mm");
        // Date comparisons are by calendar day, not by elapsed hours, so a start at 23:59 counts
        // as yesterday one minute after midnight.
        if (local.Date == now.Date)
        {
            return Loc.Instance["History_Today"] + " " + time;
        }
        if (local.Date == now.Date.AddDays(-1))
        {
            return Loc.Instance["History_Yesterday"] + " " + time;
        }
        return local.ToString("dd/MM/yyyy") + " " + time;
    }

    // m:ss under an hour, else h:mm:ss; NaN/infinite/negative input is
    // clamped to 0.
    private static string FmtDuration(double seconds)
    {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
        {
            seconds = 0;
        }
        // The cast to long drops fractions. For example, 3725.9 s gives total 3725, hours 1,
        // minutes 2 and secs 5, so the result is 1:02:05.
        var total = (long)seconds;
        var hours = total / 3600;
        var minutes = total % 3600 / 60;
        var secs = total % 60;
        return hours > 0 ? $"{hours}:{minutes:D2}:{secs:D2}" : $"{minutes}:{secs:D2}";
    }

    /// <summary>
    /// Uses 1024-based steps: whole bytes below 1024, then KB with no decimals, MB with one and GB
    /// with two. For example, 1,572,864 bytes shows as 1.5 MB.
    /// </summary>
    private static string FmtBytes(double bytes)
    {
        if (bytes < 1024) { return $"{bytes:F0} B"; }
        if (bytes < 1024 * 1024) { return $"{bytes / 1024:F0} KB"; }
        if (bytes < 1024 * 1024 * 1024) { return $"{bytes / 1024 / 1024:F1} MB"; }
        return $"{bytes / 1024 / 1024 / 1024:F2} GB";
    }

    /// <summary>
    /// Only a Yes answer calls History.Clear. This handler does not call Render itself.
    /// </summary>
    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, Loc.Instance["History_ClearConfirm_Body"],
                Loc.Instance["History_ClearConfirm_Title"], MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            _container.History.Clear();
        }
    }
}
