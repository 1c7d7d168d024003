/*
 * Shows the About dialog. The footer shows the engine assembly's three-part version and the OS
 * platform. The name line and the domain row both open the website through the shell, and Replay
 * tour clears the tour flag in the shared settings, then closes.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using RadioEncoder.App.Localization;

namespace RadioEncoder.App.Windows;

public partial class AboutWindow : Window
{
    private readonly AppContainer _container;
    private const string WebsiteUrl = "https://meltarel.example";

    public AboutWindow(AppContainer container)
    {
        _container = container;
        InitializeComponent();
        // Shows the engine version and the OS platform.
        string version = typeof(Core.Engine).Assembly.GetName().Version?.ToString(3) ?? "—";
        // The localized footer template receives the version as {0} and the platform as {1}. A
        // version-less assembly shows a dash.
        VersionText.Text = string.Format(Loc.Instance["About_VersionFooter"],
            version, Environment.OSVersion.Platform);
    }

    /// <summary>
    /// This handler is shared by both clickable website items. If the launch fails, a localized
    /// message naming the domain is shown instead.
    /// </summary>
    private void Website_Click(object sender, MouseButtonEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true }); }
        catch { MessageBox.Show(this, string.Format(Loc.Instance["About_WebsiteError"], "meltarel.example"), Loc.Instance["AppTitle"]); }
    }

    private void ReplayTour_Click(object sender, MouseButtonEventArgs e)
    {
        // Only the flag changes here. The tour itself is not started by this window.
        _container.Settings.TourSeen = false;
        Close();
    }
}
