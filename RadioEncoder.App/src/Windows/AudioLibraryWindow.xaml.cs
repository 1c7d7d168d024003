/*
 * Lets the user pick audio files for import. On load it scans the device in the background for
 * folders holding audio and shows each folder as a collapsible tile with an add chip and per-file
 * checkboxes. Every click rebuilds all tiles from three fields: the folder list, the
 * case-insensitive selection set and the expanded path. A folder chosen by the user is scanned and
 * merged at the top, while files chosen in the file dialog skip the list entirely. Both confirming
 * and cancelling go through CloseWith, which either ends a modal dialog or imports directly when
 * the window was shown modelessly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RadioEncoder.App.Localization;
using RadioEncoder.Core.Data;

namespace RadioEncoder.App.Windows;

public partial class AudioLibraryWindow : Window
{
    private readonly AppContainer _container;
    /// <summary>
    /// Each full scan replaces this list. Folder-picker results are prepended to it.
    /// </summary>
    private List<AudioFolder> _folders = new();
    /// <summary>
    /// The set survives rescans, so paths picked earlier stay selected even if their folder
    /// disappears. Paths differing only in case count once.
    /// </summary>
    private readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the path of the single open tile, or null when all are collapsed, so at most one tile
    /// is expanded at a time.
    /// </summary>
    private string? _expandedPath;

    /// <summary>The chosen file paths after a confirmed dialog — empty on cancel.</summary>
    public List<string> PickedPaths { get; private set; } = new();

    public AudioLibraryWindow(AppContainer container, string? titleOverride = null)
    {
        _container = container;
        InitializeComponent();
        // A null or whitespace override keeps the XAML title. Otherwise the override replaces both
        // the window title and the header text.
        if (!string.IsNullOrWhiteSpace(titleOverride))
        {
            Title = titleOverride;
            HeaderTitle.Text = titleOverride;
        }
        // Gives the Add button its disabled, count-free label before anything is rendered.
        UpdateAddButton();
        // Waiting for Loaded lets the window appear with its loading text while the first scan
        // runs.
        Loaded += async (_, _) => await ScanAsync();
    }

    // --- Loading + rendering -------------------------------------------------------

    private async Task ScanAsync(List<string>? roots = null)
    {
        SetLoading(true);
        // The scan runs on the thread pool. After the await, execution resumes on the UI thread,
        // so the lines that follow may touch controls. A null roots value leaves the choice of
        // locations to the scanner.
        var folders = await Task.Run(() => DeviceAudioScanner.Scan(roots, 4000));
        // The list is replaced wholesale, which drops any folders added earlier through the folder
        // picker.
        _folders = folders;
        SetLoading(false);
        RenderFolders();
    }

    /// <summary>
    /// Both the list and the empty state are hidden whether loading starts or ends. Callers must
    /// run RenderFolders afterwards to show one of them again.
    /// </summary>
    private void SetLoading(bool loading)
    {
        LoadingText.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        FoldersScroll.Visibility = Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Collapsed;
        RescanButton.IsEnabled = !loading;
    }

    /// <summary>
    /// The scan task is discarded. The Rescan button stays disabled during a scan, so a second
    /// click cannot start another one.
    /// </summary>
    private void Rescan_Click(object sender, RoutedEventArgs e) => _ = ScanAsync();

    /// <summary>
    /// This handler is async void because it is an event handler. A cancelled dialog returns before
    /// any state changes.
    /// </summary>
    private async void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = Loc.Instance["AudioLib_ChooseFolderTitle"] };
        if (dlg.ShowDialog(this) != true) return;
        SetLoading(true);
        var folders = await Task.Run(() => DeviceAudioScanner.ScanFolder(dlg.FolderName));
        SetLoading(false);
        // When nothing is found, the existing list is redrawn unchanged and a notice is shown.
        if (folders.Count == 0)
        {
            RenderFolders();
            MessageBox.Show(this, Loc.Instance["AudioLib_NoAudioFound"], Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The custom folder's contents sit at the top of the existing list; its first
        // folder opens already and all its files are selected.
        var foundPaths = folders.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Existing entries whose path matches a found one (ignoring case) are dropped, so each
        // folder appears once. For example, old [A, B] merged with found [B', C] gives [B', C, A].
        _folders = folders.Concat(_folders.Where(f => !foundPaths.Contains(f.Path))).ToList();
        // Expanding the first found folder shows at once the files that the loop below selects.
        _expandedPath = folders[0].Path;
        foreach (var folder in folders)
            foreach (string file in folder.Files) _selected.Add(file);
        RenderFolders();
    }

    /// <summary>
    /// Files chosen here close the window immediately as a confirmed pick, without passing through
    /// the selection set.
    /// </summary>
    private void ChooseFiles_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Multiselect = true,
            Filter = "Audio files|*.mp3;*.wav;*.flac",
            Title = Loc.Instance["AudioLib_ChooseFilesTitle"]
        };
        if (dlg.ShowDialog(this) == true)
            CloseWith(dlg.FileNames.ToList(), confirmed: true);
    }

    /// <summary>
    /// Every tile is rebuilt from scratch, and the handlers of the old tiles go with them. The Add
    /// button is refreshed on every call.
    /// </summary>
    private void RenderFolders()
    {
        FoldersPanel.Children.Clear();
        if (_folders.Count == 0)
        {
            EmptyTitle.Text = Loc.Instance["AudioLib_EmptyTitle"];
            EmptyBody.Text = Loc.Instance["AudioLib_EmptyBody"];
            EmptyState.Visibility = Visibility.Visible;
            FoldersScroll.Visibility = Visibility.Collapsed;
        }
        else
        {
            EmptyState.Visibility = Visibility.Collapsed;
            FoldersScroll.Visibility = Visibility.Visible;
            foreach (var folder in _folders)
                FoldersPanel.Children.Add(BuildFolderTile(folder));
        }
        UpdateAddButton();
    }

    private Border BuildFolderTile(AudioFolder folder)
    {
        // FindResource throws if a key is missing from the resources in scope, so these brush and
        // style keys must be defined.
        var muted = (System.Windows.Media.Brush)FindResource("Ink2Brush");
        var mutedSoft = (System.Windows.Media.Brush)FindResource("MuteBrush");
        var gold = (System.Windows.Media.Brush)FindResource("GoldBrush");
        var brand = (System.Windows.Media.Brush)FindResource("BrandBrush");
        // An empty folder is never allIn, so its chip shows the add-all label, and clicking it
        // adds nothing.
        bool allIn = folder.Files.Count > 0 && folder.Files.All(_selected.Contains);
        // someIn means a partial selection. With 2 of 5 files picked, the chip reads add-rest, and
        // a click adds the other 3.
        bool someIn = !allIn && folder.Files.Any(_selected.Contains);
        bool expanded = _expandedPath == folder.Path;

        // Folder label: [folder icon] [name / "N tracks" stacked]
        var labelRow = new StackPanel { Orientation = Orientation.Horizontal };
        labelRow.Children.Add(new TextBlock
        {
            Text = "\uE8B7", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 18, Foreground = gold, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        });
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = folder.Name, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap
        });
        // The singular key is used only for exactly one file. Zero files use the plural key.
        string countKey = folder.Files.Count == 1 ? "AudioLib_TrackCountOne" : "AudioLib_TrackCount";
        stack.Children.Add(new TextBlock
        {
            Text = string.Format(Loc.Instance[countKey], folder.Files.Count),
            Foreground = muted, FontSize = 12
        });
        labelRow.Children.Add(stack);

        var toggle = new Button
        {
            Style = (Style)FindResource("RowToggleButtonStyle"),
            Content = labelRow
        };
        // The handlers capture the expanded value computed for this render. That stays valid
        // because every click rebuilds the tiles.
        toggle.Click += (_, _) =>
        {
            _expandedPath = expanded ? null : folder.Path;
            RenderFolders();
        };

        // "Add all" | "Add rest" | "Added" chip.
        var addChip = new Button
        {
            Style = (Style)FindResource("IconButtonStyle"),
            Padding = new Thickness(10, 6, 10, 6),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 2, 0),
            Content = new TextBlock
            {
                Text = Loc.Instance[allIn ? "AudioLib_Added" : (someIn ? "AudioLib_AddRest" : "AudioLib_AddAll")],
                FontWeight = FontWeights.Bold, FontSize = 12.5,
                Foreground = allIn ? (System.Windows.Media.Brush)FindResource("GoodBrush") : brand
            }
        };
        addChip.Click += (_, _) =>
        {
            // Clicking a fully selected folder clears all of its files. Otherwise the click
            // selects every file and keeps earlier picks.
            if (allIn) foreach (string file in folder.Files) _selected.Remove(file);
            else foreach (string file in folder.Files) _selected.Add(file);
            RenderFolders();
        };

        // Expand/collapse chevron.
        var chevron = new Button
        {
            Style = (Style)FindResource("IconButtonStyle"),
            Content = new TextBlock
            {
                Text = expanded ? "\uE70E" : "\uE70D",
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 11, Foreground = mutedSoft
            }
        };
        // The chevron behaves the same as clicking the label.
        chevron.Click += (_, _) =>
        {
            _expandedPath = expanded ? null : folder.Path;
            RenderFolders();
        };

        var headRow = new Grid();
        // The star column lets the label take the remaining width, while the chip and chevron size
        // to their content.
        headRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(toggle, 0); Grid.SetColumn(addChip, 1); Grid.SetColumn(chevron, 2);
        headRow.Children.Add(toggle); headRow.Children.Add(addChip); headRow.Children.Add(chevron);

        var tile = new StackPanel();
        tile.Children.Add(headRow);
        // Only the expanded tile gets checkboxes, one per file, in the folder's file order.
        if (expanded)
        {
            foreach (string path in folder.Files)
            {
                // IsChecked is set before any handler is attached, so building the box never fires
                // Checked.
                var box = new CheckBox
                {
                    IsChecked = _selected.Contains(path),
                    Margin = new Thickness(46, 3, 12, 3),
                    Content = new TextBlock
                    {
                        Text = System.IO.Path.GetFileName(path),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        FontSize = 13, MaxWidth = 420
                    }
                };
                // Each change rebuilds the tiles so that the chip label and the Add count stay in
                // step with the set.
                box.Checked += (_, _) => { _selected.Add(path); RenderFolders(); };
                box.Unchecked += (_, _) => { _selected.Remove(path); RenderFolders(); };
                tile.Children.Add(box);
            }
            tile.Children.Add(new Border { Height = 4 });
        }

        return new Border
        {
            Style = (Style)FindResource("DeckCard"),
            Padding = new Thickness(0, 4, 0, expanded ? 6 : 4),
            Margin = new Thickness(0, 0, 0, 8),
            CornerRadius = new CornerRadius(12),
            Child = tile
        };
    }

    /// <summary>
    /// With 0 selected, the button is disabled and shows the plain label. With 1, it uses the
    /// singular key. With 3, it formats the plural key with 3.
    /// </summary>
    private void UpdateAddButton()
    {
        AddButton.IsEnabled = _selected.Count > 0;
        AddButton.Content = _selected.Count == 0
            ? Loc.Instance["AudioLib_Add"]
            : string.Format(Loc.Instance[_selected.Count == 1 ? "AudioLib_AddCountOne" : "AudioLib_AddCount"], _selected.Count);
    }

    private void Add_Click(object sender, RoutedEventArgs e)
        => CloseWith(_selected.ToList(), confirmed: true);

    private void Cancel_Click(object sender, RoutedEventArgs e) => CloseWith(new List<string>(), confirmed: false);

    private void CloseWith(List<string> paths, bool confirmed)
    {
        // On cancel, PickedPaths is always empty, whatever paths were passed in.
        PickedPaths = confirmed ? paths : new List<string>();
        // Setting DialogResult throws InvalidOperationException unless the window was opened with
        // ShowDialog. In the modal case, setting it also closes the window.
        try { DialogResult = confirmed; }
        catch (InvalidOperationException)
        {
            // Opened non-modally — import the picked files directly.
            if (confirmed && PickedPaths.Count > 0) _container.Engine.ImportFiles(PickedPaths);
            Close();
        }
    }
}
