/*
 * The welcome screen's three ways in: sign in to a station account, point the encoder at an own
 * stream server, or use a direct stream. Each opens its window modally over this one; the start
 * (App) closes this screen once the session is onboarded.
 */
using System.Windows;

namespace RadioEncoder.App.Windows;

/// <summary>
/// Shown instead of the deck until the presenter has signed in or set up a stream.
/// </summary>
public partial class WelcomeWindow : Window
{
    private readonly AppContainer _container;

    public WelcomeWindow(AppContainer container)
    {
        _container = container;
        InitializeComponent();
    }

    private void SignIn_Click(object sender, RoutedEventArgs e) =>
        new LoginWindow(_container) { Owner = this }.ShowDialog();

    private void OwnServer_Click(object sender, RoutedEventArgs e) =>
        new ManualConnectionWindow(_container) { Owner = this }.ShowDialog();

    private void DirectStream_Click(object sender, RoutedEventArgs e) =>
        new DirectStreamChoiceWindow(_container) { Owner = this }.ShowDialog();
}
