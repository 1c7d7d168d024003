/*
 * A PIN keypad lock screen. Digit buttons append to a buffer of at most six digits, which is shown
 * as six dots, and a PIN of four or more digits goes to the container's lock for checking. Once
 * the lock reports five or more failed attempts, input is refused for a wait that grows by ten
 * seconds with each further failure. The wait counts from the last failure seen here, and a
 * one-second timer keeps the countdown message current until it reaches zero.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RadioEncoder.App.Localization;

namespace RadioEncoder.App.Windows;

/// <summary>
/// PIN keypad lock screen. Collects 4 to 6 digits; bad guesses are throttled with a growing wait.
/// </summary>
public partial class LockWindow : Window
{
    private readonly AppContainer _container;
    private readonly StringBuilder _pin = new();
    private readonly DispatcherTimer _waitTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private DateTimeOffset _lastFailureAt = DateTimeOffset.MinValue;

    public LockWindow(AppContainer container)
    {
        _container = container;
        InitializeComponent();
        _waitTimer.Tick += (_, _) => UpdateWaitMessage();
        Closed += (_, _) => _waitTimer.Stop();
        RenderDots();
        UpdateWaitMessage();
    }

    private void Digit_Click(object sender, RoutedEventArgs e)
    {
        // Digits are ignored while the buffer already holds six or a wait is still running.
        if (_pin.Length >= 6 || WaitSecondsRemaining() > 0) return;
        _pin.Append(((Button)sender).Content);
        RenderDots();
        UnlockButton.IsEnabled = _pin.Length >= 4;
        // A sixth digit submits at once, without the unlock button.
        if (_pin.Length == 6) TrySubmit();
    }

    private void Backspace_Click(object sender, RoutedEventArgs e)
    {
        if (_pin.Length == 0) return;
        _pin.Remove(_pin.Length - 1, 1);
        RenderDots();
        UnlockButton.IsEnabled = _pin.Length >= 4;
    }

    private void Unlock_Click(object sender, RoutedEventArgs e) => TrySubmit();

    private void TrySubmit()
    {
        if (_pin.Length < 4 || WaitSecondsRemaining() > 0) return;
        if (_container.Lock.Verify(_pin.ToString()))
        {
            ErrorText.Visibility = Visibility.Collapsed;
            _waitTimer.Stop();
            return;
        }
        // The failure time anchors the wait computed in WaitSecondsRemaining. The buffer is
        // cleared so the next guess starts empty.
        _lastFailureAt = DateTimeOffset.Now;
        _pin.Clear();
        RenderDots();
        UnlockButton.IsEnabled = false;
        UpdateWaitMessage();
    }

    private int WaitSecondsRemaining()
    {
        var failures = _container.Lock.FailedAttempts;
        if (failures < 5) return 0;
        // Five failures give a 10 second wait and seven give 30. With 3.2 seconds elapsed of 10,
        // Ceiling(6.8) shows 7, and the result never drops below 0.
        var wait = 10 * (failures - 4);
        var elapsed = (DateTimeOffset.Now - _lastFailureAt).TotalSeconds;
        return Math.Max(0, (int)Math.Ceiling(wait - elapsed));
    }

    private void UpdateWaitMessage()
    {
        var wait = WaitSecondsRemaining();
        if (wait > 0)
        {
            ErrorText.Text = string.Format(Loc.Instance["Lock_WrongPin_Wait"], wait);
            ErrorText.Visibility = Visibility.Visible;
            if (!_waitTimer.IsEnabled) _waitTimer.Start();
        }
        else
        {
            // At zero the countdown timer stops itself. The plain wrong-PIN text stays while any
            // failure is on record.
            _waitTimer.Stop();
            if (_container.Lock.FailedAttempts > 0)
            {
                ErrorText.Text = Loc.Instance["Lock_WrongPin"];
                ErrorText.Visibility = Visibility.Visible;
            }
        }
    }

    private void RenderDots()
    {
        DotsPanel.Children.Clear();
        for (var i = 0; i < 6; i++)
        {
            DotsPanel.Children.Add(new Border
            {
                Width = 14,
                Height = 14,
                Margin = new Thickness(5, 0, 5, 0),
                CornerRadius = new CornerRadius(7),
                Background = i < _pin.Length
                    ? (Brush)FindResource("BrandBrush")
                    : (Brush)FindResource("LineBrush"),
            });
        }
    }
}
