/*
 * The music library and show data: the playlist cursor rules (repeat, shuffle, previous, reorder
 * and removal), the playlist library and the broadcast history surviving a reload, the audio
 * folder scan and reading title and artist from a tagged MP3.
 */
using RadioEncoder.Core.Data;

namespace RadioEncoder.Core.Tests;

public class LibraryTests
{
    /// <summary>
    /// T gives each track a path and title made from the name, and each call builds a new instance,
    /// so the asserts compare tracks by reference and the shuffle check sorts on Title.
    /// </summary>
    private static Track T(string name) => new() { Path = $"/music/{name}.mp3", Title = name };

    private static Playlist List(RepeatMode mode, params Track[] tracks)
    {
        Playlist pl = new("id", "Test", mode);
        pl.Add(tracks);
        return pl;
    }

    /// <summary>
    /// A fresh playlist has no current track, so the first Advance returns the first track. With
    /// Off, once b is current, Next is null and even a user advance returns null while leaving b
    /// current.
    /// </summary>
    [Fact]
    public void Playlist_advance_stops_wraps_or_repeats_by_repeat_mode()
    {
        Track a = T("a"), b = T("b");
        Playlist off = List(RepeatMode.Off, a, b);
        Assert.Same(a, off.Advance(fromUser: false));
        Assert.Same(b, off.Next);
        Assert.Same(b, off.Advance(fromUser: false));
        Assert.Null(off.Next);
        Assert.Null(off.Advance(fromUser: true));
        Assert.Same(b, off.Current);

        // Switching to All from the last track makes Next wrap to the first track without moving
        // the cursor.
        off.SetRepeatMode(RepeatMode.All);
        Assert.Same(a, off.Next);
        Assert.Same(a, off.Advance(fromUser: false));

        Playlist one = List(RepeatMode.One, a, b);
        // JumpTo(0) makes a current, so One has a track to repeat: an automatic advance returns a
        // again, but a user advance moves on to b.
        one.JumpTo(0);
        Assert.Same(a, one.Next);
        Assert.Same(a, one.Advance(fromUser: false));
        Assert.Same(b, one.Advance(fromUser: true));
        Assert.Equal(1, one.CurrentIndex);

        // From One, cycling goes to Off and then to All.
        one.CycleRepeatMode();
        Assert.Equal(RepeatMode.Off, one.Snapshot.RepeatMode);
        one.CycleRepeatMode();
        Assert.Equal(RepeatMode.All, one.Snapshot.RepeatMode);
    }

    /// <summary>
    /// Six tracks with repeat All give three full rounds. Each round's six results must all be
    /// distinct by reference. Next must predict exactly what Advance returns, including across a
    /// round boundary, where the next shuffle order is drawn.
    /// </summary>
    [Fact]
    public void Shuffle_plays_every_track_once_before_any_repeat()
    {
        Track[] tracks = Enumerable.Range(0, 6).Select(i => T("t" + i)).ToArray();
        Playlist pl = List(RepeatMode.All, tracks);
        pl.SetShuffle(true);
        for (int round = 0; round < 3; round++)
        {
            List<Track> played = [];
            for (int i = 0; i < tracks.Length; i++)
            {
                Track? next = pl.Next;
                Track? got = pl.Advance(fromUser: false);
                Assert.Same(next, got);
                played.Add(got!);
            }
            Assert.Equal(tracks.Length, played.Distinct(ReferenceEqualityComparer.Instance).Count());
        }

        // Turned on mid-play, the current track counts as played; with repeat off the round ends.
        Playlist once = List(RepeatMode.Off, tracks);
        // With index 2 current before shuffle is turned on, only the other five tracks remain. The
        // loop stops when Advance returns null, and both sides are sorted by title because the
        // order is random.
        once.JumpTo(2);
        once.SetShuffle(true);
        List<Track> rest = [];
        while (once.Advance(fromUser: true) is { } t) rest.Add(t);
        Assert.Equal(tracks.Where(t => t != tracks[2]).OrderBy(t => t.Title), rest.OrderBy(t => t.Title));
    }

