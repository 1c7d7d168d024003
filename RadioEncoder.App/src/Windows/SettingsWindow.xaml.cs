/*
 * The settings window: one labelled control per setting that no deck card edits. Most controls
 * bind two-way to AppSettings, which saves itself on every change and is reapplied to the mixer by
 * the engine. The two device combos are filled here from the engine's device lists, with "system
 * default" first (index -1); a pick restarts audio on the chosen pair and stores both indices.
 * The language button opens LanguageWindow, and the lock section sets, changes or removes the app
 * lock's PIN.
 */
using System.Windows;
using System.Windows.Controls;
using RadioEncoder.App.Localization;
using RadioEncoder.Core.Audio;
using RadioEncoder.Core.Data;

namespace RadioEncoder.App.Windows;

/// <summary>Settings that have no control on the deck.</summary>
public partial class SettingsWindow : Window
{
    private readonly AppContainer _container;

    // Set while the device combos are filled, so the selections made then don't restart audio.
    private bool _populatingDevices;

    public SettingsWindow(AppContainer container)
    {
        _container = container;
        InitializeComponent();
        DataContext = container.Settings;
        FillDevices(CaptureDeviceCombo, container.Engine.CaptureDevices(), container.Settings.CaptureDeviceIndex);
        FillDevices(PlaybackDeviceCombo, container.Engine.PlaybackDevices(), container.Settings.PlaybackDeviceIndex);
        UpdatePinSection();
    }

    /// <summary>
    /// Row 0 is the system default (stored as -1) and row i+1 is the device with Index i. A stored
    /// index past the end of the list falls back to row 0, as the engine then opens the default.
    /// </summary>
    private void FillDevices(ComboBox combo, List<AudioDeviceInfo> devices, int selected)
    {
        _populatingDevices = true;
        combo.Items.Clear();
        combo.Items.Add(new ComboBoxItem { Content = Loc.Instance["Settings_Device_SystemDefault"], Tag = -1 });
        foreach (var device in devices)
            combo.Items.Add(new ComboBoxItem { Content = device.Name, Tag = device.Index });
        combo.SelectedIndex = selected >= 0 && selected < devices.Count ? selected + 1 : 0;
        _populatingDevices = false;
    }

    private static int SelectedDevice(ComboBox combo) => (combo.SelectedItem as ComboBoxItem)?.Tag as int? ?? -1;

    private void Device_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_populatingDevices) return;
        var capture = SelectedDevice(CaptureDeviceCombo);
        var playback = SelectedDevice(PlaybackDeviceCombo);
        _container.Engine.SelectDevices(capture, playback);
        _container.Settings.CaptureDeviceIndex = capture;
        _container.Settings.PlaybackDeviceIndex = playback;
    }

    /// <summary>The picker only sets the language, so it is closed once one is picked, as the start closes it.</summary>
    private void Language_Click(object sender, RoutedEventArgs e) =>
        App.ShowUntil(_container.Settings, new LanguageWindow(_container) { Owner = this }, nameof(AppSettings.Language), () => true);

    /// <summary>
    /// The lock screen's keypad takes four to six digits, so only such a PIN is accepted here.
    /// </summary>
    private void SetPin_Click(object sender, RoutedEventArgs e)
    {
        var pin = PinBox.Password;
        if (pin.Length is < 4 or > 6 || !pin.All(char.IsAsciiDigit))
        {
            PinErrorText.Text = Loc.Instance["Settings_Pin_Invalid"];
            PinErrorText.Visibility = Visibility.Visible;
            return;
        }
        _container.Lock.SetPin(pin);
        PinBox.Clear();
        UpdatePinSection();
    }

    private void RemovePin_Click(object sender, RoutedEventArgs e)
    {
        _container.Lock.SetPin(null);
        PinBox.Clear();
        UpdatePinSection();
    }

    private void UpdatePinSection()
    {
        var enabled = _container.Lock.Enabled;
        PinStatusText.Text = enabled ? Loc.Instance["Settings_Pin_On"] : Loc.Instance["Settings_Pin_Off"];
        SetPinButton.Content = enabled ? Loc.Instance["Settings_Pin_Change"] : Loc.Instance["Settings_Pin_Set"];
        RemovePinButton.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        PinErrorText.Visibility = Visibility.Collapsed;
    }
}
