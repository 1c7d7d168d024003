/*
 * Builds the program's long-lived parts once, at start, and holds them for every window: it loads
 * the settings, the session and the libraries from disk, creates the engine on them, points the
 * engine at the saved sound devices, brings audio up, and routes a direct-stream station's titles
 * to the station panel. Windows take the container in their constructors and bind to its members.
 */
using RadioEncoder.Core;
using RadioEncoder.Core.Data;

namespace RadioEncoder.App;

/// <summary>
/// The program's shared state: engine, settings, account session, playlists, scenes, sweepers,
/// broadcast history, recording uploads and the app lock. Public because XAML binds to
/// <c>Engine.Advice</c> and <c>Settings.*</c> through it.
/// </summary>
public sealed class AppContainer
{
    public Engine Engine { get; }
    public AppSettings Settings { get; } = new();
    public Session Session { get; } = new();
    public PlaylistLibrary Library { get; } = new();
    public SceneLibrary Scenes { get; } = new();
    public SweeperLibrary Sweepers { get; } = new();
    public BroadcastHistory History { get; } = new();
    public RecordingUploader Uploader { get; } = new();
    public AppLock Lock { get; } = new();

    /// <summary>
    /// Loads every store, then creates and starts the engine. The saved device indices (-1 for the
    /// system default) are set before Init, so audio opens on them the first time.
    /// </summary>
    public AppContainer()
    {
        Settings.Load();
        Session.Load();
        Library.Load();
        Scenes.Load();
        Sweepers.Load();
        History.Load();
        Uploader.Load();

        Engine = new Engine(Settings, Library, History, Sweepers, Scenes);
        Engine.Audio.SelectDevice(true, Settings.CaptureDeviceIndex);
        Engine.Audio.SelectDevice(false, Settings.PlaybackDeviceIndex);
        Engine.Init();
        // Direct-stream stations take their titles through the panel, not the stream server.
        Engine.DirectStreamTitleRelay = (token, title) => Session.Api.DirectStreamNowPlayingAsync(token, title);
    }
}
