/*
 * Hosts the playlist panel in its own window, hiding its heading before attaching it to the
 * container.
 */
using System.Windows;

namespace RadioEncoder.App.Windows;

/// <summary>Standalone window hosting the playlist panel without its heading.</summary>
public partial class PlaylistWindow : Window
{
    public PlaylistWindow(AppContainer container)
    {
        InitializeComponent();
        Panel.ShowHeading = false;
        Panel.Attach(container);
    }
}
