/*
 * Builds a picker window that lists the session's stations as cards with a coloured status pill
 * and rebuilds the whole list through Render whenever the session may have changed. Render reads
 * the sign-in state, the manual station and the engine's on-air flag, then calls BuildCard for
 * each station, which asks StatusPill for the badge. Clicking an unlocked card selects that
 * station on the session and closes the window. The manual-connection, sign-in and refresh actions
 * each change the session and then trigger Render again rather than patching existing cards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RadioEncoder.App.Localization;

namespace RadioEncoder.App.Windows;

public partial class StationPickerWindow : Window
{
    private readonly AppContainer _container;

    public StationPickerWindow(AppContainer container)
    {
        _container = container;
        InitializeComponent();
        // Render runs after InitializeComponent because it writes to named elements that exist
        // only once the XAML is loaded.
        Render();
    }

    private void Render()
    {
        var session = _container.Session;
        SignedInAsText.Text = session.SignedIn
            ? string.Format(Loc.Instance["StationPicker_SignedInAs"], session.User?.Email ?? session.User?.Name ?? "")
            : "";
        SignInOutButton.Content = Loc.Instance[session.SignedIn ? "StationPicker_SignOut" : "StationPicker_SignIn"];
        ManualButton.Content = Loc.Instance[session.ManualStation == null ? "StationPicker_AddManual" : "StationPicker_EditManual"];

        var stations = session.AllStations;
        // Clearing first makes Render repeatable, so each call rebuilds every card from current
        // session state instead of appending duplicates.
        StationsPanel.Children.Clear();
        EmptyState.Visibility = stations.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var onAir = _container.Engine.IsOnAir;
        var selectedId = session.Selected?.Id;
        LiveBlockNotice.Visibility = onAir ? Visibility.Visible : Visibility.Collapsed;

        foreach (var station in stations)
        {
            // While on air, every card except the selected one is locked; for example, if station
            // 7 is selected, only station 7 stays clickable. If nothing is selected, selectedId is
            // null and every card locks.
            var locked = onAir && station.Id != selectedId;
            StationsPanel.Children.Add(BuildCard(station, locked));
        }
    }

    private Border BuildCard(RadioEncoder.Core.Models.Station station, bool locked)
    {
        var card = new Border
        {
            Style = (Style)FindResource("DeckCard"),
            Margin = new Thickness(0, 0, 0, 10),
            Cursor = locked ? Cursors.Arrow : Cursors.Hand,
            Opacity = locked ? 0.55 : 1.0,
            Tag = station
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var leftStack = new StackPanel();
        leftStack.Children.Add(new TextBlock
        {
            Text = station.Name,
            FontWeight = FontWeights.Bold,
            FontSize = 15
        });
        leftStack.Children.Add(new TextBlock
        {
            Text = station.RoleLabel,
            Style = (Style)FindResource("MutedText"),
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 0)
        });
        Grid.SetColumn(leftStack, 0);
        grid.Children.Add(leftStack);

        var (statusLabel, statusBrush) = StatusPill(station);
        var pill = new Border
        {
            Background = statusBrush,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 4, 10, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = statusLabel,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            }
        };
        Grid.SetColumn(pill, 1);
        grid.Children.Add(pill);

        card.Child = grid;
        // Locked cards get no click handler, so the reduced opacity and arrow cursor are matched
        // by the card not responding to clicks.
        if (!locked)
            card.MouseLeftButtonUp += Station_Click;
        return card;
    }

    /// <summary>
    /// Checks run in priority order and the first match wins, so a suspended station shows
    /// Suspended even while live, and a station without go-live access shows No access even in
    /// schedule mode. Only a station that passes every check shows Stopped with the good brush.
    /// </summary>
    private (string, Brush) StatusPill(RadioEncoder.Core.Models.Station station)
    {
        if (station.Status == "suspended")
            return (Loc.Instance["StationPicker_Status_Suspended"], (Brush)FindResource("BadBrush"));
        if (!station.CanGoLive)
            return (Loc.Instance["StationPicker_Status_NoAccess"], (Brush)FindResource("MuteBrush"));
        if (station.LiveNow || station.OnAir)
            return (Loc.Instance["StationPicker_Status_LiveNow"], (Brush)FindResource("BadBrush"));
        if (station.Connection.DjMode == "schedule")
            return (Loc.Instance["StationPicker_Status_ScheduleOnly"], (Brush)FindResource("MuteBrush"));
        return (Loc.Instance["StationPicker_Status_Stopped"], (Brush)FindResource("GoodBrush"));
    }

    private void Station_Click(object sender, MouseButtonEventArgs e)
    {
        // The station is read back from the Tag that BuildCard set, and any other sender is
        // ignored.
        if (sender is not Border { Tag: RadioEncoder.Core.Models.Station station })
            return;
        _container.Session.Select(station);
        Close();
    }

    private void Manual_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ManualConnectionWindow(_container, _container.Session.ManualStation)
        {
            Owner = this
        };
        if (dialog.ShowDialog() == true)
            SessionCommit.AfterDialogsClose(Render);
    }

    private void SignInOrOut_Click(object sender, RoutedEventArgs e)
    {
        if (_container.Session.SignedIn)
        {
            // Sign-out is started without awaiting it, and the window closes immediately
            // afterwards.
            _ = _container.Session.SignOutAsync();
            Close();
            return;
        }

        var dialog = new LoginWindow(_container) { Owner = this };
        dialog.ShowDialog();
        // Render runs whatever the login dialog returns, unlike Manual_Click, which re-renders
        // only on a true result.
        Render();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = RefreshAsync();

    private async Task RefreshAsync()
    {
        // The button stays disabled while the refresh is awaited, so it cannot start a second
        // refresh before the first finishes.
        RefreshButton.IsEnabled = false;
        try { await _container.Session.RefreshAsync(); }
        finally
        {
            Render();
            RefreshButton.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
