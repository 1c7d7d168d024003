/*
 * Names the per-user data folder that every store writes to: settings, playlists, scenes,
 * sweepers, history, the secure store, recordings and logs. It follows the platform's per-user
 * application data folder (on Linux that follows XDG_CONFIG_HOME).
 */
namespace RadioEncoder.Core.Data;

/// <summary>Where the program keeps its per-user files.</summary>
public static class AppPaths
{
    /// <summary>The per-user data folder, read anew on each call.</summary>
    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "RadioEncoder");
}
