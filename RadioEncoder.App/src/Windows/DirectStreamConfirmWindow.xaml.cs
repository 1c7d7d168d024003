/*
 * Polls the server every 3 seconds for the status of one payment order, identified by the
 * reference passed in, and switches the window between checking, paid, failed and cancelled views.
 * A "paid" status that carries an account becomes a direct-stream station: success shows for 1.2
 * s, the dialog closes with true, and the save waits until all dialogs have closed. Closing the
 * window cancels the token, which ends the loop and aborts any request or delay in progress. After
 * 20 seconds without a final status, a sign-in button appears. If that login succeeds, this window
 * also closes with true.
 */
using System.Windows;
using System.Windows.Controls;
using RadioEncoder.App.Localization;
using RadioEncoder.Core.Net;

namespace RadioEncoder.App.Windows;

public partial class DirectStreamConfirmWindow : Window
{
    private readonly AppContainer _container;
    private readonly string _reference;
    /// <summary>
    /// Cancelled from the Closed handler. Both the loop condition and every awaited call observe
    /// it, so closing the window stops all polling.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public DirectStreamConfirmWindow(AppContainer container, string reference)
    {
        _container = container;
        _reference = reference;
        InitializeComponent();

        // The initial state is set before the window is shown, so the spinner is visible and the
        // sign-in button is hidden from the start.
        ShowChecking();
        Loaded += async (_, _) => await PollAsync();
        Closed += (_, _) => _cts.Cancel();
    }

    private async Task PollAsync()
    {
        // The deadline is computed once. For example, with a 3 s interval the status is checked at
        // about 0, 3, … 18 s, and the first check at or after 20 s switches to the "taking longer"
        // text. Later checks set the same text again.
        var takingLongerAt = DateTime.UtcNow.AddSeconds(20);
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // Passing the token means that closing the window aborts an in-flight request.
                // That surfaces as OperationCanceledException and ends polling quietly.
                var status = await _container.Session.Api.DirectStreamOrderStatusAsync(_reference, _cts.Token);
                // A status that matches no arm, such as a pending one or "paid" without an
                // account, falls through, and polling continues.
                switch (status.Status)
                {
                    case "paid" when status.Account is { } account:
                        {
                            var station = RadioEncoder.Core.Models.Station.CreateDirectStream(
                                account.Email, account.Plan, account.ListenUrl, account.LogoUrl,
                                account.ApiToken, account.Connection, account.ShowListeners);
                            ShowPaid();
                            // If the window is closed during this pause, the delay throws
                            // OperationCanceledException, and the station is never saved.
                            await Task.Delay(1200, _cts.Token);
                            DialogResult = true;
                            // The station is built now, but it is stored only after the open
                            // dialogs have closed.
                            SessionCommit.AfterDialogsClose(() =>
                            {
                                _container.Session.SaveManual(station);
                            });
                            return;
                        }
                    // This arm must come before the general "failed" arm; otherwise a cancelled
                    // order would show the failed view.
                    case "failed" when status.Reason == "cancelled":
                        ShowCancelled();
                        return;
                    case "failed" or "unknown":
                        ShowFailed();
                        return;
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
                // network hiccup — keep polling
            }

            if (DateTime.UtcNow >= takingLongerAt)
            {
                ShowTakingLonger();
            }

            try
            {
                // The wait is cancellable, so closing the window does not leave the loop sleeping
                // for up to 3 s.
                await Task.Delay(3000, _cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private void ShowChecking()
    {
        Spinner.Visibility = Visibility.Visible;
        IconText.Visibility = Visibility.Collapsed;
        SignInInsteadButton.Visibility = Visibility.Collapsed;
        TitleText.Text = Loc.Instance["DirectStream_Confirm_Checking_Title"];
        BodyText.Text = Loc.Instance["DirectStream_Confirm_Checking_Body"];
    }

    /// <summary>
    /// Only the text changes and the sign-in button appears; the spinner stays, because checking
    /// goes on.
    /// </summary>
    private void ShowTakingLonger()
    {
        TitleText.Text = Loc.Instance["DirectStream_Confirm_Pending_Title"];
        BodyText.Text = Loc.Instance["DirectStream_Confirm_Pending_Body"];
        SignInInsteadButton.Visibility = Visibility.Visible;
    }

    private void ShowPaid()
    {
        Spinner.Visibility = Visibility.Collapsed;
        IconText.Visibility = Visibility.Visible;
        IconText.Text = "✓";
        IconText.Foreground = (System.Windows.Media.Brush)FindResource("GoodBrush");
        SignInInsteadButton.Visibility = Visibility.Collapsed;
        TitleText.Text = Loc.Instance["DirectStream_Confirm_Paid_Title"];
        BodyText.Text = Loc.Instance["DirectStream_Confirm_Paid_Body"];
    }

    private void ShowFailed()
    {
        Spinner.Visibility = Visibility.Collapsed;
        IconText.Visibility = Visibility.Visible;
        IconText.Text = "⚠";
        IconText.Foreground = (System.Windows.Media.Brush)FindResource("BadBrush");
        TitleText.Text = Loc.Instance["DirectStream_Confirm_Failed_Title"];
        BodyText.Text = Loc.Instance["DirectStream_Confirm_Failed_Body"];
        SignInInsteadButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Unlike the failed view, this view keeps the sign-in button hidden.
    /// </summary>
    private void ShowCancelled()
    {
        Spinner.Visibility = Visibility.Collapsed;
        IconText.Visibility = Visibility.Visible;
        IconText.Text = "✕";
        IconText.Foreground = (System.Windows.Media.Brush)FindResource("WarnBrush");
        TitleText.Text = Loc.Instance["DirectStream_Confirm_Cancelled_Title"];
        BodyText.Text = Loc.Instance["DirectStream_Confirm_Cancelled_Body"];
        SignInInsteadButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The login window saves its own station. A true result here only closes this window, and
    /// closing fires Closed, which stops polling.
    /// </summary>
    private void SignInInstead_Click(object sender, RoutedEventArgs e)
    {
        var login = new DirectStreamLoginWindow(_container) { Owner = this };
        if (login.ShowDialog() == true)
        {
            DialogResult = true;
            Close();
        }
    }
}
