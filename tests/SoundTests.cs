/*
 * Tests recording and playback with AUDIOREC_MICROPHONE and AUDIOREC_SPEAKER pointed at files, so
 * a take's bytes come from a known PCM file and played audio can be read back. Both are
 * process-wide environment variables and stay set for later tests until cleared.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static Harness;

public class SoundTests
{
    static string Microphone(byte[] pcm)
    {
        string path = Path.Combine(Folder(), "phrase.pcm");
        File.WriteAllBytes(path, pcm);
        Environment.SetEnvironmentVariable("AUDIOREC_MICROPHONE", path);
        return path;
    }

    /// <summary>
    /// Starts recording and pumps the message loop for up to 10 seconds until the recorder reports
    /// at least the given number of bytes.
    /// </summary>
    static void RecordFor(App app, int bytes)
    {
        Call(app, "Record");
        Recorder recorder = Get<Recorder>(app, "recorder");
        Assert.True(Pump(() => recorder.ReceivedBytes >= bytes, 10000));
    }

    [Fact]
    public void RecordingKeepsTheTakeAndASecondOneContinuesAfterIt()
    {
        byte[] phrase = Tone(0.5, 9000);
        Microphone(phrase);
        App app = Window(null);
        Wave wave = Wave(app);
        // 44100 bytes is the whole half-second phrase.
        RecordFor(app, 44100);
        // Live peaks may not be there yet when the bytes have arrived, so one more second is
        // allowed for them.
        Assert.True(wave.LivePeaks != null || Pump(() => wave.LivePeaks != null, 1000));
        Call(app, "Stop");
        Assert.Equal(phrase, wave.Data.Take(phrase.Length));
        int first = wave.Data.Length;
        // Stop leaves the take selected; a click on the wave clears that, and the next take is
        // added at the end.
        wave.A = wave.B = 0;
        RecordFor(app, 8820);
        Call(app, "Stop");
        Assert.True(wave.Data.Length > first);
        Assert.Equal(phrase, wave.Data.Take(phrase.Length));
    }

    [Fact]
    public void RecordingOverASelectionReplacesOnlyItAndEscapeDiscardsATake()
    {
        byte[] audio = Tone(2, 5000);
        Microphone(Tone(3, 20000));
        App app = Window(audio);
        Wave wave = Wave(app);
        wave.A = 0.5; wave.B = 1;
        RecordFor(app, 88200);
        Call(app, "StopRecording", false);
        // The selection from 0.5 to 1 s is 44100 bytes, so adding it back to the growth in length
        // gives the size of the take.
        int take = wave.Data.Length - audio.Length + 44100;
        Assert.True(take >= 88200);
        // 440 bytes (5 ms) on each side of both seams are left out of the comparison; only the
        // audio clear of them must be unchanged.
        Assert.Equal(audio.Take(44100 - 440), wave.Data.Take(44100 - 440));
        Assert.Equal(audio.Skip(88200 + 440), wave.Data.Skip(44100 + take + 440));
        byte[] kept = wave.Data;
        wave.A = wave.B = 0;
        RecordFor(app, 8820);
        Call(app, "CancelRecording");
        // Cancelling leaves the very same array in place.
        Assert.Same(kept, wave.Data);
    }

    [Fact]
    public void AMicrophoneThatCantBeReadIsRefused()
    {
        Environment.SetEnvironmentVariable("AUDIOREC_MICROPHONE", Path.Combine(Folder(), "missing.pcm"));
        App app = Window(Tone(1, 5000));
        byte[] before = Wave(app).Data;
        var error = Assert.Throws<IOException>(() => Call(app, "Record"));
        Assert.StartsWith("Не удалось открыть микрофон", error.Message);
        Assert.Null(Get<Recorder>(app, "recorder"));
        Assert.Same(before, Wave(app).Data);
        Environment.SetEnvironmentVariable("AUDIOREC_MICROPHONE", null);
    }

    [Fact]
    public void PlayingTheSelectionSendsItToTheSpeakerWithAMovingPlayhead()
    {
        string speaker = Path.Combine(Folder(), "speaker.pcm");
        Environment.SetEnvironmentVariable("AUDIOREC_SPEAKER", speaker);
        byte[] audio = Tone(2, 5000);
        App app = Window(audio);
        Wave wave = Wave(app);
        wave.A = 0.5; wave.B = 1;
        Call(app, "Play");
        Assert.True(Pump(() => wave.Playhead > 0.6, 5000));
        Assert.True(Pump(() => Get<Playback>(app, "player") == null, 5000));
        // The speaker file must begin with the selection, bytes 44100 to 88200 of the wave.
        Assert.Equal(audio.Skip(44100).Take(44100), File.ReadAllBytes(speaker).Take(44100));
        Environment.SetEnvironmentVariable("AUDIOREC_SPEAKER", null);
    }
}