    [Fact]
    public void Previous_reorder_and_remove_keep_the_cursor_on_its_track()
    {
        Track a = T("a"), b = T("b"), c = T("c"), d = T("d");
        Playlist pl = List(RepeatMode.Off, a, b, c, d);
        // With no current track Previous has nothing to step back to. From index 2 it steps to b,
        // then a, then returns null at the start instead of wrapping.
        Assert.Null(pl.Previous());
        pl.JumpTo(2);
        Assert.Same(b, pl.Previous());
        Assert.Same(a, pl.Previous());
        Assert.Null(pl.Previous());

        pl.JumpTo(1);                       // b is current
        // Moving index 1 to position 4 puts b after the last track, at index 3, and the cursor
        // follows it there.
        pl.Reorder(1, 4);                   // a c d b
        Assert.Equal([a, c, d, b], pl.Tracks);
        Assert.Equal(3, pl.CurrentIndex);
        pl.Reorder(3, 0);                   // b a c d
        Assert.Equal(0, pl.CurrentIndex);
        // Moving c from index 2 to the front pushes b from 0 to 1. Moving d to index 1 then pushes
        // b to 2. The cursor shifts even when a different track moves.
        pl.Reorder(2, 0);                   // c b a d
        Assert.Same(b, pl.Current);
        pl.Reorder(3, 1);                   // c d b a
        Assert.Equal([c, d, b, a], pl.Tracks);
        Assert.Same(b, pl.Current);

        // Removing a track before the current one lowers its index. Removing one after it leaves
        // the index as it was.
        pl.RemoveAt(0);                     // d b a
        Assert.Same(b, pl.Current);
        pl.RemoveAt(2);                     // d b
        Assert.Same(b, pl.Current);
        pl.JumpTo(0);
        pl.RemoveAt(0);                     // the current one goes: what followed it plays next
        Assert.Same(b, pl.Next);
        // None of the T tracks sets DurationSec, so the total is 0.
        Assert.Equal(0, pl.TotalDuration);
    }

    /// <summary>
    /// Loading before anything is saved yields one playlist in All mode. Create trims the name and
    /// makes the new playlist active.
    /// </summary>
    [Fact]
    public void PlaylistLibrary_creates_selects_deletes_and_reloads_tracks_and_active()
    {
        string path = Path.Combine(TestData.NewDir(), "playlists.json");
        PlaylistLibrary lib = new(path);
        lib.Load();
        Playlist main = Assert.Single(lib.Playlists);
        Assert.Equal(RepeatMode.All, main.Snapshot.RepeatMode);

        Playlist evening = lib.Create("  Evening ");
        Assert.Equal("Evening", evening.Name);
        Assert.Same(evening, lib.Active);
        // An empty name is accepted. Deleting the active playlist returns the selection to main
        // and reports success.
        Playlist spare = lib.Create("");
        Assert.True(lib.Delete(spare));
        Assert.Equal(main.Id, lib.ActiveId);
        lib.Select(evening);
        Assert.Same(evening, lib.Active);

        // No save call is made between these edits and the reload below, so the test needs Add,
        // SetShuffle and SetRepeatMode to reach the file on their own.
        Track song = new() { Path = "/music/song.mp3", Title = "Song", Artist = "Band", DurationSec = 185.5 };
        evening.Add([song]);
        evening.SetShuffle(true);
        evening.SetRepeatMode(RepeatMode.One);

        PlaylistLibrary again = new(path);
        again.Load();
        Assert.Equal(2, again.Playlists.Count);
        Assert.Equal(evening.Id, again.Active.Id);
        Track back = Assert.Single(again.Active.Tracks);
        Assert.Equal((song.Path, song.Title, song.Artist, song.DurationSec), (back.Path, back.Title, back.Artist, back.DurationSec));
        Assert.True(again.Active.Snapshot.Shuffle);
        Assert.Equal(RepeatMode.One, again.Active.Snapshot.RepeatMode);

        // Deleting the inactive main succeeds. Deleting the one playlist left returns false, even
        // though deleting an active playlist succeeded earlier.
        Assert.True(again.Delete(again.Playlists.First(p => p.Id == main.Id)));
        Assert.False(again.Delete(again.Active));
        Assert.Single(again.Playlists);
    }

