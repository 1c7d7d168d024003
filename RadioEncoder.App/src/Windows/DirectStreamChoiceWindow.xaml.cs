/*
 * Shows two cards, each opening a modal child window, sign-in or plans. Each child is owned by
 * this window and shares its container. This window stays open underneath and returns no result.
 */
using System.Windows;
using System.Windows.Input;

namespace RadioEncoder.App.Windows;

/// <summary>
/// Lets the user choose between signing in and viewing the available plans.
/// </summary>
public partial class DirectStreamChoiceWindow : Window
{
    private readonly AppContainer _container;

    public DirectStreamChoiceWindow(AppContainer container)
    {
        _container = container;
        InitializeComponent();
    }

    private void SignInCard_Click(object sender, MouseButtonEventArgs e)
    {
        new DirectStreamLoginWindow(_container) { Owner = this }.ShowDialog();
    }

    private void PlansCard_Click(object sender, MouseButtonEventArgs e)
    {
        new DirectStreamPlansWindow(_container) { Owner = this }.ShowDialog();
    }
}
