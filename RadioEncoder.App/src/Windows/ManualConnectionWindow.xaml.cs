/*
 * A dialog that builds a direct Icecast or Shoutcast stream connection from its fields, validates
 * host, port and password, and hands the resulting manual station to the session after the dialog
 * closes. When an existing station with a connection is passed, its values fill the form and a
 * remove button appears. The selected server type decides which fields are shown and which
 * defaults apply. Shoutcast hides mount and username, and it saves a fixed mount of "/" with no
 * username.
 */
using System.Windows;
using RadioEncoder.App.Localization;
using RadioEncoder.Core.Models;

namespace RadioEncoder.App.Windows;

/// <summary>
/// Points the encoder at a stream server directly, without account-provisioned credentials.
///
/// The same window serves as the edit dialog for a saved connection (pass it as
/// <paramref name="existing"/>); there the remove button is shown too.
/// </summary>
public partial class ManualConnectionWindow : Window
{
    private readonly AppContainer _container;
    private readonly Station? _existing;

    public ManualConnectionWindow(AppContainer container, Station? existing = null)
    {
        _container = container;
        _existing = existing;
        InitializeComponent();
        UpdateServerTypeHint();

        var connection = existing?.Connection;

        if (connection != null)
        {
            NameBox.Text = existing!.Name;
            HostBox.Text = connection.Host;
            // A stored port of zero or less leaves the box empty, so saving again requires a real
            // port.
            PortBox.Text = connection.Port > 0 ? connection.Port.ToString() : "";
            MountBox.Text = connection.Mount;
            UsernameBox.Text = connection.Username ?? "source";
            PasswordBox.Password = connection.Password ?? "";

            if (connection.ServerType == ServerType.ShoutcastV1)
                ShoutcastRadio.IsChecked = true;
            else
                IcecastRadio.IsChecked = true;
            // This is called again because the radio change above fires before the window is
            // loaded, when ServerType_Changed skips the hint.
            UpdateServerTypeHint();

            RemoveButton.Visibility = Visibility.Visible;
        }
    }

    /// <summary>True while Shoutcast is the selected server type — what decides whether the
    /// Icecast-only mount/username/password fields show.</summary>
    private bool IsShoutcast => ShoutcastRadio.IsChecked == true;

    private void ServerType_Changed(object sender, RoutedEventArgs e)
    {
        if (ShoutcastRadio == null || IcecastFieldsPanel == null) return; // designer/load order
        IcecastFieldsPanel.Visibility = IsShoutcast ? Visibility.Collapsed : Visibility.Visible;
        if (!IsBusyInitializing) UpdateServerTypeHint();
    }

    /// <summary>Checked events can fire before the window is loaded: skip hint updates until
    /// the window has actually loaded.</summary>
    private bool IsBusyInitializing => !IsLoaded;

    private void UpdateServerTypeHint()
    {
        ServerTypeHint.Text = Loc.Instance[IsShoutcast
            ? "ManualConnection_ServerType_ShoutcastHint"
            : "ManualConnection_ServerType_IcecastHint"];
        IcecastFieldsPanel.Visibility = IsShoutcast ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var host = HostBox.Text.Trim();
        var portText = PortBox.Text.Trim();
        var password = PasswordBox.Password;

        // The port must parse and fall within 1 to 65535. Text such as "0", "70000" or "abc" fails
        // here before anything is built.
        if (host.Length == 0 || !int.TryParse(portText, out var port) || port is <= 0 or > 65535)
        {
            ShowError(Loc.Instance["ManualConnection_Error_HostPort"]);
            return;
        }
        if (password.Length == 0)
        {
            ShowError(Loc.Instance["ManualConnection_Error_Password"]);
            return;
        }

        var connection = new StreamConnection
        {
            Host = host,
            Port = port,
            Mount = IsShoutcast ? "/" : MountBox.Text.Trim() is { Length: > 0 } mount ? mount : "/live",
            Username = IsShoutcast ? null : UsernameBox.Text.Trim() is { Length: > 0 } user ? user : "source",
            Password = password,
            ServerType = IsShoutcast ? ServerType.ShoutcastV1 : ServerType.Icecast,
        };

        var name = NameBox.Text.Trim();
        var station = Station.CreateManual(name, connection);

        // Setting DialogResult closes the dialog and makes ShowDialog return true. The session
        // change itself goes through SessionCommit.AfterDialogsClose instead of running here.
        DialogResult = true;
        SessionCommit.AfterDialogsClose(() => _container.Session.SaveManual(station));
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        // Removal is deferred the same way; RemoveManual takes no station argument.
        SessionCommit.AfterDialogsClose(_container.Session.RemoveManual);
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
