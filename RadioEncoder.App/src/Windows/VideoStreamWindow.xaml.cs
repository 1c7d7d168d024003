/*
 * Runs the video stream window. Controls are filled once from the container's settings, and each
 * later edit writes straight back to those settings; _populating stops programmatic fills from
 * being written back. Two dispatcher timers do the rest: one redraws the status from the engine's
 * stream state, and the other reconciles the camera preview. Frames come from a local
 * CameraPreview while idle or from the engine's PreviewFrame event while publishing, and
 * _previewSource records which one may draw. JPEG frames are decoded off the UI thread, keeping
 * only the newest, and then handed to the dispatcher.
 */
using Microsoft.Win32;
using RadioEncoder.App.Localization;
using RadioEncoder.Core.Data;
using RadioEncoder.Core.Streaming;
using RadioEncoder.Core.Video;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RadioEncoder.App.Windows;

/// <summary>Publish camera (or an audio banner) video over RTMP, with start/stop.</summary>
public partial class VideoStreamWindow : Window
{
    private readonly AppContainer _container;
    /// <summary>
    /// Drives RefreshStatus twice a second, so the elapsed time and the button label follow the
    /// engine's state.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Drives ReconcilePreview and also acts as the retry clock for a failed preview: the first
    /// tick past the 4-second back-off starts the camera again, at most 1.2 s late.
    /// </summary>
    private readonly DispatcherTimer _previewTimer = new() { Interval = TimeSpan.FromMilliseconds(1200) };
    /// <summary>
    /// Identity-only sentinel for the engine as a frame producer; OnPreviewFrame compares senders
    /// to _previewSource by reference, so engine frames pass the same check as CameraPreview
    /// frames.
    /// </summary>
    private static readonly object LiveSource = new();
    /// <summary>
    /// Maps QualityCombo indexes to presets, so the items added in the constructor must stay in
    /// this order; for example, index 2 selects Hd, and Hd loads back as index 2.
    /// </summary>
    private static readonly VideoQualityPreset[] QualityOrder =
    [
        VideoQualityPreset.Auto,
        VideoQualityPreset.Sd,
        VideoQualityPreset.Hd,
        VideoQualityPreset.FullHd,
    ];
    /// <summary>
    /// True while code rather than the user sets control values; every change handler then returns
    /// early, so loading never writes settings back.
    /// </summary>
    private bool _populating;
    private string? _ffmpegPath;
    private CameraPreview? _preview;
    /// <summary>
    /// The running CameraPreview, LiveSource, or null to drop every frame.
    /// </summary>
    private object? _previewSource;
    /// <summary>
    /// Default value permits an immediate first attempt.
    /// </summary>
    private DateTime _previewRetryAfterUtc;
    /// <summary>
    /// Single-slot mailbox of the newest frame and its producer, written by frame callbacks and
    /// drained by the decoder task.
    /// </summary>
    private Tuple<object?, byte[]>? _latestPreviewFrame;
    /// <summary>
    /// 0 or 1; only one decoder task runs while it is 1.
    /// </summary>
    private int _previewDecoding;
    private bool _refreshingCameras;
    /// <summary>
    /// Set first when the window closes, so async continuations, timer ticks and queued frames stop
    /// touching controls.
    /// </summary>
    private bool _closed;

    private static Loc Loc => Loc.Instance;

    public VideoStreamWindow(AppContainer container)
    {
        _container = container;
        InitializeComponent();
        Platform2Combo.Items.Add(Loc["Video_Platform_YouTube"]);
        Platform2Combo.Items.Add(Loc["Video_Platform_Facebook"]);
        Platform2Combo.Items.Add(Loc["Video_Platform_Custom"]);
        QualityCombo.Items.Add(Loc["Video_Quality_Auto"]);
        QualityCombo.Items.Add(Loc["Video_Quality_Sd"]);
        QualityCombo.Items.Add(Loc["Video_Quality_Hd"]);
        QualityCombo.Items.Add(Loc["Video_Quality_FullHd"]);
        // Settings load before the timers start and before the engine event is hooked, so the
        // first status and preview passes see filled controls.
        LoadFromSettings();
        RefreshCameraList();
        _tick.Tick += (_, _) => RefreshStatus();
        _tick.Start();
        _previewTimer.Tick += (_, _) => ReconcilePreview();
        _previewTimer.Start();
        // The Closed handler removes this subscription so the engine stops calling into a closed
        // window.
        _container.Engine.VideoStream.PreviewFrame += OnLivePreviewFrame;
        Closed += (_, _) =>
        {
            _closed = true;
            _tick.Stop();
            _previewTimer.Stop();
            _container.Engine.VideoStream.PreviewFrame -= OnLivePreviewFrame;
            StopPreview();
        };
        RefreshStatus();
    }

