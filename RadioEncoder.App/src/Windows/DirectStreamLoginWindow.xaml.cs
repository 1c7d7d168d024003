/*
 * Signs a user into a hosted streaming account by email and password, or with Google. It turns the
 * returned account into a direct-stream station and closes with true, while the save waits until
 * dialogs have closed. Both sign-in paths share one busy flag, which rejects overlapping attempts
 * and disables the buttons. Errors appear inline. The no-account button opens the plans window,
 * and this window closes if that flow succeeds.
 */
using RadioEncoder.App.Localization;
using RadioEncoder.Core.Net;
using System.Windows;
using System.Windows.Input;

namespace RadioEncoder.App.Windows;

public partial class DirectStreamLoginWindow : Window
{
    private readonly AppContainer _container;
    /// <summary>
    /// Needed beyond disabling the buttons, because the Enter key in the password box can still
    /// start a submit while one is running.
    /// </summary>
    private bool _busy;

    public DirectStreamLoginWindow(AppContainer container)
    {
        _container = container;
        InitializeComponent();
    }

    private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // The task is discarded on purpose, because SubmitAsync catches its own exceptions.
            _ = SubmitAsync();
        }
    }

    private void SignIn_Click(object sender, RoutedEventArgs e) => _ = SubmitAsync();

    private void NoAccount_Click(object sender, RoutedEventArgs e)
    {
        var plans = new DirectStreamPlansWindow(_container) { Owner = this };
        if (plans.ShowDialog() == true)
        {
            // By this point the plans flow has already saved a station through its confirm window,
            // so this window only closes.
            Close();
        }
    }

    private async void Google_Click(object sender, RoutedEventArgs e) => await SubmitGoogleAsync();

    private async Task SubmitAsync()
    {
        if (_busy)
        {
            return;
        }

        // The email is trimmed, but the password is used exactly as typed.
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        if (email.Length == 0 || password.Length == 0)
        {
            ShowError(Loc.Instance["DirectStream_Login_Error_EmptyFields"]);
            return;
        }

        SetBusy(true);
        try
        {
            var account = await _container.Session.Api.DirectStreamLoginAsync(email, password);
            SaveAndClose(account);
        }
        catch (ApiException ex)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex)
        {
            // API errors are shown with their own message. Any other exception is wrapped in the
            // generic localized format.
            ShowError(string.Format(Loc.Instance["Login_Error_Generic"], ex.Message));
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task SubmitGoogleAsync()
    {
        if (_busy)
        {
            return;
        }

        SetBusy(true);
        try
        {
            var account = await DirectStreamGoogleSignIn.SignInAsync(_container.Session.Api);
            SaveAndClose(account);
        }
        catch (GoogleSignInException ex)
        {
            // A user who cancels the Google prompt sees no error.
            if (!ex.UserCancelled)
            {
                ShowError(ex.Message);
            }
        }
        catch (ApiException ex)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex)
        {
            ShowError(string.Format(Loc.Instance["Login_Error_Generic"], ex.Message));
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SaveAndClose(DirectStreamAccount account)
    {
        var station = Core.Models.Station.CreateDirectStream(
            account.Email, account.Plan, account.ListenUrl, account.LogoUrl,
            account.ApiToken, account.Connection, account.ShowListeners);
        DialogResult = true;
        // Setting DialogResult closes the modal window. The captured station is saved once all
        // dialogs have closed.
        SessionCommit.AfterDialogsClose(() => _container.Session.SaveManual(station));
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        SignInButton.IsEnabled = !busy;
        GoogleButton.IsEnabled = !busy;
        if (busy)
        {
            // A new attempt clears the old error. Ending the busy state leaves any new error
            // visible.
            HideError();
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBorder.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorBorder.Visibility = Visibility.Collapsed;
}
