/*
 * A playlist: its tracks in order, a cursor on the current track, and the shuffle and repeat
 * choices that decide which track follows. Advance moves the cursor on (a user's advance skips
 * past a repeat-one track, an automatic one replays it), Next tells which track an automatic
 * advance would pick so the engine can preload it, and Previous steps back. With shuffle on, every
 * track plays once in a random order before any plays again; the order of a round is drawn up
 * front, so Next and Advance agree. Every change raises Changed with a fresh snapshot, after the
 * playlist's own lock is released. PlaylistDto is the form kept in playlists.json.
 */
namespace RadioEncoder.Core.Data;

/// <summary>An ordered list of tracks with a play cursor, shuffle and repeat.</summary>
public sealed class Playlist
{
    private readonly object _gate = new();
    private readonly List<Track> _tracks = [];
    /// <summary>Index of the current track; -1 before anything has played.</summary>
    private int _current = -1;
    private bool _shuffle;
    private RepeatMode _repeatMode;
    /// <summary>Shuffle only: the tracks still to play in this round, in their drawn order.</summary>
    private readonly List<Track> _upcoming = [];
    /// <summary>Shuffle only: the tracks played before the current one, latest last, for Previous.</summary>
    private readonly List<Track> _played = [];

    public Playlist(string id, string name, RepeatMode repeatMode)
    {
        Id = id;
        Name = name;
        _repeatMode = repeatMode;
    }

    public string Id { get; }
    public string Name { get; private set; }

    /// <summary>Raised after every change, with the state as it is then.</summary>
    public event Action<PlaylistSnapshot>? Changed;

    /// <summary>A copy of the tracks in playlist order.</summary>
    public IReadOnlyList<Track> Tracks { get { lock (_gate) return _tracks.ToArray(); } }

    public Track? Current { get { lock (_gate) return CurrentTrack; } }

    public int CurrentIndex { get { lock (_gate) return _current; } }

    /// <summary>The track an automatic advance would return, or null when playback would stop.</summary>
    public Track? Next { get { lock (_gate) return At(PeekIndex(fromUser: false)); } }

    /// <summary>Sum of the known track lengths, in seconds.</summary>
    public double TotalDuration { get { lock (_gate) return _tracks.Sum(t => t.DurationSec ?? 0); } }

    public PlaylistSnapshot Snapshot
    {
        get
        {
            lock (_gate)
                return new PlaylistSnapshot
                {
                    Tracks = _tracks.ToArray(),
                    NextTrack = At(PeekIndex(fromUser: false)),
                    Shuffle = _shuffle,
                    RepeatMode = _repeatMode,
                };
        }
    }

    private Track? CurrentTrack => At(_current);

    private Track? At(int index) => index >= 0 && index < _tracks.Count ? _tracks[index] : null;

    /// <summary>Makes the track at <paramref name="index"/> current. Null when out of range.</summary>
    public Track? JumpTo(int index)
    {
        Track? t;
        lock (_gate)
        {
            t = At(index);
            if (t is null) return null;
            MoveTo(index);
        }
        Raise();
        return t;
    }

    /// <summary>
    /// Moves to the following track and returns it. At the end of the list it wraps around while
    /// repeat is on and returns null (leaving the cursor alone) with repeat Off. With repeat One an
    /// automatic advance (<paramref name="fromUser"/> false) returns the same track again.
    /// </summary>
    public Track? Advance(bool fromUser)
    {
        Track? t;
        lock (_gate)
        {
            int i = PeekIndex(fromUser);
            t = At(i);
            if (t is null) return null;
            if (i != _current) MoveTo(i);
        }
        Raise();
        return t;
    }

    /// <summary>
    /// Steps back one track: in list order, or with shuffle to the track played before. At the
    /// start it wraps to the last track while repeat is on, and returns null with repeat Off.
    /// </summary>
    public Track? Previous()
    {
        Track? t;
        lock (_gate)
        {
            if (_shuffle)
            {
                if (_played.Count == 0) return null;
                t = _played[^1];
                _played.RemoveAt(_played.Count - 1);
                if (CurrentTrack is { } cur) _upcoming.Insert(0, cur);
                _current = _tracks.IndexOf(t);
            }
            else
            {
                int i = _current - 1;
                if (i < 0)
                {
                    if (_repeatMode == RepeatMode.Off || _tracks.Count == 0) return null;
                    i = _tracks.Count - 1;
                }
                t = _tracks[i];
                _current = i;
            }
        }
        Raise();
        return t;
    }

    public void Add(IEnumerable<Track> tracks)
    {
        lock (_gate)
        {
            foreach (Track t in tracks)
            {
                _tracks.Add(t);
                // A track added mid-round joins the rest of the round at a random place.
                if (_shuffle) _upcoming.Insert(Random.Shared.Next(_upcoming.Count + 1), t);
            }
        }
        Raise();
    }

    /// <summary>Fills in a track's details; a null argument keeps what the track has.</summary>
    public void UpdateTrack(Track track, string? title, string? artist, double? durationSec)
    {
        lock (_gate)
        {
            if (title is not null) track.Title = title;
            if (artist is not null) track.Artist = artist;
            if (durationSec is not null) track.DurationSec = durationSec;
        }
        Raise();
    }

    /// <summary>Turning shuffle on draws a new random order of every track but the current one.</summary>
    public void SetShuffle(bool on)
    {
        lock (_gate)
        {
            _shuffle = on;
            _played.Clear();
            _upcoming.Clear();
            if (on) NewRound(first: true);
        }
        Raise();
    }