    /// <summary>
    /// Begin takes the station name, then the bitrate, then the station id (128 and 7 here), and
    /// leaves EndedAt null while the broadcast runs.
    /// </summary>
    [Fact]
    public void BroadcastHistory_keeps_a_touched_entry_across_reload_and_clears()
    {
        string path = Path.Combine(TestData.NewDir(), "history.json");
        BroadcastHistory history = new(path);
        history.Load();
        List<string?> changes = [];
        history.PropertyChanged += (_, e) => changes.Add(e.PropertyName);

        BroadcastEntry entry = history.Begin("Radio One", 128, 7);
        Assert.Null(entry.EndedAt);
        entry.Bytes = 1_500_000;
        entry.Reconnects = 2;
        entry.RecordingPath = "/rec/aircheck.mp3";
        entry.EndReason = "Ended";
        entry.EndedAt = entry.StartedAt.AddMinutes(30);
        // Clearing the list first shows that the Entries notice comes from Touch, which is also
        // the step the test relies on to write the edited entry out.
        changes.Clear();
        history.Touch();
        Assert.Contains("Entries", changes);

        BroadcastHistory again = new(path);
        again.Load();
        BroadcastEntry back = Assert.Single(again.Entries);
        Assert.Equal(("Radio One", 7, 128, 1_500_000L, 2), (back.Station, back.StationId, back.Bitrate, back.Bytes, back.Reconnects));
        Assert.Equal(("/rec/aircheck.mp3", "Ended"), (back.RecordingPath, back.EndReason));
        // Duration comes from StartedAt and EndedAt, which are 30 minutes apart here.
        Assert.Equal(TimeSpan.FromMinutes(30), back.Duration);

        // A null station id is allowed, and the new entry lands at index 0, ahead of the older
        // one. Clear must also reach the file, since a fresh load finds nothing.
        again.Begin("Radio Two", 64, null);
        Assert.Equal("Radio Two", again.Entries[0].Station);
        again.Clear();
        Assert.Empty(again.Entries);
        BroadcastHistory cleared = new(path);
        cleared.Load();
        Assert.Empty(cleared.Entries);
    }

    [Fact]
    public void DeviceAudioScanner_groups_audio_by_folder_skips_the_rest_and_stops_at_the_limit()
    {
        string root = TestData.NewDir();
        // Seven one-line files: mp3, FLAC in capitals, wav and m4a count as audio, while txt, jpg
        // and md do not.
        foreach (string rel in new[] { "a/song.mp3", "a/notes.txt", "a/b/deep.FLAC", "a/b/cover.jpg", "c/x.wav", "c/y.m4a", "empty/readme.md" })
        {
            string file = Path.Combine(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "x");
        }

        List<AudioFolder> folders = DeviceAudioScanner.Scan([root], 100);
        // Each folder with audio gets its own group named by its last segment: a, b, c. The nested
        // b is not merged into a, and "empty" holds no audio, so it gives no group.
        Assert.Equal(["a", "b", "c"], folders.Select(f => f.Name));
        Assert.Equal([Path.Combine(root, "a", "song.mp3")], folders[0].Files);
        Assert.Equal(2, folders[2].Files.Count);
        // The root's own scan finds all four audio files. A limit of 2 caps the total at 2 files
        // across groups.
        Assert.Equal(4, DeviceAudioScanner.ScanFolder(root).Sum(f => f.Files.Count));
        Assert.Equal(2, DeviceAudioScanner.Scan([root], 2).Sum(f => f.Files.Count));
        Assert.True(DeviceAudioScanner.IsAudio("/x/Track.MP3"));
        Assert.False(DeviceAudioScanner.IsAudio("/x/notes.txt"));
    }

    [Fact]
    public void Id3_reads_title_and_artist_and_gives_nulls_for_an_untagged_file()
    {
        // TestAudio.Mp3 writes a quarter-second file with no tag, and Read then returns nulls
        // rather than values taken from the file name.
        string path = TestAudio.Mp3(TestData.NewDir(), "tone", 0.25);
        Id3Tag untagged = Id3.Read(path);
        Assert.Null(untagged.Title);
        Assert.Null(untagged.Artist);

        Id3Tag tag = Id3.Read(TestAudio.Tag(path, "Morning Song", "The Band"));
        Assert.Equal(("Morning Song", "The Band"), (tag.Title, tag.Artist));
    }
}