    private void LoadFromSettings()
    {
        _populating = true;
        // Any platform other than YouTube or Facebook checks the Custom radio; the Checked event
        // this raises is silenced by _populating.
        var s = _container.Settings;
        (s.VideoPlatform switch
        {
            VideoPlatform.YouTube => YouTubeRadio,
            VideoPlatform.Facebook => FacebookRadio,
            _ => CustomRadio,
        }).IsChecked = true;
        CustomUrlPanel.Visibility = s.VideoPlatform == VideoPlatform.Custom ? Visibility.Visible : Visibility.Collapsed;
        RtmpUrlBox.Text = s.VideoRtmpUrl;
        StreamKeyBox.Text = s.VideoStreamKey;

        DualPlatformCheck.IsChecked = s.VideoDualPlatform;
        DualPlatformPanel.Visibility = s.VideoDualPlatform ? Visibility.Visible : Visibility.Collapsed;
        // The index is the enum value cast directly, so the three items added in the constructor
        // must follow VideoPlatform's order.
        Platform2Combo.SelectedIndex = (int)s.VideoPlatform2;
        RtmpUrl2Box.Text = s.VideoRtmpUrl2;
        StreamKey2Box.Text = s.VideoStreamKey2;
        var custom2 = s.VideoPlatform2 == VideoPlatform.Custom;
        RtmpUrl2Label.Visibility = RtmpUrl2Box.Visibility = custom2 ? Visibility.Visible : Visibility.Collapsed;

        (s.VideoSource == VideoSourceKind.Camera ? CameraRadio : BannerRadio).IsChecked = true;
        CameraPanel.Visibility = s.VideoSource == VideoSourceKind.Camera ? Visibility.Visible : Visibility.Collapsed;
        BannerPanel.Visibility = s.VideoSource == VideoSourceKind.Banner ? Visibility.Visible : Visibility.Collapsed;
        BannerPathText.Text = string.IsNullOrEmpty(s.VideoBannerPath)
            ? Loc["Video_Source_None"] : Path.GetFileName(s.VideoBannerPath);

        // A stored preset missing from QualityOrder gives IndexOf -1, which Math.Max turns into 0,
        // the Auto entry.
        QualityCombo.SelectedIndex = Math.Max(0, Array.IndexOf(QualityOrder, s.VideoQuality));
        UpdateQualityNote();
        ShowOnDeckCheck.IsChecked = s.VideoShowOnDeck;
        _populating = false;
    }

    /// <summary>Enumerates cameras on a background thread — DirectShow device enumeration can
    /// block for seconds, which would otherwise freeze the window every time it opens.</summary>
    private async void RefreshCameraList()
    {
        if (_refreshingCameras)
        {
            return;
        }
        _refreshingCameras = true;
        try
        {
            var ffmpeg = FFmpegLocator.Find();
            _ffmpegPath = ffmpeg;
            if (ffmpeg is null)
            {
                // Without ffmpeg the list is emptied and stays disabled, so no device can be
                // selected and ReconcilePreview starts no preview.
                CameraCombo.Items.Clear();
                NoFfmpegText.Text = Loc["Video_NoFfmpeg"];
                NoFfmpegText.Visibility = Visibility.Visible;
                CameraCombo.IsEnabled = false;
                return;
            }

            NoFfmpegText.Visibility = Visibility.Collapsed;
            CameraCombo.IsEnabled = false;
            var cameras = await Task.Run(() => CameraDevices.List(ffmpeg));
            // The window may have closed during the await; the continuation then leaves the
            // controls alone.
            if (_closed)
            {
                return;
            }
            // Refilling raises CameraCombo_SelectionChanged, and _populating keeps those
            // intermediate selections from overwriting the saved camera name.
            _populating = true;
            CameraCombo.Items.Clear();
            foreach (var c in cameras)
            {
                CameraCombo.Items.Add(c);
            }
            var wanted = _container.Settings.VideoCameraName;
            // A matching saved name is selected. A saved name absent from the list leaves nothing
            // selected and the setting unchanged. Only an empty setting falls back to the first
            // camera.
            var index = cameras.IndexOf(wanted);
            if (index >= 0)
            {
                CameraCombo.SelectedIndex = index;
            }
            else if (string.IsNullOrEmpty(wanted) && cameras.Count > 0)
            {
                CameraCombo.SelectedIndex = 0;
            }
            _populating = false;
            // Persist an implicit selection (first camera) so the
            // settings card and this window always agree on which camera will publish.
            if (string.IsNullOrEmpty(wanted) &&
                CameraCombo.SelectedItem is string implicitPick)
            {
                _container.Settings.VideoCameraName = implicitPick;
            }
            CameraCombo.IsEnabled = true;
        }
        catch
        {
            // A failed enumeration re-enables the combo and clears the flag that the success path
            // would have cleared.
            _populating = false;
            CameraCombo.IsEnabled = true;
        }
        finally
        {
            // Runs on every exit, including the early returns, so a later refresh is never
            // blocked.
            _refreshingCameras = false;
        }
    }

