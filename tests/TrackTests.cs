/*
 * Tests the multi-track editor: track cards in the viewport, moving tracks and clips, gain, tails,
 * markers, hall on a selection, and zoom and scroll shared by all tracks. Edits go through the
 * window's private methods and are checked on wave bytes, snapshots and the mixer, with undo
 * expected to restore each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Harness;

public class TrackTests
{
    static List<EditorTrack> Tracks(App app) { return Get<List<EditorTrack>>(app, "tracks"); }

    [Fact]
    public void TracksAreAddedBelowAndARemovedTrackComesBackWithUndo()
    {
        App app = Window(Harness.Tone(1, 5000));
        // The window is shown so that layout has run and card positions and sizes can be checked.
        app.Show();
        TrackViewport viewport = Get<TrackViewport>(app, "trackViewport");
        for (int i = 0; i < 3; i++) Call(app, "AddTrack");
        List<EditorTrack> tracks = Tracks(app);
        Assert.Equal(4, tracks.Count);
        // The viewport's first control is not a card; the cards follow it in track order, each
        // filling the width left beside that control.
        Assert.Equal(tracks.Select(t => t.Card), viewport.Controls.Cast<Control>().Skip(1));
        Assert.True(tracks[1].Card.Top > tracks[0].Card.Bottom);
        Assert.Equal(viewport.ClientSize.Width - viewport.Controls[0].Width, tracks[0].Card.Width);
        // More cards than fit: the newest is scrolled into view.
        Assert.True(tracks[0].Card.Top < 0);
        Assert.InRange(tracks[3].Card.Bottom, 0, viewport.ClientSize.Height);
        // Undoing the removal must bring back the track's audio, not only its card.
        Call(app, "RemoveTrack", tracks[0]);
        Assert.Equal(3, Tracks(app).Count);
        Call(app, "Undo");
        Assert.Equal(4, Tracks(app).Count);
        Assert.Equal(Harness.Tone(1, 5000), Tracks(app)[0].Wave.Data);
        Set(app, "dirty", false);
        app.Close();
    }

    [Fact]
    public void AMovedTrackAndItsGainAreHeardInTheMixAndUndone()
    {
        App app = Window(Harness.Tone(4.4, 5000));
        EditorTrack track = Tracks(app)[0];
        Call(app, "MoveTrack", track, 0.5);
        TrackState[] state = (TrackState[])Call(app, "SnapshotTracks");
        byte[] mix = TrackMixer.Render(state, 0, -1);
        // 4.4 s is 388080 bytes, and moving the track to 0.5 s puts 44100 bytes of silence before
        // it in the mix.
        Assert.Equal(388080 + 44100, mix.Length);
        Assert.True(mix.Take(44100).All(b => b == 0));
        track.GainBox.Value = -6;
        Assert.Equal(-6, track.GainDb);
        Call(app, "Undo"); Call(app, "Undo");
        Assert.Equal(0, track.Start); Assert.Equal(0, track.GainDb);
    }

    [Fact]
    public void SplitMoveTrimAndFadeAClip()
    {
        byte[] audio = Harness.Tone(2, 5000);
        App app = Window(audio);
        Wave wave = Wave(app);
        wave.A = wave.B = 1;
        Call(app, "SplitClipAtCursor");
        EditorTrack track = Tracks(app)[0];
        Assert.Equal(2, track.Clips.Length);
        Assert.Equal(audio, wave.Data);
        // Moving the second clip from 1 s to 1.5 s opens a 0.5 s gap, 44100 more bytes.
        Call(app, "MoveClip", track, 1, 1.5);
        Assert.Equal(audio.Length + 44100, wave.Data.Length);
        AudioClip trimmed = ClipAudio.Shape(ClipAudio.Shape(track.Clips[0], 2, 0.25), 0, 0.1);
        Call(app, "ApplyClipShape", track, 0, trimmed);
        Assert.Equal(0.25, track.Clips[0].At);
        // The reshaped first clip starts at 0.25 s, so its first 22050 bytes plus one sample are
        // silent, and sound is present by 8820 bytes (0.1 s) after that.
        Assert.True(wave.Data.Take(22050 + 2).All(b => b == 0));
        Assert.Contains(wave.Data.Skip(22050 + 8820).Take(100), b => b != 0);
        Call(app, "ApplyClipGain", track, 1, -6.0);
        // Four undos reverse gain, shape, move and split, leaving no clips and the original bytes.
        for (int i = 0; i < 4; i++) Call(app, "Undo");
        Assert.Null(track.Clips);
        Assert.Equal(audio, wave.Data);
    }

    [Fact]
    public void ATakeMovesWithItsTailAndTheMoveIsUndone()
    {
        byte[] audio = Harness.Tone(3, 5000);
        App app = Window(audio);
        Wave wave = Wave(app);
        wave.A = 2; wave.B = 3;
        // With 2 to 3 s selected, moving the tail to 1 s removes the second before it (264600 −
        // 88200 bytes), and the seam lies at 1 s.
        Call(app, "MoveTail", 1.0);
        Assert.Equal(audio.Length - 88200, wave.Data.Length);
        Assert.Equal(1.0, wave.TailSeam);
        Assert.Equal(audio.Skip(176400 + 440).Take(1000), wave.Data.Skip(88200 + 440).Take(1000));
        // Moving it to 1.5 s instead leaves the wave only 44100 bytes shorter than the original.
        Call(app, "MoveTail", 1.5);
        Assert.Equal(audio.Length - 44100, wave.Data.Length);
        Call(app, "Undo"); Call(app, "Undo");
        Assert.Equal(audio, wave.Data);
    }

    [Fact]
    public void ARightClickInTheTopStripTogglesAMarker()
    {
        App app = Window(Harness.Tone(2, 5000));
        Wave wave = Wave(app);
        wave.Size = new System.Drawing.Size(800, 200);
        Call(app, "ToggleMarkerAt", new System.Drawing.Point(400, 40));
        Assert.InRange(wave.Markers.Single(), 0.01, wave.Duration);
        // A click two pixels away hits the same marker and removes it; a click at y 120 is below
        // the strip and adds none.
        Call(app, "ToggleMarkerAt", new System.Drawing.Point(402, 40));
        Assert.Empty(wave.Markers);
        Call(app, "ToggleMarkerAt", new System.Drawing.Point(400, 120));
        Assert.Empty(wave.Markers);
    }

    [Fact]
    public void AHallOnTheSelectionChangesOnlyItAndIsUndone()
    {
        byte[] audio = Harness.Tone(2, 8000);
        App app = Window(audio);
        Wave wave = Wave(app);
        wave.A = 0.5; wave.B = 1;
        Call(app, "ApplyRoomToSelection", 44100, 88200, new RoomSettings { Wet = 0.5, Decay = 2 }, true);
        Assert.Equal(audio.Take(44100), wave.Data.Take(44100));
        // Bytes after the selection stay equal even with a two-second decay, so the hall stays
        // inside the selection, while the middle from 50000 to 80000 must change.
        Assert.Equal(audio.Skip(88200), wave.Data.Skip(88200));
        Assert.NotEqual(audio.Skip(50000).Take(30000), wave.Data.Skip(50000).Take(30000));
        Call(app, "Undo");
        Assert.Equal(audio, wave.Data);
    }

    [Fact]
    public void ZoomAndTheTimelineBarMoveEveryTrackTogether()
    {
        App app = Window(Harness.Tone(10, 5000));
        Call(app, "AddTrack");
        List<EditorTrack> tracks = Tracks(app);
        tracks[1].Wave.Data = Harness.Tone(4, 5000);
        Call(app, "MoveTrack", tracks[1], 2.0);
        Wave(app).ZoomCentered(4);
        Assert.All(tracks, t => Assert.Equal(4, t.Wave.Zoom));
        DarkTrackScroll bar = Get<DarkTrackScroll>(app, "trackScroll");
        // Maximum − LargeChange + 1 is the highest value a user can scroll a WinForms bar to, and
        // it must put the view at its furthest offset.
        Call(bar, "OnScroll", new ScrollEventArgs(ScrollEventType.EndScroll, bar.Maximum - bar.LargeChange + 1));
        Assert.Equal(Wave(app).MaxViewOffset, Wave(app).Offset, 6);
        // Tracks are compared by absolute position, Offset plus TimeOrigin, because the moved
        // track's wave may count from a different origin.
        Assert.All(tracks, t => Assert.Equal(Wave(app).Offset + Wave(app).TimeOrigin, t.Wave.Offset + t.Wave.TimeOrigin, 6));
        Call(app, "FitSession");
        Assert.All(tracks, t => Assert.Equal(1, t.Wave.Zoom));
    }
}
