/*
 * Code-behind for the broadcast deck: it turns clicks into calls on the engine, settings, scenes,
 * library and session held by the AppContainer, and repaints the deck from that state on a timer.
 * Three DispatcherTimers on the UI thread drive it: every 200 ms Poll asks the engine to refresh
 * and then redraws the status bar, menu and every deck card, keeps the display awake while the
 * engine wants it and shows the engine's one-shot notices; every 40 ms the meters are polled;
 * every 15 s the listener count is fetched. Handlers mostly write to the model and leave the
 * visible result to the next poll. The scene, voice preset and delay chip panels and the two
 * dead-air combos are built in code and rebuilt from container PropertyChanged events, with guard
 * flags keeping programmatic changes from writing back. Going live runs a station check, an
 * optional checklist and the engine's connect in that order, and tool windows open once each
 * through ShowOrActivate.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RadioEncoder.App.Controls;
using RadioEncoder.App.Windows;
using RadioEncoder.Core;
using RadioEncoder.Core.Audio;
using RadioEncoder.Core.Data;
using RadioEncoder.Core.Net;
using RadioEncoder.Core.Streaming;

namespace RadioEncoder.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shorthand for the shared localization lookup; indexing it with a key gives the display
    /// string used for every user-facing label built in code.
    /// </summary>
    private static RadioEncoder.App.Localization.Loc Loc => RadioEncoder.App.Localization.Loc.Instance;

    /// <summary>
    /// Holds the engine, settings, session, library, scenes and sweepers that this window reads on
    /// every tick and writes from every handler; the window keeps almost no copy of that state, so
    /// a handler changes the model and the next poll redraws.
    /// </summary>
    private readonly AppContainer _container;
    /// <summary>
    /// Drives Poll five times a second: engine state is pulled and the deck, status bar and menu
    /// are repainted, so a change made in a handler shows up within 200 ms rather than immediately.
    /// </summary>
    private readonly DispatcherTimer _pollTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Polls the meters every 40 ms, 25 times a second, separately from the slower deck repaint.
    /// </summary>
    private readonly DispatcherTimer _meterTimer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    /// <summary>
    /// Listener counts come from the station API over the network, so they are fetched only every
    /// 15 seconds, plus once at start-up and on every station change.
    /// </summary>
    private readonly DispatcherTimer _listenersTimer = new() { Interval = TimeSpan.FromSeconds(15) };

    // The six jingle pad buttons, in pad order.
    private Button[] _jinglePads = [];
    /// <summary>
    /// Its Finished event marks the tour as seen in settings; setting TourSeen back to false
    /// restarts it through OnSettingsChanged.
    /// </summary>
    private readonly TourController _tour = new();

    /// <summary>
    /// Last fetched listener count; it is shown only while _listenersForStationId matches the
    /// selected station, so a count fetched for one station is not shown under another.
    /// </summary>
    private int? _listeners;
    private int? _listenersForStationId;
    /// <summary>
    /// Tool windows opened through ShowOrActivate; each field holds the open instance, or null once
    /// it has closed, so every tool is open at most once.
    /// </summary>
    private PlaylistWindow? _playlistWindow;
    private AudioLibraryWindow? _audioLibraryWindow;
    private SweepersWindow? _sweepersWindow;
    private RecordingsWindow? _recordingsWindow;
    private HistoryWindow? _historyWindow;
    private VideoStreamWindow? _videoStreamWindow;
    private SettingsWindow? _settingsWindow;
    private AboutWindow? _aboutWindow;
    /// <summary>
    /// True while the user holds the mouse on the music position slider; the poll then leaves the
    /// slider alone so it doesn't jump back under the pointer, and the seek happens on release.
    /// </summary>
    private bool _seekingMusic;

    // Set once the monitor hint has been dismissed for this session.
    private bool _monitorHintDismissed;

    // The combos list one entry per pad/playlist plus a "none/active" row, so their SelectionChanged handler
    // must ignore the programmatic selection we set while rebuilding them.
    private bool _populatingDeadAirCombos;

    // Set while applying a voice preset, so bulk slider changes don't immediately mark the settings "Custom".
    private bool _applyingPreset;

    // Station avatar badge — kept from being re-decoded on every poll tick
    private int? _avatarStationId;
    private string? _avatarLogoUrl;

    // Direct-stream deck card state, kept between 200 ms polls.
    private bool _logoUploading;
    /// <summary>
    /// The share button reads "copied" until this UTC moment, which is set two seconds ahead on a
    /// successful copy; the poll compares against it on each tick, so no timer is needed to revert
    /// the label.
    /// </summary>
    private DateTime _shareCopiedUntilUtc;

    // Minimum content widths for the three- and two-column deck layouts.
    private const double ThreeColumnMinWidth = 1060;
    private const double TwoColumnMinWidth = 760;

    /// <summary>
    /// Safety delay choices in seconds; 0 becomes the localized "off" chip.
    /// </summary>
    private static readonly int[] DelayChoices = [0, 5, 10, 20, 30];

    /// <summary>
    /// Order matters: InitializeComponent must run before any named control is touched, and the
    /// dynamic buttons and combos are built last because they read settings, scenes and playlists
    /// from the container.
    /// </summary>
    public MainWindow(AppContainer container)
    {
        _container = container;
        InitializeComponent();
        // Packaged builds hide the manual update check.
        if (PackagedApp.IsPackaged)
        {
            CheckForUpdatesSeparator.Visibility = Visibility.Collapsed;
            CheckForUpdatesMenuItem.Visibility = Visibility.Collapsed;
        }

        // The deck's bindings read from the container.
        DeckContentRoot.DataContext = container;

        _jinglePads = [JinglePad0, JinglePad1, JinglePad2, JinglePad3, JinglePad4, JinglePad5];
        // Hands the container to the right-column playlist panel.
        DeckPlaylistPanel.Attach(container);

        // The deck adapts its columns to the window width — see ApplyDeckLayout.
        DeckScroll.SizeChanged += (_, _) => ApplyDeckLayout();

        // Reports the program's focus gain and loss together with whether the broadcast is on air, so
        // the container's Lock gets both pieces of state on every change; the program's own dialogs
        // and tool windows taking focus from the deck don't count.
        Application.Current.Activated += (_, _) => container.Lock.OnActivationChanged(true, container.Engine.IsOnAir);
        Application.Current.Deactivated += (_, _) => container.Lock.OnActivationChanged(false, container.Engine.IsOnAir);

        // All three timers tick on the UI thread, so their handlers can touch controls directly.
        _pollTimer.Tick += (_, _) => Poll();
        _meterTimer.Tick += (_, _) => container.Engine.Meters.Poll();
        _listenersTimer.Tick += async (_, _) => await PollListenersAsync();
        _pollTimer.Start();
        _meterTimer.Start();
        _listenersTimer.Start();

        // First read right away — otherwise the listeners chip sits empty for up to 15s.
        _ = PollListenersAsync();
        // Re-read the count whenever the selected station changes.
        container.Session.PropertyChanged += OnSessionChanged;

        _tour.Finished += () => container.Settings.TourSeen = true;
        // The tour measures the laid-out window, so it cannot start in the constructor; Loaded is
        // the first point at which the content exists on screen.
        Loaded += (_, _) =>
        {
            if (!container.Settings.TourSeen) StartTour();
        };
        // Settings changes drive two things: replaying the tour and refreshing the dead-air jingle
        // list when pads are reassigned.
        container.Settings.PropertyChanged += OnSettingsChanged;
        BuildVoicePresetButtons();
        BuildSceneButtons();
        container.Scenes.PropertyChanged += OnScenesChanged;
        BuildSafetyDelayChips();
        BuildDeadAirJingleCombo();
        BuildDeadAirPlaylistCombo();
        // Keep this list current with playlists added/renamed elsewhere (the playlist editor window).
        container.Library.PropertyChanged += OnLibraryChanged;
    }

    private void OnSessionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Other Session property changes are ignored; only a new selection triggers an immediate
        // listener fetch instead of waiting up to 15 seconds.
        if (args.PropertyName == nameof(_container.Session.Selected))
            _ = PollListenersAsync();
    }

    private void OnSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // The IsLoaded check keeps a reset that arrives before the window is shown from starting
        // the tour on an unmeasured window; the Loaded handler covers that case by checking
        // TourSeen itself.
        if (args.PropertyName == nameof(AppSettings.TourSeen) && !_container.Settings.TourSeen && IsLoaded)
            StartTour();
        else if (args.PropertyName == nameof(AppSettings.JinglePads))
            BuildDeadAirJingleCombo();
    }

    private void OnScenesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(_container.Scenes.Scenes)) BuildSceneButtons();
    }

    private void OnLibraryChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(_container.Library.Playlists)) BuildDeadAirPlaylistCombo();
    }

    /// <summary>
    /// Stops the timers first so no tick runs against a closing window, then detaches from the
    /// container objects, whose events would otherwise keep calling into this window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _pollTimer.Stop();
        _meterTimer.Stop();
        _listenersTimer.Stop();
        _tour.Stop();
        if (_keepingAwake) SetThreadExecutionState(EsContinuous);
        _container.Session.PropertyChanged -= OnSessionChanged;
        _container.Settings.PropertyChanged -= OnSettingsChanged;
        _container.Scenes.PropertyChanged -= OnScenesChanged;
        _container.Library.PropertyChanged -= OnLibraryChanged;
        base.OnClosed(e);
    }

    // ── Deck: Dead Air Protection ────────────────────────────────────────────

    // Stops emergency mode directly, no dialog.
    private void DeadAirStop_Click(object sender, RoutedEventArgs e) => _container.Engine.StopEmergency();

    /// <summary>
    /// Row 0 is "none" and row i+1 is pad i; empty pads still get a "Pad N" row, so the row index
    /// always equals the pad index plus one. The guard flag hides both the Clear and the selection
    /// set from SelectionChanged, which would otherwise write a transient value back into settings.
    /// </summary>
    private void BuildDeadAirJingleCombo()
    {
        _populatingDeadAirCombos = true;
        DeadAirJingleCombo.Items.Clear();
        DeadAirJingleCombo.Items.Add(Loc["Deck_DeadAir_None"]);
        for (var i = 0; i < _container.Settings.JinglePads.Count; i++)
        {
            var path = _container.Settings.JinglePads[i];
            DeadAirJingleCombo.Items.Add(string.IsNullOrEmpty(path) ? $"Pad {i + 1}" : Path.GetFileNameWithoutExtension(path));
        }
        // A pad index of -1 means no jingle and lands on row 0; pad 2 lands on row 3.
        DeadAirJingleCombo.SelectedIndex = _container.Settings.DeadAirJinglePad + 1;
        _populatingDeadAirCombos = false;
    }

    private void DeadAirJingleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_populatingDeadAirCombos) return;
        // The inverse of the build mapping: row 0 stores -1, row 3 stores pad 2.
        _container.Settings.DeadAirJinglePad = DeadAirJingleCombo.SelectedIndex - 1;
    }

    /// <summary>
    /// Row 0 means "use whichever playlist is active" and is stored as an empty id; row i+1 is the
    /// library's playlist i.
    /// </summary>
    private void BuildDeadAirPlaylistCombo()
    {
        _populatingDeadAirCombos = true;
        DeadAirPlaylistCombo.Items.Clear();
        DeadAirPlaylistCombo.Items.Add(Loc["Deck_DeadAir_ActivePlaylist"]);
        foreach (var playlist in _container.Library.Playlists) DeadAirPlaylistCombo.Items.Add(playlist.Name);

        // Example: an empty id gives row 0; an id matching the third playlist gives FindIndex 2,
        // so row 3; an id no longer in the library gives -1 + 1 = 0, and Max keeps the result at
        // zero or above, so that case falls back to the active-playlist row.
        var index = string.IsNullOrEmpty(_container.Settings.DeadAirPlaylistId)
            ? 0
            : _container.Library.Playlists.FindIndex(p => p.Id == _container.Settings.DeadAirPlaylistId) + 1;
        DeadAirPlaylistCombo.SelectedIndex = Math.Max(index, 0);
        _populatingDeadAirCombos = false;
    }

    private void DeadAirPlaylistCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_populatingDeadAirCombos) return;
        var index = DeadAirPlaylistCombo.SelectedIndex;
        // A zero or negative index stores the empty id; otherwise the row is shifted back by one
        // to index Library.Playlists, which the rebuild lists in the same order as the rows.
        _container.Settings.DeadAirPlaylistId = index <= 0 ? "" : _container.Library.Playlists[index - 1].Id;
    }

    // ── Deck: Safety delay ──────────────────────────────────────────────────

    // One chip per delay choice; clicking a chip sets the safety delay.
    private void BuildSafetyDelayChips()
    {
        SafetyDelayChipsPanel.Children.Clear();
        foreach (var seconds in DelayChoices)
        {
            var btn = new Button
            {
                Content = seconds == 0 ? Loc["Deck_SafetyDelay_Off"] : $"{seconds}s",
                Tag = seconds,
                Style = (Style)FindResource("SecondaryButton"),
                Padding = new Thickness(12, 7, 12, 7),
                Margin = new Thickness(0, 0, 8, 0),
            };
            // Tag holds the boxed int set just above and is cast back here; the chip only writes
            // the setting, and its highlight and the Dump button follow on the next poll.
            btn.Click += (_, _) => _container.Settings.SafetyDelaySeconds = (int)btn.Tag;
            SafetyDelayChipsPanel.Children.Add(btn);
        }
    }

    private void DelayFillerChoose_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Audio files|*.mp3;*.wav;*.flac" };
        // ShowDialog returns a nullable bool; only true (a file was picked) changes the filler,
        // and cancelling keeps the previous path.
        if (dialog.ShowDialog(this) == true) _container.Settings.DelayFillerPath = dialog.FileName;
    }

    private void Dump_Click(object sender, RoutedEventArgs e) => _container.Engine.DumpDelay();

    // ── Deck: Advice & saved moments ─────────────────────────────────────────

    private void AdviceFix_Click(object sender, RoutedEventArgs e)
    {
        // Each advice banner's buttons inherit their AdviceItem from the ItemsControl template as
        // DataContext, which is how the click knows which item to act on; a sender with any other
        // context is ignored.
        if ((sender as FrameworkElement)?.DataContext is AdviceItem item) _container.Engine.ApplyAdviceFix(item);
    }

    private void AdviceDismiss_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is AdviceItem item) _container.Engine.DismissAdvice(item);
    }

    private void SaveMoment_Click(object sender, RoutedEventArgs e)
    {
        // SaveMoment returns null on success and an explanation string otherwise.
        var failure = _container.Engine.SaveMoment();
        if (failure != null) MessageBox.Show(this, failure, "Could not save a moment", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    // ── Deck: Saved scenes ─────────────────────────────────────────────────────

    private void BuildSceneButtons()
    {
        // Rebuilt whenever the scene list changes; each button carries its scene id in Tag, which
        // both click handlers and the poll's highlight read.
        SceneButtonsPanel.Children.Clear();
        foreach (var scene in _container.Scenes.Scenes)
        {
            // Built-in scene names are localization keys, while user scenes show the name as
            // typed; the confirm dialog makes the same choice.
            var name = scene.Builtin ? Loc[scene.Name] : scene.Name;
            var btn = new Button
            {
                Content = name,
                Tag = scene.Id,
                Style = (Style)FindResource("SecondaryButton"),
                Padding = new Thickness(12, 7, 12, 7),
                Margin = new Thickness(0, 0, 8, 8),
            };
            btn.Click += SceneButton_Click;
            // SceneButton_Delete rechecks Builtin as well, so the check holds even if the handler
            // is reached another way.
            if (!scene.Builtin)
                btn.MouseRightButtonUp += SceneButton_Delete;   // right-click to delete a user scene
            SceneButtonsPanel.Children.Add(btn);
        }
    }

    private void SceneButton_Click(object sender, RoutedEventArgs e)
    {
        // The scene is looked up again by id rather than captured when the button was built, so a
        // scene removed since then is simply ignored.
        var id = (string)((Button)sender).Tag;
        var scene = _container.Scenes.Scenes.FirstOrDefault(s => s.Id == id);
        if (scene == null) return;
        var name = scene.Builtin ? Loc[scene.Name] : scene.Name;
        var confirm = MessageBox.Show(this, string.Format(Loc["Deck_Scenes_ConfirmSwitch_Body"], name),
            Loc["Deck_Scenes_ConfirmSwitch_Title"], MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;
        // Applying a scene changes what goes out on air, hence the Yes/No confirmation first; only
        // Yes proceeds.
        _container.Engine.ApplyScene(id);
    }

    private void SceneButton_Delete(object sender, MouseButtonEventArgs e)
    {
        var id = (string)((Button)sender).Tag;
        var scene = _container.Scenes.Scenes.FirstOrDefault(s => s.Id == id);
        if (scene == null || scene.Builtin) return;
        var confirm = MessageBox.Show(this, string.Format(Loc["Deck_Scenes_Delete_Body"], scene.Name),
            Loc["Deck_Scenes_Delete_Title"], MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Deleting raises the Scenes change that rebuilds the buttons through OnScenesChanged.
        if (confirm == MessageBoxResult.Yes) _container.Scenes.Delete(id);
    }

    private void SaveScene_Click(object sender, RoutedEventArgs e)
    {
        // The placeholder is passed as the initial text, so the prompt opens with it selected and
        // the first keystroke replaces it; a null result means cancelled or blank.
        var name = PromptName(Loc["Deck_Scenes_SaveDialogTitle"], Loc["Deck_Scenes_NamePlaceholder"]);
        if (name == null) return;
        var scene = _container.Engine.SaveCurrentAsScene(name, SceneIcon.Mic);
        // Marking the new scene as last applied makes its button light up on the next poll, since
        // the saved scene matches what is on air.
        _container.Scenes.LastAppliedId = scene.Id;
    }

    // ── Deck: Presets (Voice) ──────────────────────────────────────────

    private void BuildVoicePresetButtons()
    {
        VoicePresetButtonsPanel.Children.Clear();
        // Presets come from the static VoicePresets.All list, so unlike scenes this panel is built
        // once.
        foreach (var preset in VoicePresets.All)
        {
            var btn = new Button
            {
                Content = Loc[preset.NameKey],
                Tag = preset.Id,
                Style = (Style)FindResource("SecondaryButton"),
                Padding = new Thickness(12, 7, 12, 7),
                Margin = new Thickness(0, 0, 8, 8),
            };
            btn.Click += (_, _) =>
            {
                // The flag brackets the apply so the slider and checkbox events it causes don't
                // relabel the deck "custom"; it is reset as soon as the synchronous call returns.
                _applyingPreset = true;
                _container.Engine.ApplyVoicePreset(preset.Id);
                _applyingPreset = false;
            };
            VoicePresetButtonsPanel.Children.Add(btn);
        }
    }

    private void AutoTalk_Changed(object sender, RoutedEventArgs e)
    {
        // Reads the setting rather than the sender; the poll later recomputes this visibility and
        // also requires always-on mic mode.
        AutoTalkDetails.Visibility = _container.Settings.AutoTalkOn ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AdvancedToggle_Changed(object sender, RoutedEventArgs e) => MarkCustomPreset();

    private void AdvancedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => MarkCustomPreset();

    // Any direct edit to one of the advanced panel's values moves the deck to "Custom" — a preset's
    // whole point is being a one-click combination, so silently leaving it labeled with one after a
    // manual tweak would mislead about what's actually on the air.
    private void MarkCustomPreset()
    {
        // Events raised while the window is still being built, or during a preset apply, are not
        // user edits. The id is written only when it differs, which avoids a redundant property
        // change on every slider tick.
        if (_applyingPreset || !IsLoaded) return;
        if (_container.Settings.VoicePresetId != VoicePresets.CustomId) _container.Settings.VoicePresetId = VoicePresets.CustomId;
    }

    /// <summary>
    /// Builds a small modal name prompt in code. It returns the text only when Save was pressed and
    /// the text isn't blank; Cancel, closing the window and whitespace all give null. The text is
    /// returned untrimmed.
    /// </summary>
    private string? PromptName(string title, string initial)
    {
        var dialog = new Window { Title = title, Width = 360, Height = 160, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = Loc["Playlist_NameLabel"], Style = (Style)FindResource("MutedText") });
        var box = new TextBox { Text = initial, Margin = new Thickness(0, 6, 0, 16) };
        var row = new DockPanel();
        var save = new Button { Content = Loc["Playlist_Save"], Style = (Style)FindResource("BrandButton"), Padding = new Thickness(16, 6, 16, 6) };
        var cancel = new Button { Content = Loc["Playlist_Cancel"], Style = (Style)FindResource("SecondaryButton"), Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0) };
        DockPanel.SetDock(save, Dock.Right);
        row.Children.Add(cancel);
        row.Children.Add(save);
        panel.Children.Add(box);
        panel.Children.Add(row);
        dialog.Content = panel;
        string? result = null;
        // Setting DialogResult closes the modal window and returns from ShowDialog below.
        save.Click += (_, _) => { result = box.Text; dialog.DialogResult = true; };
        cancel.Click += (_, _) => { dialog.DialogResult = false; };
        // Focus and selection are set before ShowDialog so the initial text is replaced by the
        // first keystroke.
        box.Focus();
        box.SelectAll();
        dialog.ShowDialog();
        return string.IsNullOrWhiteSpace(result) ? null : result;
    }

    // ── Deck: App tour ─────────────────────────────────────────────────────

    private void StartTour()
    {
        // Guards against a second start while a tour is already showing, such as a replay during a
        // run.
        if (_tour.IsActive) return;
        // Defer one dispatcher pass so the window's finished layout is what gets measured.
        Dispatcher.BeginInvoke(() => _tour.Start(Content as FrameworkElement, DeckTourSteps.All),
            DispatcherPriority.Loaded);
    }

    // ── Polling ──────────────────────────────────────────────────────

    private void Poll()
    {
        // The engine refreshes its state first, then the three views read that fresh state in the
        // same tick.
        var engine = _container.Engine;
        engine.Poll();
        UpdateStatusBar(engine);
        UpdateMenuChecks(engine);
        UpdateDeckVisuals(engine);
        UpdateKeepAwake(engine);
        ShowEngineNotices(engine);
    }

    // ── Keep-awake and engine notices ────────────────────────────────

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;

    // Whether this (UI) thread currently holds a keep-awake request.
    private bool _keepingAwake;

    /// <summary>
    /// Holds the display and system awake while the engine wants it and releases the request when
    /// it no longer does. With ES_CONTINUOUS the state stays on the calling thread until changed, so
    /// Windows is only told on a change.
    /// </summary>
    private void UpdateKeepAwake(Engine engine)
    {
        var wanted = engine.WantsKeepAwake;
        if (wanted == _keepingAwake) return;
        _keepingAwake = wanted;
        SetThreadExecutionState(wanted ? EsContinuous | EsDisplayRequired | EsSystemRequired : EsContinuous);
    }

    /// <summary>
    /// The engine's one-shot notices (low battery on air, a followed audio-device change) go to
    /// the notice banner, which stays until dismissed or replaced by the next notice.
    /// </summary>
    private void ShowEngineNotices(Engine engine)
    {
        if (engine.ConsumeBatteryWarning())
            ShowNotice(string.Format(Loc["Deck_Notice_BatteryLow"], engine.BatteryLevel));
        if (engine.ConsumeAudioRouteChangeNotice())
            ShowNotice(Loc["Deck_Notice_AudioRouteChanged"]);
    }

    private void ShowNotice(string text)
    {
        NoticeText.Text = text;
        NoticeBanner.Visibility = Visibility.Visible;
    }

    private void NoticeDismiss_Click(object sender, RoutedEventArgs e) => NoticeBanner.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Runs on the UI thread, and its awaits resume there, so the fields it sets are read by the
    /// poll without any locking.
    /// </summary>
    private async Task PollListenersAsync()
    {
        // Manual endpoints have no listener stats behind them, so skip polling and clear the chip.
        var station = _container.Session.Selected;
        // Clearing both fields hides the chip on the next poll.
        if (station == null || station.Manual) { _listeners = null; _listenersForStationId = null; return; }
        try
        {
            // A direct-stream station's count comes off its own token-keyed status endpoint.
            int? count = station.IsDirectStream
                ? station.DirectStreamToken is { } token
                    ? (await _container.Session.Api.DirectStreamStatusAsync(token)).Listeners
                    : null
                : await _container.Session.Api.StationListenersAsync(station.Slug);
            _listeners = count;
            // Recorded only after a successful fetch; UpdateDeckVisuals shows the count only while
            // this equals the selected station's id.
            _listenersForStationId = station.Id;
        }
        catch { /* stats unreachable — the chip just stays as it is */ }
    }

    /// <summary>
    /// Repaints the whole deck from engine, settings, session and library state every 200 ms. Only
    /// the avatar is cached, so anything set on these controls elsewhere is overwritten on the next
    /// tick; to change what a control shows, change the model or this method.
    /// </summary>
    private void UpdateDeckVisuals(Engine engine)
    {
        var s = _container.Settings;
        var station = _container.Session.Selected;
        StationNameText.Text = station?.Name ?? "";
        // A manual station shows its host and port as the subtitle in place of a role label.
        StationRoleText.Text = station == null ? "" : station.Manual ? $"{station.Connection.Host}:{station.Connection.Port}" : station.RoleLabel;
        StreamFormatText.Text = $"{s.BitrateKbps} kbps MP3";
        StreamServerText.Text = station == null ? "" : $"{station.Connection.Host}:{station.Connection.Port}{station.Connection.Mount}";
        UpdateStationAvatar(station);
        UpdateDirectStreamCard(station);

        // The chip needs a station, a count fetched for that same station and a non-null count; if
        // any is missing the chip collapses.
        var listenersKnown = station != null && _listenersForStationId == station.Id && _listeners != null;
        ListenersChip.Visibility = listenersKnown ? Visibility.Visible : Visibility.Collapsed;
        if (listenersKnown) ListenersChipText.Text = _listeners!.Value.ToString();

        // Live, connecting and reconnecting put white text on a coloured pill; every other state,
        // failures included, falls through to the muted off-air look. The Brush casts on the first
        // and last arms fix the tuple's element type.
        var (statusText, statusRes, statusBrush) = engine.StreamState switch
        {
            StreamState.Live => (Loc["Deck_OnAir"], "LiveBrush", (Brush)Brushes.White),
            StreamState.Connecting => (Loc["Deck_Connecting"], "WarnBrush", Brushes.White),
            StreamState.Reconnecting => (Loc["Deck_Reconnecting"], "WarnBrush", Brushes.White),
            _ => (Loc["Deck_OffAir"], "Surface2Brush", (Brush)FindResource("Ink2Brush")),
        };
        StationStatusText.Text = statusText;
        StationStatusPill.Background = (Brush)FindResource(statusRes);
        StationStatusText.Foreground = statusBrush;
        StationStatusDot.Fill = statusBrush;
        UpdateSignalChip(engine);

        GoLiveText.Text = engine.IsOnAir ? Loc["Deck_EndBroadcast"] : Loc["Deck_GoLive"];
        RecordButton.ToolTip = engine.Recording ? Loc["Deck_StopRecording"] : Loc["Deck_Record"];
        // A round dot when idle and a stop square while recording.
        RecordDot.Visibility = engine.Recording ? Visibility.Collapsed : Visibility.Visible;
        RecordStopSquare.Visibility = engine.Recording ? Visibility.Visible : Visibility.Collapsed;

        DeckStatsText.Text = engine.IsOnAir
            ? $"{FormatDuration(engine.StreamSeconds)} · {engine.Reconnects} reconnects"
            : "";

        AudioErrorBanner.Visibility = string.IsNullOrEmpty(engine.AudioError) ? Visibility.Collapsed : Visibility.Visible;
        AudioErrorText.Text = engine.AudioError ?? "";
        MissingPasswordBanner.Visibility = station != null && !station.Connection.IsComplete ? Visibility.Visible : Visibility.Collapsed;
        NoiseTipBanner.Visibility = s.NoiseTipDismissed ? Visibility.Collapsed : Visibility.Visible;
        MonitorHintBanner.Visibility = engine.NeedsMonitorHint && !_monitorHintDismissed ? Visibility.Visible : Visibility.Collapsed;
        NoMicBadge.Visibility = engine.HasMicrophone ? Visibility.Collapsed : Visibility.Visible;

        // Auto-talk is the always-on mode with the voice-activated setting switched on.
        var autoTalk = engine.MicMode == MicMode.Always && s.AutoTalkOn;
        // Always-on and auto-talk share MicMode.Always, so the always-on button lights only when
        // auto-talk is off, and exactly one of the four mode buttons is highlighted.
        SetHighlight(MicAlwaysBtnDeck, engine.MicMode == MicMode.Always && !autoTalk);
        SetHighlight(MicAutoTalkBtnDeck, autoTalk);
        SetHighlight(MicTapBtnDeck, engine.MicMode == MicMode.TapToTalk);
        SetHighlight(MicOffBtnDeck, engine.MicMode == MicMode.Off);

        UpdateMicBig(engine, autoTalk);

        AutoTalkDetails.Visibility = autoTalk ? Visibility.Visible : Visibility.Collapsed;
        VoiceDetectedPill.Visibility = autoTalk && engine.Meters.VoiceActive ? Visibility.Visible : Visibility.Collapsed;

        // Gains are stored as factors: 1.0 shows "100%", 1.255 rounds to "126%", and the sliders'
        // 0–2 range tops out at "200%".
        MicGainText.Text = $"{(int)Math.Round(s.MicGain * 100)}%";
        SystemGainText.Text = $"{(int)Math.Round(s.SystemGain * 100)}%";
        MusicGainText.Text = $"{(int)Math.Round(s.MusicGain * 100)}%";
        MonitorStateText.Text = s.MonitorOn ? Loc["Deck_Monitor_OnHint"] : Loc["Deck_Monitor_OffHint"];

        // SetHighlight is also the general "selected" look: the scene matching LastAppliedId
        // and the preset matching VoicePresetId light up, so "custom" lights no preset.
        foreach (var child in SceneButtonsPanel.Children.OfType<Button>())
            SetHighlight(child, (string)child.Tag == _container.Scenes.LastAppliedId);
        foreach (var child in VoicePresetButtonsPanel.Children.OfType<Button>())
            SetHighlight(child, (string)child.Tag == s.VoicePresetId);

        // Setting IsChecked raises Checked or Unchecked whenever the value differs, which calls
        // SetSystemAudio with the engine's own value.
        DeviceAudioCheck.IsChecked = engine.SystemAudio;
        SystemAudioErrorText.Visibility = string.IsNullOrEmpty(engine.SystemAudioError) ? Visibility.Collapsed : Visibility.Visible;
        SystemAudioErrorText.Text = engine.SystemAudioError ?? "";

        var track = engine.NowPlaying;
        // Falls back to the file name when the track has no title, and to an empty string when
        // nothing is playing.
        NowPlayingTitleText.Text = string.IsNullOrEmpty(track?.Title) ? track?.FileName ?? "" : track.Title;
        NowPlayingTitleText.Visibility = track == null ? Visibility.Collapsed : Visibility.Visible;
        NowPlayingArtistText.Text = track?.Artist ?? "";
        NowPlayingArtistText.Visibility = string.IsNullOrEmpty(track?.Artist) ? Visibility.Collapsed : Visibility.Visible;
        PlayPauseGlyph.Text = engine.MusicState == DeckState.Playing ? "\uE769" : "\uE768";    // pause / play
        if (!_seekingMusic)
        {
            // A zero duration (no track loaded) would leave an empty range, so the maximum is
            // floored at 0.01; the value is clamped so a position slightly past the duration
            // cannot exceed it.
            MusicPositionSlider.Maximum = Math.Max(engine.MusicDuration, 0.01);
            MusicPositionSlider.Value = Math.Min(engine.MusicPosition, MusicPositionSlider.Maximum);
        }
        MusicPositionText.Text = FormatDuration(engine.MusicPosition) + " / " + FormatDuration(engine.MusicDuration);

        var playlist = _container.Library.Active;
        var snapshot = playlist.Snapshot;
        PlaylistEmptyHint.Visibility = snapshot.Tracks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Separate one and many format keys get the same count, e.g. 1 picks the singular string
        // and 12 the plural.
        MusicTracksText.Text = string.Format(snapshot.Tracks.Count == 1 ? Loc["Deck_Music_TrackReady"] : Loc["Deck_Music_TracksReady"], snapshot.Tracks.Count);
        var next = snapshot.NextTrack;
        // Without an artist only the title is shown; otherwise it reads "Artist — Title".
        MusicNextText.Text = next == null ? "" : string.Format(Loc["Deck_Music_Next"], string.IsNullOrEmpty(next.Artist) ? next.Title : $"{next.Artist} — {next.Title}");
        MusicNextText.Visibility = next == null ? Visibility.Collapsed : Visibility.Visible;
        MusicPlaylistNameText.Text = $"{playlist.Name} ({snapshot.Tracks.Count})";
        ShuffleGlyph.Foreground = snapshot.Shuffle ? (Brush)FindResource("BrandBrush") : (Brush)FindResource("MuteBrush");
        RepeatGlyph.Foreground = snapshot.RepeatMode == RepeatMode.Off ? (Brush)FindResource("MuteBrush") : (Brush)FindResource("BrandBrush");
        // Repeat-one gets its own glyph; colour alone separates repeat off from the other modes.
        RepeatGlyph.Text = snapshot.RepeatMode == RepeatMode.One ? "\uE8ED" : "\uE8EE";

        for (var i = 0; i < _jinglePads.Length; i++)
        {
            // Pads past the end of the saved list count as empty, so a settings list shorter than
            // six never indexes out of range.
            var path = i < s.JinglePads.Count ? s.JinglePads[i] : "";
            var loaded = !string.IsNullOrEmpty(path);
            _jinglePads[i].Content = loaded ? Path.GetFileNameWithoutExtension(path) : "+  " + string.Format(Loc["Deck_PadN"], i + 1);
            // Tag marks loaded pads "set" and is cleared on empty ones.
            _jinglePads[i].Tag = loaded ? "set" : null;
            _jinglePads[i].ToolTip = loaded ? path : Loc["Deck_TapToFireHint"];
        }

        var sweeperCount = _container.Sweepers.Sweepers.Count;
        SweepersSummaryText.Text = sweeperCount == 0
            ? Loc["Deck_Sweepers_None"]
            : string.Format(sweeperCount == 1 ? Loc["Deck_Sweepers_CountOne"] : Loc["Deck_Sweepers_Count"], sweeperCount);

        DeadAirBanner.Visibility = engine.DeadAirTriggered ? Visibility.Visible : Visibility.Collapsed;
        // The silence counter shows only while it counts up on a live broadcast with protection
        // on; once dead air triggers, the banner takes over.
        DeadAirSilentPill.Visibility = s.DeadAirOn && engine.IsLive && engine.DeadAirSilentSeconds > 0 && !engine.DeadAirTriggered
            ? Visibility.Visible : Visibility.Collapsed;
        DeadAirSilentPill.Text = string.Format(Loc["Deck_DeadAir_SilentFor"], (int)engine.DeadAirSilentSeconds);

        foreach (var child in SafetyDelayChipsPanel.Children.OfType<Button>())
            SetHighlight(child, (int)child.Tag == s.SafetyDelaySeconds);
        // Dump is only offered while a delay is set, so the button hides at 0.
        DumpButton.Visibility = s.SafetyDelaySeconds > 0 ? Visibility.Visible : Visibility.Collapsed;
        DelayFillerNameText.Text = string.IsNullOrEmpty(s.DelayFillerPath) ? Loc["Deck_SafetyDelay_None"] : Path.GetFileName(s.DelayFillerPath);

        DelayStatusPill.Visibility = s.SafetyDelaySeconds > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (s.SafetyDelaySeconds > 0)
        {
            // While DelayRebuilding is set, the pill shows the seconds buffered so far, truncated
            // (7.6 shows 7); once ready it shows the configured delay.
            DelayStatusPill.Text = engine.DelayRebuilding
                ? string.Format(Loc["Deck_SafetyDelay_Rebuilding"], (int)engine.DelayBufferedSeconds)
                : string.Format(Loc["Deck_SafetyDelay_Ready"], s.SafetyDelaySeconds);
            DelayStatusPill.Foreground = engine.DelayRebuilding
                ? (Brush)FindResource("WarnBrush")
                : (Brush)FindResource("GoodBrush");
        }

        // Saving needs the rolling buffer on, a live stream and no save already running; during a
        // save the button counts down the remaining seconds.
        SaveMomentButton.IsEnabled = s.HighlightOn && engine.IsLive && !engine.SavingMoment;
        SaveMomentButton.Content = engine.SavingMoment
            ? string.Format(Loc["Deck_SaveMoment_Saving"], (int)engine.MomentRemainingSeconds)
            : Loc["Deck_SaveMoment_Button"];
        SaveMomentCountText.Text = engine.HighlightCount > 0
            ? string.Format(Loc["Deck_SaveMoment_Count"], engine.HighlightCount) : "";

        // Video status appears on the deck only when the setting opts in and the video stream
        // isn't off.
        var showVideo = s.VideoShowOnDeck && engine.VideoState != StreamState.Idle;
        VideoDeckPill.Visibility = showVideo ? Visibility.Visible : Visibility.Collapsed;
        if (showVideo)
        {
            VideoDeckStatusText.Text = engine.VideoState switch
            {
                StreamState.Live => "Live",
                StreamState.Connecting => "Connecting…",
                StreamState.Reconnecting => "Reconnecting…",
                StreamState.Failed => "Failed",
                _ => "",
            };
            VideoDeckPill.Background = engine.VideoState == StreamState.Live
                ? (Brush)FindResource("LiveBrush")
                : engine.VideoState == StreamState.Failed ? (Brush)FindResource("BadBrush") : (Brush)FindResource("WarnBrush");
        }

        // Shown only when adaptive bitrate is on, the stream is live and the effective rate is
        // known and below the configured one: 128 configured with 96 effective shows it, while 0
        // or 128 effective hides it.
        AdaptiveBitrateReducedText.Visibility = s.AdaptiveBitrateOn && engine.IsLive && engine.EffectiveBitrateKbps > 0 && engine.EffectiveBitrateKbps < s.BitrateKbps
            ? Visibility.Visible : Visibility.Collapsed;
        AdaptiveBitrateReducedText.Text = string.Format(Loc["Deck_AdaptiveBitrate_Reduced"], engine.EffectiveBitrateKbps);
    }

    /// <summary>
    /// Called on every poll; the station id and logo url are remembered so the image is decoded
    /// only when one of them changes. Before any station both are null and match a null station, so
    /// the XAML "?" initials stay.
    /// </summary>
    private void UpdateStationAvatar(RadioEncoder.Core.Models.Station? station)
    {
        if (station?.Id == _avatarStationId && station?.LogoUrl == _avatarLogoUrl) return;
        _avatarStationId = station?.Id;
        _avatarLogoUrl = station?.LogoUrl;

        // A missing, blank or non-absolute logo url goes straight to initials.
        if (!string.IsNullOrWhiteSpace(station?.LogoUrl) && Uri.TryCreate(station.LogoUrl, UriKind.Absolute, out var uri))
        {
            try
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                // OnLoad makes the bitmap cache its pixels once loaded, rather than reading the
                // source again later.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.UriSource = uri;
                bitmap.EndInit();
                StationAvatarImage.Source = bitmap;
                StationAvatarImage.Visibility = Visibility.Visible;
                StationAvatarInitials.Visibility = Visibility.Collapsed;
                return;
            }
            catch { /* fall through to initials */ }
        }

        // Reached when there is no usable logo or the bitmap could not be created.
        StationAvatarImage.Visibility = Visibility.Collapsed;
        StationAvatarInitials.Visibility = Visibility.Visible;
        StationAvatarInitials.Text = InitialsFor(station?.Name);
    }

    private void UpdateSignalChip(Engine engine)
    {
        var health = engine.StreamHealth;
        // The chip shows only while on air with some connection; otherwise it collapses and
        // nothing else is computed.
        var live = engine.IsOnAir && health.Level != SignalLevel.Unknown;
        SignalChip.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
        if (!live) return;

        // Excellent and Good share the good colour; Poor, Stalled, NoNetwork and anything else
        // fall to the bad colour.
        var colorKey = health.Level switch
        {
            SignalLevel.Excellent or SignalLevel.Good => "GoodBrush",
            SignalLevel.Fair => "WarnBrush",
            _ => "BadBrush",
        };
        var activeBrush = (Brush)FindResource(colorKey);
        var idleBrush = (Brush)FindResource("MuteBrush");

        // Bars light from the left: with Bars = 2 the first two rectangles take the level colour
        // at full opacity and the other two go muted at 0.3. The number of bars follows the
        // rectangles in SignalBars.
        var i = 0;
        foreach (var bar in SignalBars.Children.OfType<System.Windows.Shapes.Rectangle>())
        {
            bar.Fill = i < health.Bars ? activeBrush : idleBrush;
            bar.Opacity = i < health.Bars ? 1.0 : 0.3;
            i++;
        }
        SignalText.Text = SignalLabel(health);
        SignalText.Foreground = activeBrush;
    }

    /// <summary>
    /// NoConnection and any unlisted level map to an empty label; the status bar leaves the label
    /// out in that case.
    /// </summary>
    private static string SignalLabel(StreamHealth h) => h.Level switch
    {
        SignalLevel.Excellent => Loc["Signal_Excellent"],
        SignalLevel.Good => Loc["Signal_Good"],
        SignalLevel.Fair => Loc["Signal_Fair"],
        SignalLevel.Poor => Loc["Signal_Poor"],
        SignalLevel.Stalled => Loc["Signal_Stalled"],
        SignalLevel.NoNetwork => Loc["Signal_NoNetwork"],
        _ => "",
    };

    /// <summary>
    /// Up to two initials from whitespace-separated words: "Morning Show Radio" gives "MS", "jazz"
    /// gives "J", and a null or blank name gives "?".
    /// </summary>
    private static string InitialsFor(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";
        // A null separator array makes Split break on any whitespace, and RemoveEmptyEntries drops
        // runs of spaces, so p[0] always exists.
        var parts = name.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return string.Concat(parts.Take(2).Select(p => char.ToUpperInvariant(p[0])));
    }

    private void UpdateDirectStreamCard(RadioEncoder.Core.Models.Station? station)
    {
        // The share card shows only for direct-stream stations; its labels and enabled states are
        // recomputed every poll from the station, _logoUploading and _shareCopiedUntilUtc.
        var isDirectStream = station?.IsDirectStream == true;
        DirectStreamCard.Visibility = isDirectStream ? Visibility.Visible : Visibility.Collapsed;
        if (!isDirectStream) return;

        var url = station!.ListenUrl ?? "";
        if (DirectStreamLinkBox.Text != url) DirectStreamLinkBox.Text = url;   // only once per change — keeps the caret still
        // With no listen URL there is nothing to copy.
        DirectStreamShareButton.IsEnabled = url.Length > 0;
        DirectStreamShareButton.Content = DateTime.UtcNow < _shareCopiedUntilUtc ? Loc["DirectStream_Share_Copied"] : Loc["DirectStream_Share_Button"];
        DirectStreamLogoButton.IsEnabled = !_logoUploading;
        DirectStreamLogoButton.Content = _logoUploading ? Loc["DirectStream_Logo_Uploading"]
            : string.IsNullOrEmpty(station.LogoUrl) ? Loc["DirectStream_Logo_Add"] : Loc["DirectStream_Logo_Change"];
    }

    private void DirectStreamShare_Click(object sender, RoutedEventArgs e)
    {
        var url = _container.Session.Selected?.ListenUrl;
        if (string.IsNullOrEmpty(url)) return;
        try { Clipboard.SetText(url); } catch { return; }   // a locked clipboard — try again on the next click
        // Set only after a successful copy, so the "copied" label shows for two seconds.
        _shareCopiedUntilUtc = DateTime.UtcNow.AddSeconds(2);
    }

    private void DirectStreamOpenPage_Click(object sender, RoutedEventArgs e)
    {
        var url = _container.Session.Selected?.ListenUrl;
        if (string.IsNullOrEmpty(url)) return;
        // Launch failures are swallowed; the page simply doesn't open.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// The station is captured before the file dialog, so the uploaded logo is saved onto that
    /// station even if the selection changes meanwhile. Without a direct-stream token there is
    /// nowhere to upload, and the method returns silently.
    /// </summary>
    private async void DirectStreamLogo_Click(object sender, RoutedEventArgs e)
    {
        var session = _container.Session;
        var station = session.Selected;
        if (station?.DirectStreamToken is not { } token) return;

        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg" };
        if (dialog.ShowDialog(this) != true) return;

        // While this is set the poll disables the button and shows the uploading label; finally
        // clears it whether the upload succeeded or failed.
        _logoUploading = true;
        try
        {
            var logoUrl = await session.Api.DirectStreamUploadLogoAsync(token, dialog.FileName);
            // Saving the station with the new url changes LogoUrl, which the avatar cache notices
            // and reloads on the next poll.
            session.SaveManual(station.WithLogoUrl(logoUrl));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, string.Format(Loc["DirectStream_Logo_UploadFailed"], ex.Message), Loc["DirectStream_Logo_Title"], MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _logoUploading = false;
        }
    }

    /// <summary>
    /// Static and shared: it reads brushes from application resources, so it serves any button, not
    /// only the mic buttons.
    /// </summary>
    private static void SetHighlight(Button b, bool active)
    {
        b.Background = active ? (Brush)Application.Current.FindResource("BrandGradientBrush") : (Brush)Application.Current.FindResource("Surface2Brush");
        b.BorderBrush = active ? Brushes.Transparent : (Brush)Application.Current.FindResource("LineBrush");
        b.Foreground = active ? Brushes.White : (Brush)Application.Current.FindResource("Ink2Brush");
    }

    // The deck flows in two or three columns: below ThreeColumnMinWidth the middle stack folds into the
    // left column; at wider sizes it moves back into its own scroller. Every control inside it is a named
    // field, so reparenting MiddleStack between its two hosts is safe.
    private void ApplyDeckLayout()
    {
        // Before the first layout pass ActualWidth is 0, so nothing moves until there is a real
        // width.
        var width = DeckScroll.ActualWidth;
        if (width <= 0) return;
        var wantsThreeColumn = width >= ThreeColumnMinWidth;

        // Each branch moves MiddleStack only when it sits in the wrong host, so repeated
        // SizeChanged events on the same side of the threshold only resize.
        if (wantsThreeColumn && MiddleStack.Parent != MiddleScroll)
        {
            // A WPF element can have only one logical parent, so it leaves LeftStack before
            // becoming the scroller's content; adding it first would throw.
            LeftStack.Children.Remove(MiddleStack);
            MiddleStack.Margin = new Thickness(12, 2, 12, 20);
            MiddleScroll.Content = MiddleStack;
            MiddleScroll.Visibility = Visibility.Visible;
            MiddleDivider.Visibility = Visibility.Visible;
            MiddleColumn.MinWidth = 330;
            MiddleColumn.Width = new GridLength(1, GridUnitType.Star);
            MiddleDividerColumn.Width = new GridLength(1);
        }
        else if (!wantsThreeColumn && MiddleStack.Parent != LeftStack)
        {
            // The same rule in reverse: the scroller releases it before LeftStack adopts it.
            MiddleScroll.Content = null;
            MiddleStack.Margin = new Thickness(0, 6, 0, 0);
            LeftStack.Children.Add(MiddleStack);
            MiddleScroll.Visibility = Visibility.Collapsed;
            MiddleDivider.Visibility = Visibility.Collapsed;
            MiddleColumn.MinWidth = 0;
            // Collapsing the middle and divider columns to zero width hands their space to the
            // left and right columns.
            MiddleColumn.Width = new GridLength(0);
            MiddleDividerColumn.Width = new GridLength(0);
        }

        // Below the current layout's minimum the content scrolls horizontally instead of getting cramped;
        // wider windows stretch it.
        DeckContentRoot.MinWidth = wantsThreeColumn ? ThreeColumnMinWidth : TwoColumnMinWidth;
        // Example: at 900 wide the layout is two-column with MinWidth 760 and Width 900; at 700
        // the Width stays 760 and the outer ScrollViewer scrolls sideways; at 1200 it is
        // three-column and 1200 wide.
        DeckContentRoot.Width = Math.Max(DeckContentRoot.MinWidth, width);
    }

    // ── Microphone card & its buttons ────────────────────────────────────────

    private bool _micBigHeld;

    // The big circular mic button at the top of the deck. In tap-to-talk mode a single tap toggles the
    // mic, or holding it down talks while the hold-to-talk setting is on. Double-click offers switching
    // to tap-to-talk from the other modes.
    private void UpdateMicBig(Engine engine, bool autoTalk)
    {
        // Talking means the mic actually feeds the mix: always-on (auto-talk included), or
        // tap-to-talk with PTT engaged; without a microphone nothing counts.
        var hasMic = engine.HasMicrophone;
        var talking = hasMic && (engine.MicMode == MicMode.Always
            || (engine.MicMode == MicMode.TapToTalk && engine.Ptt));
        var voice = autoTalk && engine.Meters.VoiceActive;

        MicBigButton.Background = talking ? (Brush)FindResource("BrandGradientBrush") : (Brush)FindResource(hasMic ? "SurfaceBrush" : "Surface2Brush");
        MicBigButton.BorderBrush = (Brush)FindResource("LineBrush");
        // Glow strength steps with activity: 0 when not talking, 0.95 while auto-talk hears a
        // voice, 0.35 while auto-talk waits, 0.7 for any other talking.
        MicBigGlow.Opacity = !talking ? 0 : voice ? 0.95 : autoTalk ? 0.35 : 0.7;
        var iconBrush = talking ? Brushes.White : (Brush)FindResource(hasMic ? "InkBrush" : "MuteBrush");
        MicBigIcon.Stroke = iconBrush;
        MicBigSlash.Visibility = engine.MicMode == MicMode.Off || !hasMic ? Visibility.Visible : Visibility.Collapsed;
        MicBigLabel.Foreground = talking ? Brushes.White : (Brush)FindResource(hasMic ? "Ink2Brush" : "MuteBrush");
        // The checks run in order, so a missing microphone wins over every mode and auto-talk wins
        // over plain always-on.
        MicBigLabel.Text = !hasMic ? Loc["Deck_MicBig_Off"]
            : autoTalk ? Loc["Deck_MicBig_AutoTalk"]
            : engine.MicMode == MicMode.Always ? Loc["Deck_MicBig_Live"]
            : engine.MicMode == MicMode.Off ? Loc["Deck_MicBig_Off"]
            : engine.Ptt ? Loc["Deck_MicBig_Talking"] : Loc["Deck_MicBig_TapToTalk"];
        // In tap-to-talk the idle hint depends on PttHoldMode, describing holding the button
        // versus tapping it.
        MicBigHint.Text = !hasMic ? Loc["Deck_MicHint_Unavailable"]
            : voice ? Loc["Deck_MicHint_AutoTalking"]
            : autoTalk ? Loc["Deck_MicHint_Auto"]
            : engine.MicMode == MicMode.Always ? Loc["Deck_MicHint_Always"]
            : engine.MicMode == MicMode.Off ? Loc["Deck_MicHint_Off"]
            : engine.Ptt ? Loc["Deck_MicHint_Talking"] : _container.Settings.PttHoldMode ? Loc["Deck_MicHint_Hold"] : Loc["Deck_MicHint_Tap"];
        MicBigButton.Cursor = hasMic ? Cursors.Hand : Cursors.Arrow;

        MicModeSubText.Text = engine.MicMode switch
        {
            MicMode.Always => autoTalk ? Loc["Deck_MicSub_AutoTalk"] : Loc["Deck_MicSub_Always"],
            MicMode.TapToTalk => Loc["Deck_MicSub_Tap"],
            _ => Loc["Deck_MicSub_Off"],
        };
        MicLivePill.Visibility = talking ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Acts only in tap-to-talk with a microphone. Hold mode engages PTT on press and remembers
    /// that in _micBigHeld; tap mode toggles on press and ignores the release.
    /// </summary>
    private void MicBig_MouseDown(object sender, MouseButtonEventArgs e)
    {
        var engine = _container.Engine;
        if (!engine.HasMicrophone || engine.MicMode != MicMode.TapToTalk) return;
        if (e.ClickCount > 1) return;   // double-click opens the mode-switch dialog instead
        if (_container.Settings.PttHoldMode)
        {
            _micBigHeld = true;
            engine.SetPtt(true);
        }
        else engine.TogglePtt();
    }

    private void MicBig_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Only a press that started a hold releases PTT, so a tap-mode release, or one after the
        // mode changed, doesn't cut the mic.
        if (!_micBigHeld) return;
        _micBigHeld = false;
        _container.Engine.SetPtt(false);
    }

    private void MicBig_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        var engine = _container.Engine;
        // Nothing is offered when already in tap-to-talk or without a microphone; the message
        // depends on the mode being left.
        if (!engine.HasMicrophone || engine.MicMode == MicMode.TapToTalk) return;
        var message = engine.MicMode == MicMode.Off ? Loc["Deck_SwitchTap_FromOff"] : Loc["Deck_SwitchTap_FromAlways"];
        if (MessageBox.Show(this, message, Loc["Deck_SwitchTap_Title"], MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            engine.SetMicMode(MicMode.TapToTalk);
    }

    private void AudioRetry_Click(object sender, RoutedEventArgs e) => _container.Engine.RetryAudio();
    private void NoiseTipDismiss_Click(object sender, RoutedEventArgs e) => _container.Settings.NoiseTipDismissed = true;
    /// <summary>
    /// This lasts for the session only, since the flag lives in the window, unlike the noise tip,
    /// which is stored in settings.
    /// </summary>
    private void MonitorHintDismiss_Click(object sender, RoutedEventArgs e) => _monitorHintDismissed = true;

    // The big Go Live button. Ending the broadcast asks for confirmation; going live warns when there
    // is no microphone and then runs the pre-flight checks.
    private async void DeckGoLive_Click(object sender, RoutedEventArgs e)
    {
        var engine = _container.Engine;
        if (engine.IsOnAir)
        {
            // Only Yes ends the broadcast; any other answer leaves it running.
            if (MessageBox.Show(this, Loc["Deck_ConfirmEnd_Body"], Loc["Deck_ConfirmEnd_Title"], MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                engine.EndBroadcast();
            return;
        }

        // Without a microphone, going on needs an explicit Yes; any other answer stops here.
        if (!engine.HasMicrophone && MessageBox.Show(this, Loc["Deck_ConfirmMic_Body"],
            Loc["Deck_ConfirmMic_Title"], MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        var station = _container.Session.Selected;
        if (station == null) return;
        await GoLiveWithChecklistAsync(station);
    }

    // Shared by the deck's own Go Live button and the Broadcast menu, so both run the same checks.
    private async Task GoLiveWithChecklistAsync(RadioEncoder.Core.Models.Station station)
    {
        // Three gates in order: the station API check, then the optional checklist, then the
        // engine's own connect, which returns null on success or a message.
        var engine = _container.Engine;
        // The session can go stale (network drop, manual credentials the server rejects) between the
        // last status poll and a click — surface that as a "why" before even opening the checklist,
        // instead of just failing inside the connect attempt with a less specific message.
        if (await WhyCantGoLiveAsync(station) is { } stationProblem)
        {
            MessageBox.Show(this, stationProblem, "Could not go live", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // With the setting off, the engine's GoLive is the only remaining check.
        if (_container.Settings.ChecklistBeforeLive)
        {
            var items = await engine.RunChecklistAsync(station);
            if (!ShowChecklistDialog(items)) return;   // cancelled — go back and fix something first
        }
        if (engine.GoLive(station) is { } failure)
            MessageBox.Show(this, failure, "Could not go live", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    // Null = nothing wrong as far as the station API can tell. Skipped for manual endpoints; a
    // direct-stream station is checked through its token's status.
    private async Task<string?> WhyCantGoLiveAsync(RadioEncoder.Core.Models.Station station)
    {
        // Manual endpoints have no station API behind them, and a direct-stream station without a
        // token cannot be checked, so both count as nothing wrong.
        if (station.Manual) return null;
        try
        {
            if (station.IsDirectStream)
            {
                if (station.DirectStreamToken is not { } token) return null;
                var status = await _container.Session.Api.DirectStreamStatusAsync(token);
                // A status that isn't Ok returns the server's message as the reason.
                return status.Ok ? null : status.Message;
            }
            var fresh = await _container.Session.Api.StationAsync(station.Id);
            // Only a "suspended" status blocks going live; every other status passes.
            return fresh.Status == "suspended" ? "Could not connect — this station's account is suspended, possibly due to non-payment." : null;
        }
        catch { return null; }   // can't verify right now — let the rest of the checklist/connect attempt surface it instead
    }

    // Shows the checklist when anything isn't OK. Returns false when the user cancels.
    private bool ShowChecklistDialog(List<ChecklistItem> items)
    {
        // Returns true straight away when every item is Ok, and also for an empty list, so the
        // dialog appears only when something needs attention.
        var nothingToReport = items.TrueForAll(i => i.Status == ChecklistStatus.Ok);
        if (nothingToReport) return true;

        var dialog = new Window { Title = "Pre-flight checklist", Width = 420, SizeToContent = SizeToContent.Height, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, Background = (Brush)FindResource("CanvasBrush") };
        var panel = new StackPanel { Margin = new Thickness(18) };
        foreach (var item in items)
        {
            // Dot colour by status: Ok is good, Warning is warn, anything else is bad.
            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 10, Height = 10, Fill = item.Status switch
                {
                    ChecklistStatus.Ok => (Brush)FindResource("GoodBrush"),
                    ChecklistStatus.Warn => (Brush)FindResource("WarnBrush"),
                    _ => (Brush)FindResource("BadBrush"),
                }, Margin = new Thickness(0, 4, 10, 0), VerticalAlignment = VerticalAlignment.Top,
            };
            var textStack = new StackPanel();
            textStack.Children.Add(new TextBlock { Text = item.Label, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("InkBrush") });
            if (item.Detail != null) textStack.Children.Add(new TextBlock { Text = item.Detail, Style = (Style)FindResource("MutedText"), TextWrapping = TextWrapping.Wrap });
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            row.Children.Add(textStack);
            panel.Children.Add(row);
        }
        var buttons = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var goLive = new Button { Content = "Go live anyway", Style = (Style)FindResource("BrandButton"), Padding = new Thickness(16, 6, 16, 6) };
        var cancel = new Button { Content = "Cancel", Style = (Style)FindResource("SecondaryButton"), Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0) };
        DockPanel.SetDock(goLive, Dock.Right);
        buttons.Children.Add(cancel);
        buttons.Children.Add(goLive);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        // Only "Go live anyway" sets result; Cancel or closing the window leaves it false.
        var result = false;
        goLive.Click += (_, _) => { result = true; dialog.DialogResult = true; };
        cancel.Click += (_, _) => { dialog.DialogResult = false; };
        dialog.ShowDialog();
        return result;
    }

    // ── Now playing & playlist card ─────────────────────────────────────────

    private void DeviceAudio_Checked(object sender, RoutedEventArgs e) => _container.Engine.SetSystemAudio(true);
    private void DeviceAudio_Unchecked(object sender, RoutedEventArgs e) => _container.Engine.SetSystemAudio(false);
    private void PlayPause_Click(object sender, RoutedEventArgs e) => _container.Engine.TogglePlay();
    private void Stop_Click(object sender, RoutedEventArgs e) => _container.Engine.Stop();
    private void Previous_Click(object sender, RoutedEventArgs e) => _container.Engine.Previous();
    private void NextTrack_Click(object sender, RoutedEventArgs e) => _container.Engine.Next();

    /// <summary>
    /// Toggles from the playlist's current snapshot value.
    /// </summary>
    private void Shuffle_Click(object sender, RoutedEventArgs e)
    {
        var playlist = _container.Library.Active;
        playlist.SetShuffle(!playlist.Snapshot.Shuffle);
    }

    private void Repeat_Click(object sender, RoutedEventArgs e) => _container.Library.Active.CycleRepeatMode();

    private void MusicPositionSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e) => _seekingMusic = true;

    private void MusicPositionSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // The flag is cleared first so the next poll resumes following playback, then the engine
        // seeks to where the thumb was dropped.
        _seekingMusic = false;
        _container.Engine.Seek(MusicPositionSlider.Value);
    }

    private void AddMp3_Click(object sender, RoutedEventArgs e)
    {
        // Files are imported only when the modal window returns true with at least one pick.
        var window = new AudioLibraryWindow(_container) { Owner = this };
        if (window.ShowDialog() == true && window.PickedPaths.Count > 0)
            _container.Engine.ImportFiles(window.PickedPaths);
    }

    /// <summary>
    /// Goes through ShowOrActivate so the playlist editor stays a single window.
    /// </summary>
    private void ManagePlaylist_Click(object sender, RoutedEventArgs e) =>
        ShowOrActivate(() => _playlistWindow, w => _playlistWindow = w, () => new PlaylistWindow(_container));

    // ── Jingles (the 3×2 pads) ──────────────────────────────────────────

    private void JinglePad_Click(object sender, RoutedEventArgs e)
    {
        // The pad index is the button's position in _jinglePads; an empty or missing pad opens the
        // assign flow instead of firing.
        var index = Array.IndexOf(_jinglePads, (Button)sender);
        var hasSound = index < _container.Settings.JinglePads.Count && !string.IsNullOrEmpty(_container.Settings.JinglePads[index]);
        if (hasSound) _container.Engine.FireJingle(index);
        else AssignPad(index);
    }

    private void JinglePad_Assign(object sender, MouseButtonEventArgs e) => AssignPad(Array.IndexOf(_jinglePads, (Button)sender));

    /// <summary>
    /// Shared by a left click on an empty pad and a right click on any pad; an index of -1 (a
    /// sender that isn't a pad) is ignored.
    /// </summary>
    private void AssignPad(int index)
    {
        if (index < 0) return;
        var window = new AudioLibraryWindow(_container, Loc["Deck_Pad_Assign"]) { Owner = this };
        if (window.ShowDialog() != true || window.PickedPaths.Count == 0) return;
        // Works on a copy and assigns a new list so the settings setter sees a change, which also
        // rebuilds the dead-air jingle combo. The list is padded with empty entries up to the
        // index: with 2 entries and index 4, three empties are added before slot 4 is filled.
        var pads = new List<string>(_container.Settings.JinglePads);
        while (pads.Count <= index) pads.Add("");
        // Only the first picked file is used.
        pads[index] = window.PickedPaths[0];
        _container.Settings.JinglePads = pads;
    }

    // ── Status bar ─────────────────────────────────────────────────────

    private void UpdateStatusBar(Engine engine)
    {
        // While live, the line adds the signal label and round-trip time in ms unless there is no
        // connection; failures append the engine's error text.
        StreamStatusText.Text = engine.StreamState switch
        {
            StreamState.Live => "● Live — " + FormatDuration(engine.StreamSeconds)
                + (engine.StreamHealth.Level == SignalLevel.Unknown
                    ? "" : $" · {SignalLabel(engine.StreamHealth)} ({engine.StreamHealth.RttMs} ms)"),
            StreamState.Connecting => "Connecting…",
            StreamState.Reconnecting => "Reconnecting…",
            StreamState.Failed => "Failed — " + engine.StreamError,
            _ => "Idle",
        };
        // Shows the configured bitrate next to the measured uplink rate, rounded to whole kbps,
        // and only while on air.
        BitrateText.Text = engine.IsOnAir
            ? $"{_container.Settings.BitrateKbps} kbps · {engine.UplinkKbps:F0} kbps up" : "";
        // "t" is the current culture's short time pattern.
        ClockText.Text = DateTime.Now.ToString("t");
    }

    // ── Menu bar ────────────────────────────────────────────────────

    private static string FormatDuration(double seconds)
    {
        // Negative input is clamped to zero; 75 gives "1:15" and 3725 gives "1:02:05".
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}" : $"{t.Minutes}:{t.Seconds:D2}";
    }

    /// <summary>
    /// Always-on and auto-talk both check the always-on item, since the menu has no auto-talk
    /// entry.
    /// </summary>
    private void UpdateMenuChecks(Engine engine)
    {
        GoLiveMenuItem.Header = engine.IsOnAir ? Loc["Menu_Broadcast_EndBroadcast"] : Loc["Menu_Broadcast_GoLive"];
        RecordMenuItem.Header = engine.Recording ? Loc["Menu_Broadcast_StopRecording"] : Loc["Menu_Broadcast_StartRecording"];
        MicAlwaysOnMenuItem.IsChecked = engine.MicMode == MicMode.Always;
        MicTapToTalkMenuItem.IsChecked = engine.MicMode == MicMode.TapToTalk;
        MicOffMenuItem.IsChecked = engine.MicMode == MicMode.Off;
    }

    private void SwitchStation_Click(object sender, RoutedEventArgs e) =>
        new StationPickerWindow(_container) { Owner = this }.ShowDialog();

    private void SignOut_Click(object sender, RoutedEventArgs e) => _ = _container.Session.SignOutAsync();
    private void Exit_Click(object sender, RoutedEventArgs e) => Application.Current.Shutdown();

    /// <summary>
    /// Unlike the deck button, ending here skips the confirmation and going live skips the
    /// missing-microphone prompt; both share GoLiveWithChecklistAsync.
    /// </summary>
    private async void GoLive_Click(object sender, RoutedEventArgs e)
    {
        var engine = _container.Engine;
        if (engine.IsOnAir) engine.EndBroadcast();
        else if (_container.Session.Selected is { } station) await GoLiveWithChecklistAsync(station);
    }

    private void Record_Click(object sender, RoutedEventArgs e)
    {
        var engine = _container.Engine;
        if (engine.Recording) { engine.StopRecording(); return; }
        // StartRecording returns null on success or a message.
        if (engine.StartRecording() is { } failure)
            MessageBox.Show(this, failure, "Could not start recording", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void MicAlwaysOn_Click(object sender, RoutedEventArgs e)
    {
        // Always-on and auto-talk use the same mic mode and differ only in AutoTalkOn, so the
        // setting is written before the mode.
        _container.Settings.AutoTalkOn = false;
        _container.Engine.SetMicMode(MicMode.Always);
    }

    private void MicAutoTalk_Click(object sender, RoutedEventArgs e)
    {
        _container.Settings.AutoTalkOn = true;
        _container.Engine.SetMicMode(MicMode.Always);
    }

    private void MicTapToTalk_Click(object sender, RoutedEventArgs e) => _container.Engine.SetMicMode(MicMode.TapToTalk);
    private void MicOff_Click(object sender, RoutedEventArgs e) => _container.Engine.SetMicMode(MicMode.Off);

    /// <summary>
    /// Opens the same single playlist window as the deck button.
    /// </summary>
    private void Playlist_Click(object sender, RoutedEventArgs e) => ManagePlaylist_Click(sender, e);
    private void AudioLibrary_Click(object sender, RoutedEventArgs e) =>
        ShowOrActivate(() => _audioLibraryWindow, w => _audioLibraryWindow = w, () => new AudioLibraryWindow(_container));

    private void Sweepers_Click(object sender, RoutedEventArgs e) =>
        ShowOrActivate(() => _sweepersWindow, w => _sweepersWindow = w, () => new SweepersWindow(_container));

    private void Recordings_Click(object sender, RoutedEventArgs e) =>
        ShowOrActivate(() => _recordingsWindow, w => _recordingsWindow = w, () => new RecordingsWindow(_container));

    private void History_Click(object sender, RoutedEventArgs e) =>
        ShowOrActivate(() => _historyWindow, w => _historyWindow = w, () => new HistoryWindow(_container));

    private void VideoStream_Click(object sender, RoutedEventArgs e) =>
        ShowOrActivate(() => _videoStreamWindow, w => _videoStreamWindow = w, () => new VideoStreamWindow(_container));

    private void ThemeSystem_Click(object sender, RoutedEventArgs e) => _container.Settings.ThemeMode = AppThemeMode.System;
    private void ThemeLight_Click(object sender, RoutedEventArgs e) => _container.Settings.ThemeMode = AppThemeMode.Light;
    private void ThemeDark_Click(object sender, RoutedEventArgs e) => _container.Settings.ThemeMode = AppThemeMode.Dark;

    private void Settings_Click(object sender, RoutedEventArgs e) =>
        ShowOrActivate(() => _settingsWindow, w => _settingsWindow = w, () => new SettingsWindow(_container));

    private void About_Click(object sender, RoutedEventArgs e) =>
        ShowOrActivate(() => _aboutWindow, w => _aboutWindow = w, () => new AboutWindow(_container));

    private void ReplayTour_Click(object sender, RoutedEventArgs e)
    {
        _container.Settings.TourSeen = false;
        // OnSettingsChanged starts the tour when this flips to false.
    }

    private void Website_Click(object sender, RoutedEventArgs e) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://meltarel.net") { UseShellExecute = true });

    private void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
    }

    private void Support_Click(object sender, RoutedEventArgs e) => SupportLink.Open();

    // Store and website links for the companion apps.
    private void DownloadAndroid_Click(object sender, RoutedEventArgs e) => OpenLink("https://play.google.com/store/apps/details?id=com.pellevex.radio");
    private void TvBroadcasterAndroid_Click(object sender, RoutedEventArgs e) => OpenLink("https://play.google.com/store/apps/details?id=com.tvencoder.pro");
    private void TvBroadcasterWindows_Click(object sender, RoutedEventArgs e) => OpenLink("https://meltarel.net/tv-broadcaster-pro.php");

    private static void OpenLink(string url)
    {
        // Launch failures are swallowed; a click that opens nothing has no other effect.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    // Shared create-once-or-raise plumbing for the tool windows — `get`/`set` read and write the
    // caller's own nullable field.
    private void ShowOrActivate<TWindow>(Func<TWindow?> get, Action<TWindow?> set, Func<TWindow> create) where TWindow : Window
    {
        // get and set close over one field per tool type, so each tool keeps its own single
        // instance.
        var window = get();
        if (window == null)
        {
            window = create();
            // Owning the window keeps it above this one and closes it when this window closes; the
            // Closed handler clears the field so the next call creates a fresh window.
            window.Owner = this;
            set(window);
            window.Closed += (_, _) => set(null);
        }
        // A minimized tool is restored before being shown and brought to the front.
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Show();
        window.Activate();
    }
}