    private void RefreshCameras_Click(object sender, RoutedEventArgs e) => RefreshCameraList();

    private void Platform_Changed(object sender, RoutedEventArgs e)
    {
        if (_populating)
        {
            return;
        }
        // Neither YouTube nor Facebook checked means Custom.
        var platform = YouTubeRadio.IsChecked == true ? VideoPlatform.YouTube
            : FacebookRadio.IsChecked == true ? VideoPlatform.Facebook
            : VideoPlatform.Custom;
        _container.Settings.VideoPlatform = platform;
        CustomUrlPanel.Visibility = platform == VideoPlatform.Custom ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RtmpUrlBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_populating)
        {
            _container.Settings.VideoRtmpUrl = RtmpUrlBox.Text;
        }
    }

    private void StreamKeyBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_populating)
        {
            _container.Settings.VideoStreamKey = StreamKeyBox.Text;
        }
    }

    private void DualPlatform_Changed(object sender, RoutedEventArgs e)
    {
        if (_populating)
        {
            return;
        }
        var on = DualPlatformCheck.IsChecked == true;
        _container.Settings.VideoDualPlatform = on;
        DualPlatformPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Platform2Combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_populating)
        {
            return;
        }
        // The reverse of the cast in LoadFromSettings: items 0, 1 and 2 become VideoPlatform
        // values 0, 1 and 2.
        var platform = (VideoPlatform)Platform2Combo.SelectedIndex;
        _container.Settings.VideoPlatform2 = platform;
        var custom = platform == VideoPlatform.Custom;
        RtmpUrl2Label.Visibility = RtmpUrl2Box.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RtmpUrl2Box_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_populating)
        {
            _container.Settings.VideoRtmpUrl2 = RtmpUrl2Box.Text;
        }
    }

    private void StreamKey2Box_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_populating)
        {
            _container.Settings.VideoStreamKey2 = StreamKey2Box.Text;
        }
    }

    private void Source_Changed(object sender, RoutedEventArgs e)
    {
        if (_populating)
        {
            return;
        }
        // Only Checked is wired, so this runs for the radio that became checked; the preview is
        // reconciled at once rather than on the next tick.
        var camera = CameraRadio.IsChecked == true;
        _container.Settings.VideoSource = camera ? VideoSourceKind.Camera : VideoSourceKind.Banner;
        CameraPanel.Visibility = camera ? Visibility.Visible : Visibility.Collapsed;
        BannerPanel.Visibility = camera ? Visibility.Collapsed : Visibility.Visible;
        ReconcilePreview();
    }

    private void CameraCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_populating || CameraCombo.SelectedItem is not string name)
        {
            return;
        }
        _container.Settings.VideoCameraName = name;
        ReconcilePreview();
    }

    private void ChooseBanner_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        _container.Settings.VideoBannerPath = dialog.FileName;
        BannerPathText.Text = Path.GetFileName(dialog.FileName);
    }

    private void QualityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A negative index means no selection and cannot index QualityOrder.
        if (_populating || QualityCombo.SelectedIndex < 0)
        {
            return;
        }
        _container.Settings.VideoQuality = QualityOrder[QualityCombo.SelectedIndex];
        UpdateQualityNote();
    }

    private void UpdateQualityNote()
    {
        // FullHd gets the warning text in the warning brush; Auto gets its own note; other presets
        // get the generic note in the muted brush.
        QualityNoteText.Text = _container.Settings.VideoQuality == VideoQualityPreset.FullHd
            ? Loc["Video_Quality_FullHd_Warning"]
            : _container.Settings.VideoQuality == VideoQualityPreset.Auto
            ? Loc["Video_Quality_Auto_Note"]
            : Loc["Video_Quality_Note"];
        QualityNoteText.Foreground = _container.Settings.VideoQuality == VideoQualityPreset.FullHd
            ? (Brush)FindResource("WarnBrush")
            : (Brush)FindResource("MuteBrush");
    }

    private void ShowOnDeck_Changed(object sender, RoutedEventArgs e)
    {
        if (!_populating)
        {
            _container.Settings.VideoShowOnDeck = ShowOnDeckCheck.IsChecked == true;
        }
    }

    private void GoLive_Click(object sender, RoutedEventArgs e)
    {
        var engine = _container.Engine;
        // Toggles: any of the three active states stops the stream, and idle or failed starts it,
        // matching the label RefreshStatus sets.
        if (engine.VideoState is StreamState.Live or StreamState.Connecting or StreamState.Reconnecting)
        {
            engine.StopVideoStream();
        }
        else
        {
            // The local preview is stopped and LiveSource installed before starting, so the
            // engine's first frames are accepted and no late local frame replaces them.
            StopPreview();
            _previewSource = LiveSource;
            SetPreviewMessage(Loc["Video_Status_Connecting"]);
            var error = engine.StartVideoStream();
            if (error is not null)
            {
                MessageBox.Show(this, error, "Could not start video",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        RefreshStatus();
        ReconcilePreview();
    }

    private void RefreshStatus()
    {
        var engine = _container.Engine;
        var state = engine.VideoState;
        StatusText.Text = state switch
        {
            StreamState.Live => "● " + Loc["Video_Status_Live"] + " — " + FormatDuration(engine.VideoLiveSeconds),
            StreamState.Connecting => Loc["Video_Status_Connecting"],
            StreamState.Reconnecting => Loc["Video_Status_Reconnecting"],
            StreamState.Failed => Loc["Video_Status_Failed"],
            _ => Loc["Video_Status_Idle"],
        };
        StatusPill.Background = state switch
        {
            StreamState.Live => (Brush)FindResource("LiveBrush"),
            StreamState.Failed => (Brush)FindResource("BadBrush"),
            StreamState.Connecting or StreamState.Reconnecting => (Brush)FindResource("WarnBrush"),
            _ => (Brush)FindResource("Surface2Brush"),
        };
        StatusText.Foreground = state == StreamState.Idle ? (Brush)FindResource("InkBrush") : Brushes.White;
        GoLiveButton.Content = state is StreamState.Live or StreamState.Connecting or StreamState.Reconnecting
            ? Loc["Video_Stop"] : Loc["Video_GoLive"];
        // The pattern binds before &&, so this means (Reconnecting or Failed) with a
        // non-empty error; Connecting and Live never show it.
        var showError = state is StreamState.Reconnecting or StreamState.Failed
                        && !string.IsNullOrEmpty(engine.VideoError);
        ErrorText.Visibility = showError ? Visibility.Visible : Visibility.Collapsed;
        ErrorText.Text = engine.VideoError;
    }

    private static string FormatDuration(double seconds)
    {
        // Negative input clamps to zero; 65 s gives 1:05 and 3725 s gives 1:02:05, with seconds
        // always padded and minutes padded only once hours appear.
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}"
            : $"{t.Minutes}:{t.Seconds:D2}";
    }

    private void ReconcilePreview()
    {
        if (_closed)
        {
            return;
        }
        // Connecting and Reconnecting count as publishing along with Live; in all three the local
        // preview is stopped.
        var publishing = _container.Engine.VideoState is StreamState.Connecting
            or StreamState.Live or StreamState.Reconnecting;
        var deviceName = CameraCombo.SelectedItem as string;
        // Camera mode also needs ffmpeg, a selected device and a window that is not minimized, so
        // minimizing stops the local preview within one tick.
        var camera = CameraRadio.IsChecked == true
            && _ffmpegPath is not null
            && deviceName is not null
            && WindowState != WindowState.Minimized;
        if (publishing)
        {
            StopPreview();
            // With a banner source nothing is drawn. In camera mode the status text covers the
            // image until Live; after that, the first live frame hides it.
            _previewSource = camera ? LiveSource : null;
            if (!camera)
            {
                SetPreviewMessage("");
            }
            else if (_container.Engine.VideoState != StreamState.Live)
            {
                SetPreviewMessage(_container.Engine.VideoState == StreamState.Connecting
                    ? Loc["Video_Status_Connecting"] : Loc["Video_Status_Reconnecting"]);
            }
            return;
        }

        var wanted = camera ? deviceName : null;
        // A running preview is replaced when the wanted device changed or it has ended; an ended
        // preview of the still-wanted device counts as a failure.
        if (_preview is not null && (_preview.DeviceName != wanted || _preview.HasEnded))
        {
            var previewUnavailable = _preview.HasEnded && _preview.DeviceName == wanted;
            StopPreview();
            if (previewUnavailable)
            {
                SetPreviewMessage(Loc["Video_Preview_Unavailable"]);
                _previewRetryAfterUtc = DateTime.UtcNow.AddSeconds(4);
            }
        }
        if (wanted is null)
        {
            _previewSource = null;
            if (_ffmpegPath is null || CameraRadio.IsChecked != true)
            {
                SetPreviewMessage("");
            }
            else
            {
                SetPreviewMessage(Loc["Video_Preview_NoCamera"]);
            }
            return;
        }
        // During the back-off the unavailable message stays and no restart is tried.
        if (_preview is not null || DateTime.UtcNow < _previewRetryAfterUtc)
        {
            return;
        }

        // _ffmpegPath is non-null here because wanted requires camera mode, which requires it. A
        // null result gets the same 4 s back-off as an ended preview.
        _preview = CameraPreview.Start(_ffmpegPath!, wanted, OnPreviewFrame);
        _previewSource = _preview;
        if (_preview is null)
        {
            SetPreviewMessage(Loc["Video_Preview_Unavailable"]);
            _previewRetryAfterUtc = DateTime.UtcNow.AddSeconds(4);
        }
    }

    private void StopPreview()
    {
        if (_preview is null)
        {
            return;
        }

        // Clears _previewSource only while it points at this preview, so its queued frames are
        // rejected while a LiveSource set by the caller stays.
        if (_previewSource == _preview)
        {
            _previewSource = null;
        }
        _preview.Stop();
        _preview = null;
    }

    private void OnLivePreviewFrame(byte[] jpeg) => OnPreviewFrame(LiveSource, jpeg);

    private void OnPreviewFrame(object? sender, byte[] jpeg)
    {
        // The Interlocked calls let this run on any thread; the newest frame always lands in the
        // slot, even while a decoder runs.
        Interlocked.Exchange(ref _latestPreviewFrame, Tuple.Create(sender, jpeg));
        // Only the caller that flips the flag from 0 to 1 starts a task; the others return, and
        // the running loop picks up their frame.
        if (Interlocked.Exchange(ref _previewDecoding, 1) == 1)
        {
            return;
        }

        _ = Task.Run(() =>
        {
            try
            {
                while (true)
                {
                    // Taking the slot leaves null, so frames arriving during a decode replace each
                    // other and slow decoding drops frames instead of queueing them.
                    var frame = Interlocked.Exchange(ref _latestPreviewFrame, null);
                    if (frame is null)
                    {
                        break;
                    }
                    BitmapSource bitmap;
                    try
                    {
                        using var stream = new MemoryStream(frame.Item2);
                        var source = new JpegBitmapDecoder(stream,
                            BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                        // Freezing lets the bitmap built on this worker thread be used on the UI
                        // thread.
                        source.Freeze();
                        bitmap = source;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    try
                    {
                        // Invoke waits for the UI thread, so decoding stays at most one frame
                        // ahead of drawing.
                        Dispatcher.Invoke(() =>
                        {
                            // Checked on the UI thread, where _previewSource changes, so a frame
                            // from a replaced producer is discarded.
                            if (_closed || !ReferenceEquals(frame.Item1, _previewSource))
                            {
                                return;
                            }
                            PreviewImage.Source = bitmap;
                            PreviewStatusText.Visibility = Visibility.Collapsed;
                        }, DispatcherPriority.Render);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }
            finally
            {
                // Clearing the flag lets the next frame start a new task.
                Volatile.Write(ref _previewDecoding, 0);
            }
        });
    }

    private void SetPreviewMessage(string message)
    {
        // Clearing the image keeps the message off a stale frame; an empty message hides the text
        // and leaves a black area.
        PreviewImage.Source = null;
        PreviewStatusText.Text = message;
        PreviewStatusText.Visibility = string.IsNullOrEmpty(message)
            ? Visibility.Collapsed : Visibility.Visible;
    }
}
