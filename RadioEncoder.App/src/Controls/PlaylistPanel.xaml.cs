/*
 * Builds the tabbed playlist view entirely in code, rebuilding the tab strip and the single
 * visible track column from scratch on each render. Attach subscribes to the library, the engine
 * and every playlist's Changed event, and all of them funnel into QueueRender, which coalesces
 * bursts of notifications into one Background-priority Render. The viewed playlist (_viewedId) is
 * tracked separately from the library's active playlist, so browsing never changes what is on air.
 * Menu, button, click and drag handlers call back into Playlist, PlaylistLibrary and Engine. The
 * resulting change notifications then trigger the next rebuild.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RadioEncoder.App.Localization;
using RadioEncoder.App.Windows;
using RadioEncoder.Core;
using RadioEncoder.Core.Audio;
using RadioEncoder.Core.Data;
using Track = RadioEncoder.Core.Data.Track;

namespace RadioEncoder.App.Controls;

/// <summary>
/// Tabbed playlist editor: shows the tracks of one playlist at a time. Click a track to
/// play it now; right-click or use the More button for the playlist/track menus. Playback
/// switches to a playlist whenever a song is played from it.
/// </summary>
public partial class PlaylistPanel : UserControl
{
    /// <summary>
    /// The container currently subscribed to; null while detached, which makes Render and the click
    /// handlers return early.
    /// </summary>
    private AppContainer? _container;
    /// <summary>
    /// The last container passed to Attach, kept through Detach so the Loaded handler can
    /// resubscribe after an Unloaded/Loaded cycle.
    /// </summary>
    private AppContainer? _attachedTo;
    /// <summary>
    /// NowPlaying as of the last render, compared by reference to detect a song change.
    /// </summary>
    private object? _lastNowPlaying;
    /// <summary>
    /// Row of the current track in the column just built, or null when the viewed playlist has no
    /// current track; the deferred scroll step brings it into view.
    /// </summary>
    private FrameworkElement? _currentRow;
    /// <summary>
    /// True while a render is already posted to the dispatcher, so further change notifications add
    /// no extra renders.
    /// </summary>
    private bool _renderQueued;
    /// <summary>
    /// Id of the playlist shown in the column; when it no longer matches any playlist, Render falls
    /// back to the active one and overwrites it.
    /// </summary>
    private string? _viewedId;
    /// <summary>
    /// ScrollViewer of each column built by the last render, keyed by playlist id; cleared and
    /// refilled on every Render.
    /// </summary>
    private readonly Dictionary<string, ScrollViewer> _listScrolls = new();
    /// <summary>
    /// Last known vertical offset per playlist id, kept across renders and tab switches so each
    /// list reopens where it was left.
    /// </summary>
    private readonly Dictionary<string, double> _scrollOffsets = new();

    public PlaylistPanel()
    {
        InitializeComponent();
        // Unloaded drops every subscription so the library, engine and playlists keep no reference
        // to a control that is off screen.
        Unloaded += (_, _) => Detach();
        Loaded += (_, _) =>
        {
            // Only re-attaches if the control was detached by Unloaded and had been attached
            // before; a control never given a container stays empty.
            if (_container == null && _attachedTo != null)
                Attach(_attachedTo);
        };
    }

    /// <summary>
    /// Only toggles the heading text; the totals line and the new-playlist button stay visible
    /// either way.
    /// </summary>
    public bool ShowHeading
    {
        get => HeadingText.Visibility == Visibility.Visible;
        set => HeadingText.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public void Attach(AppContainer container)
    {
        // Detach first so calling Attach twice, or with another container, never leaves duplicate
        // or stale subscriptions.
        Detach();
        _attachedTo = container;
        _container = container;
        container.Library.PropertyChanged += Library_PropertyChanged;
        container.Engine.PropertyChanged += Engine_PropertyChanged;
        HookPlaylists();
        Render();
    }

    private void Detach()
    {
        if (_container == null) return;
        UnhookPlaylists();
        _container.Library.PropertyChanged -= Library_PropertyChanged;
        _container.Engine.PropertyChanged -= Engine_PropertyChanged;
        _container = null;
    }

    /// <summary>
    /// Playlists whose Changed event is subscribed, kept so exactly those can be unsubscribed even
    /// after the library's list has changed.
    /// </summary>
    private readonly List<Playlist> _hooked = new();

    private void HookPlaylists()
    {
        // Unhooking first keeps each playlist subscribed once, and drops playlists that have left
        // the library.
        UnhookPlaylists();
        foreach (var p in _container!.Library.Playlists)
        {
            p.Changed += OnPlaylistChanged;
            _hooked.Add(p);
        }
    }

    private void UnhookPlaylists()
    {
        foreach (var p in _hooked) p.Changed -= OnPlaylistChanged;
        _hooked.Clear();
    }

    private Window? OwnerWindow => Window.GetWindow(this);

    private void Library_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PlaylistLibrary.Playlists))
        {
            // Rehooking touches the playlists list, so it is marshalled to the UI thread. The
            // container is rechecked because Detach may have run before the call executes.
            Dispatcher.Invoke(() =>
            {
                if (_container != null) { HookPlaylists(); QueueRender(); }
            });
        }
        else if (e.PropertyName is nameof(PlaylistLibrary.Active) or nameof(PlaylistLibrary.ActiveId))
            QueueRender();
    }

    private void Engine_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(Engine.NowPlaying) or nameof(Engine.MusicState) or nameof(Engine.CueTrack))
            QueueRender();
    }

    /// <summary>A playlist changed (reorder, shuffle, repeat...) somewhere.</summary>
    private void OnPlaylistChanged(PlaylistSnapshot snapshot) => QueueRender();

    /// <summary>
    /// Posts one render at Background priority, below input and layout, so several notifications in
    /// a row cost a single rebuild. The flag is reset inside the callback, just before Render runs.
    /// </summary>
    private void QueueRender()
    {
        if (_renderQueued) return;
        _renderQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => { _renderQueued = false; Render(); });
    }

    private void Render()
    {
        if (_container == null) return;
        var lib = _container.Library;
        var engine = _container.Engine;
        // Totals cover every playlist, not just the one viewed.
        int totalTracks = lib.Playlists.Sum(p => p.Snapshot.Tracks.Count);
        TotalsText.Text = string.Format(Loc.Instance["Playlist_Totals"], lib.Playlists.Count, totalTracks,
            PlaylistFormat.Duration(lib.Playlists.Sum(p => p.TotalDuration)));

        // Remember each list's scroll offset per playlist — the column is rebuilt on every
        // change, which would otherwise snap it to the top.
        foreach (var (plId, sv) in _listScrolls)
            _scrollOffsets[plId] = sv.VerticalOffset;
        // These offsets must be read before the column is rebuilt, because the old ScrollViewers
        // are discarded below.
        _listScrolls.Clear();

        // Only follow the playing song when it actually changed — re-scrolling on every
        // layout update yanks the list back after you scroll away.
        bool songChanged = !ReferenceEquals(_lastNowPlaying, engine.NowPlaying);

        // The column shown is whichever playlist is viewed — selection is independent of
        // what's playing, so editing another playlist never disturbs the one on the air.
        var viewed = lib.Playlists.FirstOrDefault(p => p.Id == _viewedId) ?? lib.Active;
        // Written back so that a fallback to the active playlist sticks until the user picks
        // another tab.
        _viewedId = viewed.Id;
        RenderTabs(lib, viewed);
        // Reset before building, because BuildColumn only sets it when it meets the current track.
        _currentRow = null;
        ViewHost.Children.Clear();
        // The column is marked as on air only when the viewed playlist is the library's active
        // one.
        ViewHost.Children.Add(BuildColumn(viewed, viewed.Id == lib.Active.Id, engine));

        // Let the columns get their final layout pass before restoring scroll positions.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            foreach (var (plId, sv) in _listScrolls)
                if (_scrollOffsets.TryGetValue(plId, out var offset))
                    sv.ScrollToVerticalOffset(offset);
            if (songChanged)
                _currentRow?.BringIntoView();
        });

        // Updated only on a change so the comparison is always against the song last followed, not
        // the last render.
        if (songChanged)
            _lastNowPlaying = engine.NowPlaying;
    }

    /// <summary>
    /// Rebuilds every tab plus a trailing add tab. A tab can be viewed (gradient background),
    /// active (brand border and dot), both, or neither.
    /// </summary>
    private void RenderTabs(PlaylistLibrary lib, Playlist viewed)
    {
        TabsPanel.Children.Clear();
        var brand = (Brush)FindResource("BrandBrush");

        foreach (var pl in lib.Playlists)
        {
            bool isViewed = pl.Id == viewed.Id;
            // Active means selected in the library for playback, which can differ from the viewed
            // tab.
            bool isActive = pl.Id == lib.Active.Id;

            var tab = new Border
            {
                Height = 36,
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(14, 0, 14, 0),
                CornerRadius = new CornerRadius(8),
                Background = isViewed ? (Brush)FindResource("BrandGradientBrush") : (Brush)FindResource("Surface2Brush"),
                BorderBrush = isViewed ? Brushes.Transparent : isActive ? brand : (Brush)FindResource("LineBrush"),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = isActive ? pl.Name + " — " + Loc.Instance["Playlist_PillOnAir"] : pl.Name,
            };

            // A dot marks the playlist currently on the air — selecting another tab elsewhere
            // never hides it, so it's always clear which one is playing.
            var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (isActive)
                content.Children.Add(new Ellipse
                {
                    Width = 7,
                    Height = 7,
                    Fill = isViewed ? Brushes.White : brand,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            content.Children.Add(new TextBlock
            {
                Text = $"{pl.Name} ({pl.Snapshot.Tracks.Count})",
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                TextWrapping = TextWrapping.NoWrap,
                Foreground = isViewed ? Brushes.White : (Brush)FindResource("Ink2Brush"),
            });
            tab.Child = content;

            // Selecting a tab switches which playlist is shown — it does NOT start playback.
            tab.MouseLeftButtonUp += (_, _) =>
            {
                // Only changes the view; the render it queues picks the tab up through _viewedId.
                _viewedId = pl.Id;
                QueueRender();
            };

            var menu = new ContextMenu();
            AddMenuItem(menu, Loc.Instance["Playlist_RenameThis"], true, () => RenamePlaylist(pl));
            AddMenuItem(menu, Loc.Instance["Playlist_AddMusicHere"], true,
                () => AddMusicTo(pl));
            // The delete entry is only offered while more than one playlist exists; DeletePlaylist
            // repeats the check.
            if (lib.Playlists.Count > 1)
                AddMenuItem(menu, Loc.Instance["Rec_Delete"], true, () => DeletePlaylist(pl));
            tab.ContextMenu = menu;

            TabsPanel.Children.Add(tab);
        }

        // "+" tab — creates a new playlist.
        var addTab = new Border
        {
            Height = 36,
            Width = 36,
            Margin = new Thickness(0, 0, 8, 8),
            CornerRadius = new CornerRadius(8),
            BorderBrush = (Brush)FindResource("LineBrush"),
            BorderThickness = new Thickness(1),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = Loc.Instance["Playlist_NewPlaylist"],
        };
        addTab.Child = new TextBlock
        {
            Text = "\uE710",
            Style = (Style)FindResource("IconGlyph"),
            FontSize = 13,
            Foreground = (Brush)FindResource("Ink2Brush"),
        };
        // Routes the add tab through the same handler as the header's new-playlist button.
        addTab.MouseLeftButtonUp += (_, _) => NewPlaylist_Click(addTab, new RoutedEventArgs());
        TabsPanel.Children.Add(addTab);
    }

    // ------------- Column -------------

    private FrameworkElement BuildColumn(Playlist pl, bool isActive, Engine engine)
    {
        // One snapshot is read up front so every row and header control in this column reflects
        // the same state.
        PlaylistSnapshot snap = pl.Snapshot;
        var brand = (Brush)FindResource("BrandBrush");
        var mute = (Brush)FindResource("MuteBrush");
        var ink2 = (Brush)FindResource("Ink2Brush");

        var root = new DockPanel { LastChildFill = true };

        // Column title bar: name + playlist controls + More menu.
        var header = new Border
        {
            Padding = new Thickness(6, 8, 6, 8),
            CornerRadius = new CornerRadius(12),
            Background = isActive ? (Brush)FindResource("BrandSoftBrush") : (Brush)FindResource("Surface2Brush"),
            BorderBrush = isActive ? brand : (Brush)FindResource("LineBrush"),
            BorderThickness = new Thickness(1),
        };
        DockPanel.SetDock(header, Dock.Top);

        var headerGrid = new Grid();
        // Six header columns: 0 accent, 1 name/info (star, takes the spare width), 2 shuffle, 3
        // repeat, 4 add, 5 More.
        for (int i = 0; i < 6; i++)
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = i == 1 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

        // "Now playing" accent strip on the playlist that's on the air.
        var accent = new Border { Width = 8 };
        Grid.SetColumn(accent, 0);
        headerGrid.Children.Add(accent);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var nameRow = new WrapPanel();
        nameRow.Children.Add(new TextBlock { Text = pl.Name, FontWeight = FontWeights.Bold, FontSize = 14.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 8, 0) });
        if (isActive)
            nameRow.Children.Add(MakePill(Loc.Instance["Playlist_PillOnAir"], brand));
        info.Children.Add(nameRow);
        info.Children.Add(new TextBlock
        {
            Text = snap.Tracks.Count == 0
                ? Loc.Instance["Playlist_NoTracksYet"]
                : string.Format(Loc.Instance["Playlist_TrackCount"], snap.Tracks.Count,
                    PlaylistFormat.Duration(pl.TotalDuration)),
            Foreground = ink2,
            FontSize = 12,
        });
        Grid.SetColumn(info, 1);
        headerGrid.Children.Add(info);

        var shuffleBtn = IconButton(snap.Shuffle ? brand : mute, "\uE8B1", Loc.Instance["Playlist_Shuffle"],
            () => pl.SetShuffle(!pl.Snapshot.Shuffle));
        Grid.SetColumn(shuffleBtn, 2);
        headerGrid.Children.Add(shuffleBtn);

        // Colour shows whether repeat is on at all; the glyph distinguishes RepeatMode.One from
        // the other modes.
        var repeatBtn = IconButton(snap.RepeatMode == RepeatMode.Off ? mute : brand,
            snap.RepeatMode == RepeatMode.One ? "\uE8ED" : "\uE8EE",
            Loc.Instance["Playlist_Repeat"], pl.CycleRepeatMode);
        Grid.SetColumn(repeatBtn, 3);
        headerGrid.Children.Add(repeatBtn);

        var addBtn = IconButton(ink2, "\uE710", Loc.Instance["Playlist_AddMusicHere"], () => AddMusicTo(pl));
        Grid.SetColumn(addBtn, 4);
        headerGrid.Children.Add(addBtn);

        var menu = new ContextMenu();
        AddMenuItem(menu, Loc.Instance["Playlist_RenameThis"], true, () => RenamePlaylist(pl));
        AddMenuItem(menu, Loc.Instance["Playlist_AddMusicHere"], true, () => AddMusicTo(pl));
        AddMenuItem(menu, Loc.Instance["Playlist_ClearThis"], snap.Tracks.Count > 0, () => ClearPlaylist(pl));
        // Same rule as the tab menu: no delete entry for the last remaining playlist.
        if (_container!.Library.Playlists.Count > 1)
            AddMenuItem(menu, Loc.Instance["Rec_Delete"], true, () => DeletePlaylist(pl));

        // More does nothing through IconButton's own action; the extra Click handler opens the
        // same menu that the header offers on right-click.
        var more = IconButton(ink2, "\uE712", Loc.Instance["Playlist_More"], () => { });
        more.Click += (_, _) => { menu.PlacementTarget = more; menu.IsOpen = true; };
        Grid.SetColumn(more, 5);
        headerGrid.Children.Add(more);

        header.Child = headerGrid;
        header.ContextMenu = menu;
        root.Children.Add(header);

        // Empty playlist → call-to-action to import music (right-click also works).
        if (snap.Tracks.Count == 0)
        {
            var empty = new Button
            {
                Style = (Style)FindResource("DeckIconButton"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(8, 8, 0, 0),
                Padding = new Thickness(10, 6, 10, 6),
            };
            var emptyContent = new StackPanel { Orientation = Orientation.Horizontal };
            emptyContent.Children.Add(new TextBlock
            {
                Text = "\uE710",
                Style = (Style)FindResource("IconGlyph"),
                FontSize = 11,
                Foreground = brand,
                Margin = new Thickness(0, 0, 8, 0),
            });
            emptyContent.Children.Add(new TextBlock
            {
                Text = Loc.Instance["Playlist_EmptyAdd"],
                Foreground = brand,
                FontWeight = FontWeights.SemiBold,
            });
            empty.Content = emptyContent;
            empty.Click += (_, _) => AddMusicTo(pl);
            DockPanel.SetDock(empty, Dock.Top);
            root.Children.Add(empty);

            // DockPanel's LastChildFill stretches the last child regardless of its dock. This
            // blank border takes that fill so the prompt button keeps its natural size at the top.
            root.Children.Add(new Border());
            return root;
        }

        // Track list (scrollable + drag-to-reorder).
        var list = new StackPanel { Margin = new Thickness(0, 6, 4, 80) };
        list.AllowDrop = true;
        list.Tag = pl;
        // A transparent rather than null background makes the gaps between rows hit-testable, so
        // drags over them still raise DragOver and Drop.
        list.Background = Brushes.Transparent;
        list.DragOver += (_, e) =>
        {
            // Only drags carrying a TrackDrag from this same playlist are accepted; anything else
            // shows the no-drop cursor.
            e.Effects = e.Data.GetData("TrackDrag") is TrackDrag d && d.Playlist == pl
                ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        };
        list.Drop += (_, e) => DropTrack(pl, list, e);

        for (int i = 0; i < snap.Tracks.Count; i++)
        {
            var t = snap.Tracks[i];
            // Current only within the active playlist, and matched by reference, so an equal track
            // in another playlist is not marked.
            bool isCurrent = isActive && ReferenceEquals(engine.NowPlaying, t);
            bool isPlaying = isCurrent && engine.MusicState == DeckState.Playing;
            // Next is never the current track, and is only shown on the active playlist.
            bool isNext = isActive && !isCurrent && snap.NextTrack != null && ReferenceEquals(snap.NextTrack, t);
            bool isRepeatingOne = isCurrent && snap.RepeatMode == RepeatMode.One;
            // The preview marker is not tied to the active playlist; any playlist showing the cue
            // track marks it.
            bool isCueing = ReferenceEquals(engine.CueTrack, t);
            var row = BuildTrackRow(pl, t, i, isCurrent, isPlaying, isNext, isRepeatingOne, isCueing);
            if (isCurrent) _currentRow = row;
            list.Children.Add(row);
        }

        var tracksScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = list,
            PanningMode = PanningMode.VerticalOnly,
        };
        // Registered so the next Render can save this list's offset and the deferred step can
        // restore it.
        _listScrolls[pl.Id] = tracksScroll;
        root.Children.Add(tracksScroll);

        return root;
    }

    /// <summary>
    /// Builds one track row. The Border's Tag holds the row index, which FindRow and DropTrack use
    /// to map a drop point back to a position. A missing file disables the play actions but still
    /// allows reorder, preview label and removal.
    /// </summary>
    private FrameworkElement BuildTrackRow(Playlist pl, Track t, int index,
        bool isCurrent, bool isPlaying, bool isNext, bool isRepeatingOne, bool isCueing)
    {
        bool missing = !t.Exists;
        var ink = (Brush)FindResource("InkBrush");
        var ink2 = (Brush)FindResource("Ink2Brush");
        var mute = (Brush)FindResource("MuteBrush");
        var brand = (Brush)FindResource("BrandBrush");
        var line = (Brush)FindResource("LineBrush");

        var row = new Border
        {
            Margin = new Thickness(0, 2, 0, 2),
            Padding = new Thickness(4, 7, 4, 7),
            CornerRadius = new CornerRadius(10),
            Background = isCurrent ? (Brush)FindResource("BrandSoftBrush") : (Brush)FindResource("SurfaceBrush"),
            BorderBrush = isCurrent ? brand : line,
            BorderThickness = new Thickness(isCurrent ? 1.5 : 1),
            Tag = index,
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Drag handle — 2 columns of 3 dot pairs.
        var handle = new UniformGrid
        {
            Rows = 3,
            Columns = 2,
            Width = 10,
            Height = 14,
            Margin = new Thickness(6, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            Cursor = Cursors.SizeAll,
            ToolTip = Loc.Instance["Playlist_DragToReorder"],
        };
        for (int i = 0; i < 6; i++)
            handle.Children.Add(new Ellipse { Width = 3, Height = 3, Fill = mute });
        handle.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Marking the press handled stops the row from treating it as a click-to-play.
            // DoDragDrop blocks until the drag ends, and a successful drop goes through DropTrack.
            e.Handled = true;
            // The payload carries the playlist and index, so the drop target can reject drags from
            // other playlists.
            DragDrop.DoDragDrop(row, new DataObject("TrackDrag", new TrackDrag(pl, index)), DragDropEffects.Move);
        };
        grid.Children.Add(handle);

        // Number
        var num = new TextBlock
        {
            Text = (index + 1).ToString(),
            Foreground = isCurrent ? brand : mute,
            FontSize = 11.5,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
            TextWrapping = TextWrapping.NoWrap,
        };
        Grid.SetColumn(num, 1);
        grid.Children.Add(num);

        // Row play button.
        var playBtn = new Button
        {
            Style = (Style)FindResource("DeckIconButton"),
            IsEnabled = !missing,
            Padding = new Thickness(6),
            ToolTip = isPlaying ? Loc.Instance["Playlist_Pause"] : Loc.Instance["Playlist_PlayNow"],
            Content = new TextBlock
            {
                Text = isPlaying ? "\uE769" : "\uE768",
                Style = (Style)FindResource("IconGlyph"),
                FontSize = 13,
                Foreground = isCurrent ? brand : ink,
            },
        };
        playBtn.Click += (_, _) =>
        {
            // On the current row the button toggles play and pause; on any other row it switches
            // playback to that track.
            if (isCurrent) _container!.Engine.TogglePlay();
            else PlayTrack(pl, t);
        };
        Grid.SetColumn(playBtn, 2);
        grid.Children.Add(playBtn);

        // Title, author, badges
        var mid = new StackPanel { Margin = new Thickness(6, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        mid.Children.Add(new TextBlock
        {
            Text = t.Title,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = isCurrent ? FontWeights.Bold : FontWeights.SemiBold,
            FontSize = 13,
            Foreground = missing ? mute : ink,
            TextDecorations = missing ? TextDecorations.Strikethrough : null,
        });
        var meta = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 0) };
        var metaParts = new List<string>();
        // Artist and the missing-file note share one line joined by a middle dot, for example
        // "Artist · missing"; the line is omitted when both are absent.
        if (!string.IsNullOrEmpty(t.Artist)) metaParts.Add(t.Artist!);
        if (missing) metaParts.Add(Loc.Instance["Playlist_FileMissing"]);
        if (metaParts.Count > 0)
            meta.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", metaParts),
                Foreground = ink2,
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 6, 0),
            });
        if (isCurrent)
            meta.Children.Add(MakePill(isPlaying ? Loc.Instance["Playlist_PillNowPlaying"] : Loc.Instance["Playlist_PillPaused"], brand));
        // The repeat pill takes the place of the next pill when both would apply.
        if (isRepeatingOne)
            meta.Children.Add(MakePill(Loc.Instance["Playlist_PillRepeat"], brand));
        else if (isNext)
            meta.Children.Add(MakePill(Loc.Instance["Playlist_PillNext"], (Brush)FindResource("CyanBrush")));
        if (isCueing)
            meta.Children.Add(MakePill(Loc.Instance["Playlist_PillPreview"], (Brush)FindResource("GoldBrush")));
        if (meta.Children.Count > 0) mid.Children.Add(meta);
        Grid.SetColumn(mid, 3);
        grid.Children.Add(mid);

        // Rows without a known duration leave column 4 empty.
        if (t.DurationSec is { } d)
        {
            var durBlock = new TextBlock
            {
                Text = PlaylistFormat.Duration(d),
                Foreground = ink2,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 2, 0),
                TextWrapping = TextWrapping.NoWrap,
            };
            Grid.SetColumn(durBlock, 4);
            grid.Children.Add(durBlock);
        }

        // "More" button per row — dropdown menu with the row's actions, also on right-click.
        var moreMenu = new ContextMenu();
        AddMenuItem(moreMenu, Loc.Instance["Playlist_PlayNow"], !missing, () => PlayTrack(pl, t));
        // Play next is disabled on the current track, which is already playing.
        AddMenuItem(moreMenu, Loc.Instance["Playlist_PlayNext"], !missing && !isCurrent,
            () => PlayNext(pl, index));
        AddMenuItem(moreMenu, isCueing ? Loc.Instance["Playlist_StopPreview"] : Loc.Instance["Playlist_Preview"], !missing,
            () =>
            {
                // The Cue result is an error message or null; the menu label shows whether this
                // track is the one currently cueing.
                var cueErr = _container!.Engine.Cue(t);
                if (cueErr != null)
                    MessageBox.Show(OwnerWindow, cueErr, "", MessageBoxButton.OK, MessageBoxImage.Warning);
            });
        moreMenu.Items.Add(new Separator());
        // Reorder targets are gap positions counted before the move (DropTrack treats Index and
        // Index+1 as no-ops). Moving up from 3 targets gap 2, before row 2.
        AddMenuItem(moreMenu, Loc.Instance["Playlist_MoveUp"], index > 0, () => pl.Reorder(index, index - 1));
        // Moving down needs index + 2: for row 3 the gap after row 4 is gap 5, while gap 4 would
        // leave the row in place.
        AddMenuItem(moreMenu, Loc.Instance["Playlist_MoveDown"], index < pl.Snapshot.Tracks.Count - 1, () => pl.Reorder(index, index + 2));
        moreMenu.Items.Add(new Separator());
        // Removal is allowed even for the current or missing track.
        AddMenuItem(moreMenu, Loc.Instance["Playlist_Remove"], true, () => pl.RemoveAt(index));

        var moreButton = IconButton(ink2, "\uE712", Loc.Instance["Playlist_More"], () => { });
        moreButton.Click += (_, _) => { moreMenu.PlacementTarget = moreButton; moreMenu.IsOpen = true; };
        Grid.SetColumn(moreButton, 5);
        grid.Children.Add(moreButton);

        row.Child = grid;
        row.ContextMenu = moreMenu;

        // Missing tracks get no click-to-play, hand cursor or hover highlight.
        if (!missing)
        {
            row.Cursor = Cursors.Hand;
            row.ToolTip = isCurrent ? null : Loc.Instance["Playlist_ClickToPlay"];
            row.MouseLeftButtonUp += (_, ev) =>
            {
                // Clicks that land on the drag handle's neighbours, the play button or More are
                // ignored here so they don't also start playback.
                if (IsInsideButton(ev.OriginalSource as DependencyObject)) return;
                // Clicking the current row does nothing; pausing is done with its play button.
                if (isCurrent) return;
                PlayTrack(pl, t);
            };
            // Hover only recolours non-current rows, so the current row keeps its thicker brand
            // border.
            row.MouseEnter += (_, _) => { if (!isCurrent) row.BorderBrush = brand; };
            row.MouseLeave += (_, _) => { if (!isCurrent) row.BorderBrush = line; };
        }

        return row;
    }

    // ------------- Helpers -------------

    /// <summary>Small icon button used inside rows and the column header.</summary>
    private Button IconButton(Brush color, string glyph, string tip, Action onClick)
    {
        // Every icon button shares the DeckIconButton style; the glyph text is coloured with the
        // given brush.
        var b = new Button
        {
            Style = (Style)FindResource("DeckIconButton"),
            Padding = new Thickness(6),
            ToolTip = tip,
            VerticalAlignment = VerticalAlignment.Center,
            Content = new TextBlock
            {
                Text = glyph,
                Style = (Style)FindResource("IconGlyph"),
                FontSize = 14,
                Foreground = color,
            },
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Walks up to see whether a click landed on a button (so the row handler doesn't also fire).</summary>
    private static bool IsInsideButton(DependencyObject? d)
    {
        while (d != null)
        {
            if (d is ButtonBase) return true;
            // Text elements such as Run are not Visuals, so the walk switches to the logical tree
            // for them; otherwise a click on text would stop short of the button.
            d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    private static void AddMenuItem(ContextMenu menu, string header, bool enabled, Action onClick)
    {
        // Disabled items still appear in the menu but can't be clicked.
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        item.Click += (_, _) => onClick();
        menu.Items.Add(item);
    }

    private static UIElement MakePill(string text, Brush color)
    {
        // The given brush must be a SolidColorBrush, or the cast below throws. A new brush at 0.16
        // opacity tints the background without altering the shared resource brush.
        var pill = new Border
        {
            Margin = new Thickness(0, 1, 6, 0),
            Padding = new Thickness(7, 1, 7, 1),
            CornerRadius = new CornerRadius(999),
            Background = new SolidColorBrush(((SolidColorBrush)color).Color) { Opacity = 0.16 },
            VerticalAlignment = VerticalAlignment.Center,
        };
        pill.Child = new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = color,
            TextWrapping = TextWrapping.NoWrap,
        };
        return pill;
    }

    // ------------- Actions -------------

    private sealed record TrackDrag(Playlist Playlist, int Index);

    /// <summary>Play a track now; makes its playlist the active one.</summary>
    private void PlayTrack(Playlist pl, Track t)
    {
        // Selecting first makes pl the active playlist, so the engine plays the track in the
        // context of its own playlist.
        _container!.Library.Select(pl);
        var err = _container!.Engine.Play(t);
        // Play returns an error message or null; errors are shown but leave the selection changed.
        if (err != null)
            MessageBox.Show(OwnerWindow, err, "", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void PlayNext(Playlist pl, int index)
    {
        // On the active playlist the target is the gap after the current track. With current at 2
        // in five tracks, the target is 3, so track 4 lands directly after it. On any other
        // playlist the track moves to the top.
        int to = pl.Id == _container!.Library.Active.Id
            ? Math.Clamp(pl.CurrentIndex + 1, 0, pl.Snapshot.Tracks.Count)
            : 0;
        pl.Reorder(index, to);
    }

    /// <summary>
    /// Drop handler for a column list. Runs per column (each has its own), so a drag can't
    /// land on the wrong playlist — reorder is always within one playlist.
    /// </summary>
    private void DropTrack(Playlist pl, StackPanel list, DragEventArgs e)
    {
        // Rejects payloads from other playlists, as DragOver does.
        if (e.Data.GetData("TrackDrag") is not TrackDrag drag || drag.Playlist != pl) return;
        Border? row = FindRow(list, e.OriginalSource as DependencyObject);
        int target;
        // A drop between or below the rows finds no row and appends to the end.
        if (row == null)
            target = pl.Snapshot.Tracks.Count;
        else
        {
            int ri = (int)row.Tag;
            // The row's midpoint decides the gap. For row 3 that is 40 high, a drop at Y=25 gives
            // target 4 (after it), while Y=10 gives 3 (before it).
            target = e.GetPosition(row).Y > row.ActualHeight / 2 ? ri + 1 : ri;
        }
        // Gaps Index and Index+1 sit on either side of the dragged row itself, so dropping there
        // changes nothing and Reorder is skipped.
        if (target == drag.Index || target == drag.Index + 1) return;
        pl.Reorder(drag.Index, target);
    }

    /// <summary>Walks up from <paramref name="d"/> to the track row that is a child of <paramref name="list"/>.</summary>
    private static Border? FindRow(StackPanel list, DependencyObject? d)
    {
        while (d != null)
        {
            // The int Tag and direct membership in the list pick out the row Border itself, not
            // the pill Borders nested inside it.
            if (d is Border b && b.Tag is int && list.Children.Contains(b)) return b;
            d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return null;
    }

    /// <summary>Add one or more music files via the audio library file picker.</summary>
    private void AddMusic_Click(object sender, RoutedEventArgs e)
    {
        if (_container == null) return;
        // The floating button adds to the viewed playlist, with the same fallback to the active
        // one as Render.
        var viewed = _container.Library.Playlists.FirstOrDefault(p => p.Id == _viewedId) ?? _container.Library.Active;
        AddMusicTo(viewed);
    }

    private void AddMusicTo(Playlist pl)
    {
        if (_container == null) return;
        var picker = new AudioLibraryWindow(_container, null) { Owner = OwnerWindow };
        // Cancelling the picker or picking nothing leaves the playlists and the selection
        // untouched.
        if (picker.ShowDialog() != true || picker.PickedPaths.Count == 0) return;
        // ImportFiles takes no playlist, so pl is selected first to make it the active one when
        // the import runs.
        _container.Library.Select(pl);
        int added = _container.Engine.ImportFiles(picker.PickedPaths);
        // The count of imported files decides the message; zero means none of the picked files
        // could be added.
        if (added == 0)
            MessageBox.Show(OwnerWindow, Loc.Instance["Playlist_NoSupportedFiles"], "", MessageBoxButton.OK);
    }

    /// <summary>Add a new empty playlist and switch to it.</summary>
    private void NewPlaylist_Click(object sender, RoutedEventArgs e)
    {
        if (_container == null) return;
        // Suggests a name numbered one past the current count; with three playlists the default
        // format receives 4.
        string? name = PromptName(Loc.Instance["Playlist_NewPlaylist"], string.Format(Loc.Instance["Playlist_NewPlaylistDefaultName"], _container.Library.Playlists.Count + 1));
        if (name != null)
            _viewedId = _container.Library.Create(name).Id;
    }

    private void ClearPlaylist(Playlist pl)
    {
        if (MessageBox.Show(OwnerWindow,
                Loc.Instance["Playlist_ClearBody"],
                Loc.Instance["Playlist_ClearTitle"], MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        // Playback is stopped first when the engine is playing from this playlist; the playlist is
        // then emptied.
        if (_container!.Engine.Playlist.Id == pl.Id) _container.Engine.Stop();
        pl.Clear();
    }

    private void RenamePlaylist(Playlist pl)
    {
        string? name = PromptName(Loc.Instance["Playlist_RenamePlaylist"], pl.Name);
        if (name != null) pl.Rename(name);
    }

    private void DeletePlaylist(Playlist pl)
    {
        // Repeated here because a menu built earlier can outlive the state it was built for.
        if (_container!.Library.Playlists.Count <= 1)
        {
            MessageBox.Show(OwnerWindow, Loc.Instance["Playlist_KeepAtLeastOne"], "", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MessageBox.Show(OwnerWindow,
                Loc.Instance["Playlist_DeleteBody"],
                string.Format(Loc.Instance["Playlist_DeleteTitle"], pl.Name), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        // Captured before Delete, since the comparison is by the deleted playlist's id.
        bool wasActive = _container!.Engine.Playlist.Id == pl.Id;
        _container.Library.Delete(pl);
        // Stop only when the engine was using the deleted playlist; deleting any other playlist
        // leaves playback running.
        if (wasActive) _container.Engine.Stop();
    }

    /// <summary>Small modal dialog asking for a name. Returns null if cancelled.</summary>
    private string? PromptName(string title, string initial)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 360,
            Height = 170,
            Owner = OwnerWindow,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
        };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = Loc.Instance["Playlist_NameLabel"], Style = (Style)FindResource("MutedText") });
        var box = new TextBox { Text = initial, Margin = new Thickness(0, 6, 0, 16) };
        panel.Children.Add(box);
        var row = new DockPanel();
        var ok = new Button { Content = Loc.Instance["Playlist_Save"], Style = (Style)FindResource("BrandButton"), Padding = new Thickness(16, 6, 16, 6), IsDefault = true };
        var cancel = new Button { Content = Loc.Instance["Playlist_Cancel"], Style = (Style)FindResource("SecondaryButton"), Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
        DockPanel.SetDock(ok, Dock.Right);
        row.Children.Add(cancel);
        row.Children.Add(ok);
        panel.Children.Add(row);
        dialog.Content = panel;

        string? result = null;
        // Only OK records the text; Enter triggers OK (IsDefault) and Escape triggers Cancel
        // (IsCancel).
        ok.Click += (_, _) => { result = box.Text; dialog.DialogResult = true; };
        cancel.Click += (_, _) => dialog.DialogResult = false;
        box.Focus();
        box.SelectAll();
        // ShowDialog blocks until one of the buttons sets DialogResult or the window is closed.
        dialog.ShowDialog();
        // An empty or whitespace-only name is treated as a cancel, so callers never get a blank
        // name.
        return string.IsNullOrWhiteSpace(result) ? null : result;
    }
}
