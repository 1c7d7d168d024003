/*
 * A sign-in screen that sends the trimmed email, password, optional verification code and server
 * address to the session service, and closes on success. When the service answers with an error
 * flagged as needing two factors, the code field appears and later submits include its text. A
 * busy flag and the disabled button keep a second submit from starting while one is in flight. A
 * manual connection saved from here closes the screen instead.
 */
using System;
using System.Windows;
using RadioEncoder.App.Localization;
using RadioEncoder.Core.Net;

namespace RadioEncoder.App.Windows;

/// <summary>
/// Sign-in screen: email + password (+ TOTP code when the account has 2FA).
/// </summary>
public partial class LoginWindow : Window
{
    private readonly AppContainer _container;
    private bool _needsCode;
    private bool _busy;

    public LoginWindow(AppContainer container)
    {
        _container = container;
        InitializeComponent();
        ServerBox.Text = PanelApi.DefaultBaseUrl;
    }

    private void ToggleServer_Click(object sender, RoutedEventArgs e)
    {
        var show = ServerPanel.Visibility != Visibility.Visible;
        ServerPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ToggleServerButton.Content = Loc.Instance[show ? "Login_HideServer" : "Login_ShowServer"];
    }

    private void PasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Once a code is needed, Enter in the password box no longer submits, so the user moves on
        // to the code field.
        if (e.Key == System.Windows.Input.Key.Enter && !_needsCode) SubmitAsync();
    }

    private void CodeBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) SubmitAsync();
    }

    private void SignIn_Click(object sender, RoutedEventArgs e) => SubmitAsync();

    /// <summary>Opens the direct stream-server connection dialog; sign-in closes once it is saved.</summary>
    private void ManualConnection_Click(object sender, RoutedEventArgs e)
    {
        var window = new ManualConnectionWindow(_container) { Owner = this };
        // ShowDialog returns true only when the manual dialog sets DialogResult, which it does on
        // save or remove.
        if (window.ShowDialog() == true) Close();
    }

    private async Task SubmitAsync()
    {
        if (_busy) return;
        var identifier = LoginBox.Text.Trim();
        var password = PasswordBox.Password;
        if (identifier.Length == 0 || password.Length == 0)
        {
            ShowError(Loc.Instance["Login_Error_EmptyFields"]);
            return;
        }

        _busy = true;
        SignInButton.IsEnabled = false;
        HideError();
        try
        {
            await _container.Session.SignInAsync(
                identifier, password, _needsCode ? CodeBox.Text : null, ServerBox.Text);
            // The lock prompt flag is set only when the lock is off and has not been prompted yet.
            if (!_container.Lock.Enabled && !_container.Lock.Prompted)
                _container.Lock.MarkPrompted();
            Close();
        }
        catch (ApiException apiError)
        {
            if (apiError.TwoFactorRequired)
            {
                _needsCode = true;
                CodePanel.Visibility = Visibility.Visible;
                CodeBox.Focus();
            }
            ShowError(apiError.Message);
        }
        catch (Exception e)
        {
            ShowError(string.Format(Loc.Instance["Login_Error_Generic"], e.Message));
        }
        finally
        {
            _busy = false;
            SignInButton.IsEnabled = true;
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBorder.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorBorder.Visibility = Visibility.Collapsed;
}