    public void SetRepeatMode(RepeatMode mode)
    {
        lock (_gate) _repeatMode = mode;
        Raise();
    }

    /// <summary>Off → All → One → Off.</summary>
    public void CycleRepeatMode()
    {
        lock (_gate)
            _repeatMode = _repeatMode switch
            {
                RepeatMode.Off => RepeatMode.All,
                RepeatMode.All => RepeatMode.One,
                _ => RepeatMode.Off,
            };
        Raise();
    }

    /// <summary>
    /// Moves the track at <paramref name="from"/> into the gap <paramref name="toGap"/>, counted
    /// before the move (gap 0 is before the first track, gap Count after the last). The current
    /// track stays current.
    /// </summary>
    public void Reorder(int from, int toGap)
    {
        lock (_gate)
        {
            if (from < 0 || from >= _tracks.Count) return;
            int to = Math.Clamp(toGap > from ? toGap - 1 : toGap, 0, _tracks.Count - 1);
            if (to == from) return;
            Track t = _tracks[from];
            _tracks.RemoveAt(from);
            _tracks.Insert(to, t);
            if (_current == from) _current = to;
            else if (from < _current && to >= _current) _current--;
            else if (from > _current && to <= _current) _current++;
        }
        Raise();
    }

    /// <summary>
    /// Removes the track at <paramref name="index"/>. The current track stays current; when it is
    /// the one removed, the track that followed it becomes the next one.
    /// </summary>
    public void RemoveAt(int index)
    {
        lock (_gate)
        {
            if (index < 0 || index >= _tracks.Count) return;
            Track t = _tracks[index];
            _tracks.RemoveAt(index);
            _upcoming.RemoveAll(x => ReferenceEquals(x, t));
            _played.RemoveAll(x => ReferenceEquals(x, t));
            if (index < _current) _current--;
            else if (index == _current) _current = _shuffle ? -1 : index - 1;
        }
        Raise();
    }

    public void Clear()
    {
        lock (_gate)
        {
            _tracks.Clear();
            _upcoming.Clear();
            _played.Clear();
            _current = -1;
        }
        Raise();
    }

    public void Rename(string name)
    {
        lock (_gate) Name = name;
        Raise();
    }

    public static Playlist FromDto(PlaylistDto dto)
    {
        Playlist pl = new(dto.Id, dto.Name, dto.RepeatMode);
        pl._tracks.AddRange(dto.Tracks);
        pl._shuffle = dto.Shuffle;
        if (dto.Shuffle) pl.NewRound(first: true);
        return pl;
    }

    public PlaylistDto ToDto()
    {
        lock (_gate)
            return new PlaylistDto
            {
                Id = Id,
                Name = Name,
                Tracks = [.. _tracks],
                Shuffle = _shuffle,
                RepeatMode = _repeatMode,
            };
    }

    /// <summary>
    /// Index of the track an advance would move to, or -1 for none. Repeat One only holds an
    /// automatic advance on the current track; any repeat mode wraps at the end of the list.
    /// </summary>
    private int PeekIndex(bool fromUser)
    {
        if (_tracks.Count == 0) return -1;
        if (!fromUser && _repeatMode == RepeatMode.One && _current >= 0) return _current;
        if (_shuffle)
        {
            // A finished round starts a new one only while repeat is on.
            if (_upcoming.Count == 0 && _repeatMode != RepeatMode.Off) NewRound();
            return _upcoming.Count > 0 ? _tracks.IndexOf(_upcoming[0]) : -1;
        }
        int i = _current + 1;
        if (i < _tracks.Count) return i;
        return _repeatMode == RepeatMode.Off ? -1 : 0;
    }

    /// <summary>Makes <paramref name="index"/> current, keeping the shuffle round and history in step.</summary>
    private void MoveTo(int index)
    {
        if (_shuffle)
        {
            Track t = _tracks[index];
            _upcoming.RemoveAll(x => ReferenceEquals(x, t));
            if (CurrentTrack is { } cur && index != _current) _played.Add(cur);
        }
        _current = index;
    }

    /// <summary>
    /// Draws a random order for a round. The first round leaves out the current track, which
    /// counts as played; a later round holds every track but never starts with the current one.
    /// </summary>
    private void NewRound(bool first = false)
    {
        _upcoming.Clear();
        Track? cur = CurrentTrack;
        _upcoming.AddRange(first ? _tracks.Where(t => !ReferenceEquals(t, cur)) : _tracks);
        Span<Track> order = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_upcoming);
        Random.Shared.Shuffle(order);
        if (order.Length > 1 && ReferenceEquals(order[0], cur))
            (order[0], order[^1]) = (order[^1], order[0]);
    }

    private void Raise() => Changed?.Invoke(Snapshot);
}

/// <summary>A playlist's state at one moment, for drawing it.</summary>
public sealed class PlaylistSnapshot
{
    public required IReadOnlyList<Track> Tracks { get; init; }
    /// <summary>The track an automatic advance would play next, or null.</summary>
    public Track? NextTrack { get; init; }
    public bool Shuffle { get; init; }
    public RepeatMode RepeatMode { get; init; }
}

/// <summary>One playlist as playlists.json keeps it.</summary>
public sealed class PlaylistDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<Track> Tracks { get; set; } = [];
    public bool Shuffle { get; set; }
    public RepeatMode RepeatMode { get; set; }
}
