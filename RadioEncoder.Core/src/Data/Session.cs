/*
 * Holds the signed-in account, its station list, an optional self-entered stream and the chosen
 * station as observable state, and mirrors each change into SecureStore under fixed keys so Load
 * can restore it on the next start. Sign-in and refresh take account data from PanelApi. Sign-out,
 * a 401 on refresh, and the manual-stream methods then adjust the list, the selection and the
 * onboarding flag. The computed properties read the stored fields on every access, so the
 * attributes on those fields decide which computed values bindings see change.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using RadioEncoder.Core.Models;
using RadioEncoder.Core.Net;

namespace RadioEncoder.Core.Data;

/// <summary>Account + selected station.</summary>
public partial class Session : ObservableObject
{
    /// <summary>The panel address until a sign-in stores another; RADIOENCODER_PANEL_URL overrides the built-in one.</summary>
    private static string DefaultBaseUrl => Environment.GetEnvironmentVariable("RADIOENCODER_PANEL_URL") is { Length: > 0 } url ? url : "https://radiohost.panel.example";

    [ObservableProperty] private string baseUrl = DefaultBaseUrl;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SignedIn), nameof(IsOnboarded))] private string? token;
    [ObservableProperty] private AppUser? user;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AllStations), nameof(Selected), nameof(HasAnyStation))]
    private List<Station> stations = new();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AllStations), nameof(Selected), nameof(HasAnyStation), nameof(IsOnboarded))]
    private Station? manualStation;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Selected))] private int? selectedId;
    [ObservableProperty] private bool loaded;
    [ObservableProperty] private bool refreshing;
    [ObservableProperty] private string? lastError;

    // "I know what I'm doing" — set once the listener has made their first choice
    // (signed in OR saved a manual stream). Until then the app shows a welcome
    // screen instead of dropping them straight into an empty now-playing strip.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOnboarded))] private bool onboarded;

    public bool SignedIn => Token is not null;
    /// <summary>
    /// Builds a new list on every read, with the manual stream always last, so callers can't change
    /// Stations through it.
    /// </summary>
    public List<Station> AllStations => ManualStation is null ? Stations : [.. Stations, ManualStation];

    /// <summary>
    /// Falls back to the first station when SelectedId is null or matches no station, and gives
    /// null only when the list is empty. For example, stations 3 and 5 plus manual 9 with
    /// SelectedId 7 select station 3.
    /// </summary>
    public Station? Selected =>
        AllStations is var a && SelectedId.HasValue ? a.FirstOrDefault(s => s.Id == SelectedId) ?? a.FirstOrDefault() : a.FirstOrDefault();

    public bool HasAnyStation => AllStations.Count > 0;

    /// <summary>A station configured explicitly (signed in with one, or their own stream) —
    /// as opposed to an account that merely has some station list.</summary>
    public bool IsOnboarded => Onboarded || SignedIn || ManualStation is not null;

    /// <summary>
    /// Built fresh from BaseUrl and Token on every access, so a client taken before the token
    /// changes keeps the old token.
    /// </summary>
    public PanelApi Api => new(BaseUrl, Token);
    public PanelApi ApiWith(HttpClient client) => new(BaseUrl, Token, client);

    /// <summary>
    /// Reads each key in turn. An exception keeps what was already read and skips the remaining
    /// keys, but Loaded is still set so the UI stops waiting.
    /// </summary>
    public void Load()
    {
        try
        {
            Token = SecureStore.Get("token");
            BaseUrl = SecureStore.Get("base_url") ?? DefaultBaseUrl;
            var u = SecureStore.Get("user");
            if (u is not null) User = JsonSerializer.Deserialize<AppUser>(u);
            var s = SecureStore.Get("stations");
            if (s is not null) Stations = JsonSerializer.Deserialize<List<Station>>(s) ?? new();
            var ms = SecureStore.Get("manual_station");
            if (ms is not null) ManualStation = JsonSerializer.Deserialize<Station>(ms);
            var sel = SecureStore.Get("selected_station");
            // A missing or non-numeric value clears the choice, leaving Selected to fall back to
            // the first station.
            SelectedId = sel is not null && int.TryParse(sel, out var i) ? i : null;
            Onboarded = SecureStore.Get("onboarded") == "1";
        }
        catch (Exception ex)
        {
            LastError = "Could not read saved sign-in: " + ex.Message;
        }
        Loaded = true;
    }

    private static string DeviceLabel()
    {
        try { return Environment.MachineName; } catch { return "Windows"; }
    }

    public async Task SignInAsync(string login, string password, string? code = null,
        string? baseUrl = null, CancellationToken ct = default)
    {
        // A blank or whitespace-only override falls back to the default address.
        var b = (baseUrl ?? BaseUrl).Trim();
        if (b.Length == 0) b = DefaultBaseUrl;
        var api = new PanelApi(b);
        // If login throws, nothing below runs, so the existing session stays as it was.
        var r = await api.LoginAsync(login, password, code, DeviceLabel(), ct);
        BaseUrl = api.BaseUrl;   // persist the (trimmed) override the user chose
        Token = r.Token;
        User = r.User;
        Stations = r.Stations;
        // Keeps the earlier choice when the new account still has that station. Otherwise it takes
        // the first station, or null if the account has none.
        if (SelectedId is null || !Stations.Any(s => s.Id == SelectedId))
            SelectedId = Stations.FirstOrDefault()?.Id;
        LastError = null;
        Persist();
        MarkOnboarded();
    }

    /// <summary>Called the moment the user configures *something* (sign-in or a manual stream),
    /// so the welcome/onboarding screen never shows again unless they explicitly sign out
    /// without a manual stream to fall back on.</summary>
    private void MarkOnboarded()
    {
        Onboarded = true;
        SecureStore.Set("onboarded", "1");
    }

    /// <summary>Refresh account + stations from the server. Returns true on success.
    /// Does not move focus — call after sign-in, save, or manual Refresh.</summary>
    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        // The Refreshing flag stops a second call while one is in flight. Without a token there is
        // nothing to ask the server for.
        if (Token is null || Refreshing) return false;
        Refreshing = true;
        try
        {
            var (user, stations) = await Api.MeAsync(ct);
            User = user;
            Stations = stations;
            LastError = null;
            Persist();
            return true;
        }
        catch (ApiException ex)
        {
            LastError = ex.Message;
            // Only ApiException is caught here; any other exception propagates, though finally
            // still resets Refreshing.
            if (ex.Status == 401) ClearAccount();   // stale/revoked token → back to sign-in
            return false;
        }
        finally { Refreshing = false; }
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // Taken before ClearAccount because Api reads Token on each access, and the logout call
        // needs the token that is about to be cleared.
        var api = Api;
        ClearAccount();
        // Signing out of an account with no manual stream configured drops the user
        // back to the welcome screen ("Sign in or set one up") rather than a dead "add
        // a station" strip — the desired behavior the moment they sign out.
        if (ManualStation is null)
        {
            Onboarded = false;
            SecureStore.Remove("onboarded");
        }
        // Local state is already cleared, so a failing logout call can't leave the user signed in
        // on this device.
        await api.LogoutAsync(ct);
    }

    /// <summary>
    /// Leaves BaseUrl, SelectedId and the manual stream alone, so a manual stream stays selectable
    /// after the account is cleared.
    /// </summary>
    private void ClearAccount()
    {
        Token = null; User = null; Stations = new();
        SecureStore.Remove("token"); SecureStore.Remove("user"); SecureStore.Remove("stations");
    }

    public void Select(Station s)
    {
        SelectedId = s.Id;   // the Selected computed property raises change
        // Stored right away because Persist writes the selection only during sign-in and refresh.
        SecureStore.Set("selected_station", s.Id.ToString());
    }

    // User's own stream (no sign-in needed): one latest-wins Manual entry.
    public void SaveManual(Station s)
    {
        // Replaces any earlier manual stream, so only one is ever kept.
        ManualStation = s;
        SelectedId = s.Id;
        SecureStore.Set("manual_station", JsonSerializer.Serialize(s));
        SecureStore.Set("selected_station", s.Id.ToString());
        MarkOnboarded();
    }

    public void RemoveManual()
    {
        var manualId = ManualStation?.Id;
        ManualStation = null;
        SecureStore.Remove("manual_station");
        // When no manual stream existed and SelectedId is null, both sides are null and the first
        // account station gets picked.
        if (SelectedId == manualId) SelectedId = Stations.FirstOrDefault()?.Id;
    }

    /// <summary>
    /// Null token or user values are skipped, not removed; ClearAccount does the removal.
    /// </summary>
    private void Persist()
    {
        SecureStore.Set("base_url", BaseUrl);
        if (Token is not null) SecureStore.Set("token", Token);
        if (User is not null) SecureStore.Set("user", JsonSerializer.Serialize(User));
        SecureStore.Set("stations", JsonSerializer.Serialize(Stations));
        if (SelectedId is not null) SecureStore.Set("selected_station", SelectedId.ToString()!);
    }
}
