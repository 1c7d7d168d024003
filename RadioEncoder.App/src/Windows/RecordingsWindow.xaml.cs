/*
 * Lists the MP3 files in Engine.RecordingsDir, newest first, and builds one card per file in code.
 * Each card's play button, upload button and status text are stored in dictionaries keyed by the
 * file's full path. RefreshRowStatuses uses those dictionaries to repaint every row whenever the
 * uploader reports an "Active" change. One MediaPlayer is shared by all rows, and _playing records
 * which path it is previewing. Refresh discards and rebuilds all rows, so it stops the preview
 * before clearing the dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RadioEncoder.App.Localization;
using RadioEncoder.Core;
using RadioEncoder.Core.Data;
using RadioEncoder.Core.Models;

namespace RadioEncoder.App.Windows;

/// <summary>
/// The MP3s this encoder has recorded. Each row has a "Send to station" upload button
/// and a "Show in folder" button.
/// </summary>
public partial class RecordingsWindow : Window
{
    private readonly AppContainer _container;
    private readonly MediaPlayer _player = new MediaPlayer();
    /// <summary>
    /// Filled by BuildRow and cleared by Refresh. RefreshRowStatuses indexes _uploadButtons with
    /// every key found here, so both dictionaries must always receive the same keys.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _statusTexts = new Dictionary<string, TextBlock>();
    private readonly Dictionary<string, Button> _uploadButtons = new Dictionary<string, Button>();
    private readonly Dictionary<string, Button> _playButtons = new Dictionary<string, Button>();
    /// <summary>
    /// Full path of the recording being previewed, or null when nothing plays.
    /// </summary>
    private string _playing;

    public RecordingsWindow(AppContainer container)
    {
        _container = container;
        InitializeComponent();

        // Whether playback ends or fails, the row's button label is restored and _playing is
        // cleared.
        _player.MediaEnded += (_, _) => StopPreview();
        _player.MediaFailed += (_, _) => StopPreview();

        // Live upload progress / outcome for the rows on screen.
        _container.Uploader.PropertyChanged += Uploader_Changed;
        // Detaching on close stops uploader notifications from repainting rows of a window that is
        // gone.
        Closed += (_, _) =>
        {
            _container.Uploader.PropertyChanged -= Uploader_Changed;
            _player.Close();
        };

        Refresh();
    }

    private void Uploader_Changed(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other property changes are ignored. Dispatcher.Invoke runs the repaint on this window's
        // thread and waits for it, whichever thread raises the event.
        if (e.PropertyName != "Active") return;
        Dispatcher.Invoke(RefreshRowStatuses);
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = Engine.RecordingsDir();
        // Creating the folder first means explorer always gets an existing path, even before the
        // first recording.
        Directory.CreateDirectory(folder);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
    }

    // MARK: - List

    private void Refresh()
    {
        // Playback is stopped before the dictionaries are cleared, because StopPreview looks up
        // the play button by path.
        StopPreview();
        _statusTexts.Clear();
        _uploadButtons.Clear();
        _playButtons.Clear();

        var dir = Engine.RecordingsDir();
        var files = Directory.Exists(dir)
            ? new DirectoryInfo(dir).GetFiles("*.mp3").OrderByDescending(f => f.LastWriteTime).ToList()
            : new List<FileInfo>();

        // With no files, the method returns before InfoText, CountText and RecordingsList are
        // touched. The old rows stay in the list, but the list is hidden.
        if (files.Count == 0)
        {
            EmptyPanel.Visibility = Visibility.Visible;
            ListScroller.Visibility = Visibility.Collapsed;
            return;
        }

        EmptyPanel.Visibility = Visibility.Collapsed;
        ListScroller.Visibility = Visibility.Visible;

        var targets = UploadTargets();
        // Signed out shows the anonymous note. Signed in with at least one eligible station shows
        // the can-upload note; otherwise the cannot-upload note.
        InfoText.Text = !_container.Session.SignedIn
            ? Loc.Instance["Rec_InfoAnonymous"]
            : targets.Count > 0
                ? Loc.Instance["Rec_InfoCanUpload"]
                : Loc.Instance["Rec_InfoCannotUpload"];

        var total = files.Sum(f => f.Length);
        // The arguments are count, plural suffix and total size. For example, 3 files totalling
        // 5,242,880 bytes give 3, "s" and "5.0 MB"; a single file gets an empty suffix.
        CountText.Text = string.Format(Loc.Instance["Rec_CountAndSize"], files.Count, files.Count == 1 ? "" : "s", FormatSize(total));

        var panel = new StackPanel();
        foreach (var file in files)
            panel.Children.Add(BuildRow(file));

        // All rows live in one StackPanel that is the ItemsControl's only item, so clearing Items
        // replaces the whole list.
        RecordingsList.Items.Clear();
        RecordingsList.Items.Add(panel);

        // Runs after every row is registered, so each row gets its initial button text and status.
        RefreshRowStatuses();
    }

    private List<Station> UploadTargets()
    {
        if (!_container.Session.SignedIn) return new List<Station>();
        // A station is eligible only when it allows recording uploads and is not Manual; signed
        // out always yields an empty list.
        return _container.Session.AllStations.Where(s => s.CanUploadRecordings && !s.Manual).ToList();
    }

    private Border BuildRow(FileInfo file)
    {
        var path = file.FullName;

        var play = new Button { Content = Loc.Instance["Rec_Play"], Style = (Style)FindResource("SecondaryButton"), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
        play.Click += (_, _) => TogglePreview(path, play);
        _playButtons[path] = play;

        // The upload button gets no content here; RefreshRowStatuses sets its text and enabled
        // state.
        var upload = new Button { Style = (Style)FindResource("BrandButton"), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
        upload.Click += (_, _) => StartUpload(file);
        _uploadButtons[path] = upload;

        var show = new Button { Content = Loc.Instance["Rec_ShowInFolder"], Style = (Style)FindResource("SecondaryButton"), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
        // The /select switch opens the containing folder with this file highlighted.
        show.Click += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });

        var copyPath = new Button { Content = Loc.Instance["Rec_CopyPath"], Style = (Style)FindResource("SecondaryButton"), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
        copyPath.Click += (_, _) => CopyPath(path, copyPath);

        var saveCopy = new Button { Content = Loc.Instance["Rec_SaveCopy"], Style = (Style)FindResource("SecondaryButton"), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
        saveCopy.Click += (_, _) => SaveCopy(file);

        var delete = new Button { Content = Loc.Instance["Rec_Delete"], Style = (Style)FindResource("SecondaryButton"), Padding = new Thickness(10, 4, 10, 4) };
        delete.Click += (_, _) => Delete(file);

        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        actions.Children.Add(play);
        actions.Children.Add(upload);
        actions.Children.Add(show);
        actions.Children.Add(copyPath);
        actions.Children.Add(saveCopy);
        actions.Children.Add(delete);

        var status = new TextBlock { Style = (Style)FindResource("MutedText"), FontSize = 12, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        _statusTexts[path] = status;

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = file.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        // The "g" format prints the short date and short time in the current culture.
        stack.Children.Add(new TextBlock { Style = (Style)FindResource("MutedText"), FontSize = 12, Margin = new Thickness(0, 2, 0, 0), Text = $"{file.LastWriteTime:g} · {FormatSize(file.Length)}" });
        stack.Children.Add(actions);
        stack.Children.Add(status);

        return new Border { Style = (Style)FindResource("DeckCard"), Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 10), Child = stack };
    }

    private void RefreshRowStatuses()
    {
        // Each row takes the first matching state: a running upload, then an upload error, then
        // idle. Idle covers both "sent before" and "never sent".
        foreach (var (path, label) in _statusTexts)
        {
            var button = _uploadButtons[path];
            var active = _container.Uploader.ActiveFor(path);
            var done = _container.Uploader.UploadedFor(path);
            if (active is { Running: true })
            {
                // Enabled even when no station is eligible, because clicking a running row cancels
                // it.
                button.IsEnabled = true;
                button.Content = Loc.Instance["Rec_UploadCancel"];
                // The progress fraction is scaled and truncated: Progress 0.456 shows 45.
                label.Text = string.Format(Loc.Instance["Rec_UploadingPct"], active.Destination, (int)(active.Progress * 100));
            }
            else if (active?.Error is not null)
            {
                label.Text = active.Error;
                button.IsEnabled = true;
                button.Content = Loc.Instance["Rec_TryAgain"];
            }
            else
            {
                // The eligible-station list is the same for every row; it decides whether sending
                // is possible at all.
                var stations = UploadTargets();
                if (done is not null)
                {
                    label.Text = string.Format(Loc.Instance["Rec_UploadedTo"], done.Destination);
                    button.Content = Loc.Instance["Rec_SendAgain"];
                    button.IsEnabled = stations.Count > 0;
                }
                else
                {
                    label.Text = "";
                    button.Content = Loc.Instance["Rec_SendToStation"];
                    button.IsEnabled = stations.Count > 0;
                }

                // The sign-in prompt replaces even the "uploaded to" text. The no-targets note
                // appears only for files never uploaded.
                if (!_container.Session.SignedIn)
                    label.Text = Loc.Instance["Rec_SignInToUpload"];
                else if (stations.Count == 0 && done is null)
                    label.Text = Loc.Instance["Rec_NoUploadTargets"];
            }
        }
    }

    // MARK: - Upload

    private void StartUpload(FileInfo file)
    {
        var path = file.FullName;

        // If it's already uploading, this button cancels it.
        if (_container.Uploader.ActiveFor(path) is { Running: true })
        {
            _container.Uploader.Cancel(path);
            return;
        }

        var stations = UploadTargets();
        if (stations.Count == 0) return;

        // With exactly one eligible station no choice is offered. Several stations open
        // PromptForStation, whose null result means the user closed it.
        var station = stations.Count == 1 ? stations[0] : PromptForStation(stations);
        if (station is null) return;

        var lastFolder = _container.Uploader.LastFolderFor(station);
        // The client lives until this method returns, which is after the modal folder picker has
        // closed.
        using var http = new HttpClient();
        var picker = new FolderPickerWindow(station.Id, _container.Session.ApiWith(http), lastFolder, station.Name) { Owner = this };
        // Cancelling the picker starts nothing.
        if (picker.ShowDialog() != true) return;

        // Not awaited; the row then follows the uploader's Active notifications through
        // Uploader_Changed.
        _container.Uploader.UploadAsync(_container.Session, station, path, picker.PickedFolder);
    }

    private Station PromptForStation(List<Station> stations)
    {
        // Height grows 40 per station: 3 stations give 120 + 120 = 240.
        var dlg = new Window
        {
            Title = Loc.Instance["Rec_PickStationTitle"],
            Width = 360,
            Height = 120 + stations.Count * 40,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
        };

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = Loc.Instance["Rec_PickStationTitle"], FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });

        Station picked = null;
        foreach (var station in stations)
        {
            var b = new Button { Content = station.Name, Style = (Style)FindResource("SecondaryButton"), Margin = new Thickness(0, 0, 0, 8), HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 6, 10, 6) };
            // Setting DialogResult closes the modal dialog, so ShowDialog returns true with picked
            // set.
            b.Click += (_, _) => { picked = station; dlg.DialogResult = true; };
            panel.Children.Add(b);
        }

        dlg.Content = panel;
        // Closing the dialog without a click returns null.
        return dlg.ShowDialog() == true ? picked : null;
    }

    // MARK: - Preview

    private void TogglePreview(string path, Button button)
    {
        // Clicking the playing row stops it; clicking another row stops the current preview first.
        if (_playing == path) { StopPreview(); return; }
        StopPreview();

        try
        {
            // The catch covers exceptions thrown synchronously here; playback failures reported
            // later reach StopPreview through MediaFailed.
            _player.Open(new Uri(path));
            _player.Play();
            _playing = path;
            // The stop glyph marks the playing row until StopPreview restores the localized label.
            button.Content = "■";
        }
        catch
        {
            _playing = null;
        }
    }

    private void StopPreview()
    {
        // TryGetValue guards against a path whose row is no longer registered.
        if (_playing is not null && _playButtons.TryGetValue(_playing, out var button))
            button.Content = Loc.Instance["Rec_Play"];
        // Closing, not only stopping, releases the file so the recording can be deleted.
        _player.Close();
        _playing = null;
    }

    // MARK: - Copy / save / delete

    private void CopyPath(string path, Button button)
    {
        // Clipboard failures are swallowed, and the "copied" feedback is shown either way.
        try { Clipboard.SetText(path); } catch { /* ignore */ }

        var original = Loc.Instance["Rec_CopyPath"];
        button.Content = Loc.Instance["Rec_CopyPathDone"];
        // Disabling the button for 1.4 seconds means repeated clicks cannot start overlapping
        // timers.
        button.IsEnabled = false;

        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.4) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            button.Content = original;
            button.IsEnabled = true;
        };
        timer.Start();
    }

    private void SaveCopy(FileInfo file)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = file.Name,
            DefaultExt = ".mp3",
            Filter = "MP3 audio (*.mp3)|*.mp3",
        };
        // ShowDialog returns bool?, and only an explicit true continues.
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // An existing file at the chosen path is replaced.
            File.Copy(file.FullName, dialog.FileName, overwrite: true);
            MessageBox.Show(this, string.Format(Loc.Instance["Rec_SaveCopyDone"], dialog.FileName), Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, string.Format(Loc.Instance["Rec_SaveCopyError"], ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Delete(FileInfo file)
    {
        // A recording being previewed is stopped before it can be deleted.
        if (_playing == file.FullName) StopPreview();

        // Deletion is refused while an upload of this file is running.
        if (_container.Uploader.ActiveFor(file.FullName) is { Running: true })
        {
            MessageBox.Show(this, Loc.Instance["Rec_RecordingNow"], Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(this, string.Format(Loc.Instance["Rec_Delete_Body"], file.Name), Loc.Instance["Rec_Delete_Title"], MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        try
        {
            File.Delete(file.FullName);
            // Runs only after File.Delete succeeds; the uploader then drops this path, and the
            // list is rebuilt.
            _container.Uploader.Forget(file.FullName);
            Refresh();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, string.Format(Loc.Instance["Rec_Delete_Error"], ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static string FormatSize(long bytes)
    {
        var mb = bytes / 1_048_576.0;
        // Sizes of 1 MiB or more show one decimal in MB, smaller ones whole KB: 1,572,864 gives
        // "1.5 MB", 524,288 gives "512 KB", 0 gives "0 KB".
        return mb >= 1 ? $"{mb:0.0} MB" : $"{bytes / 1024.0:0} KB";
    }
}
