/*
 * Exercises the program's file handling end to end: importing WAV, MP3 and session files,
 * exporting every listed format, inserting audio from a file, saving and reopening sessions,
 * rejecting damaged input, and autosave. Each test builds its window through Harness, reaches
 * private members by name, and checks the results as decoded bytes, track snapshots or the output
 * of ffmpeg and ffprobe, which must be on the path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using static Harness;

public class FileTests
{
    /// <summary>
    /// Returns only what the tool wrote to standard output, which is read to the end before waiting
    /// for the process to exit.
    /// </summary>
    static string Run(string program, string arguments)
    {
        var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process process = Process.Start(start))
        {
            string output = process.StandardOutput.ReadToEnd(); process.WaitForExit();
            return output;
        }
    }

    [Fact]
    public void AWavAndAnMp3OpenAsTheSessionsAudio()
    {
        byte[] tone = Tone(1, 10000);
        string wav = Wav(tone), mp3 = Path.ChangeExtension(wav, ".mp3");
        Run("ffmpeg", "-loglevel error -i \"" + wav + "\" \"" + mp3 + "\"");
        App app = Window(null);
        Call(app, "ImportFile", wav);
        Assert.Equal(tone, Wave(app).Data);
        Assert.Contains("take.wav", app.Text);
        Set(app, "dirty", false);
        Call(app, "ImportFile", mp3);
        // A decoded MP3 may carry extra samples from encoder padding, so up to 8820 more bytes
        // (0.1 s at 44.1 kHz 16-bit mono) are allowed beyond the 88200 written.
        Assert.InRange(Wave(app).Data.Length, tone.Length, tone.Length + 8820);
    }

    [Fact]
    public void ExportWritesEachFormatAtTheSessionsLength()
    {
        byte[] tone = Tone(1, 10000);
        string folder = Folder();
        foreach (string extension in AudioCodec.Extensions)
        {
            string path = Path.Combine(folder, "mix" + extension);
            AudioCodec.Export(path, tone, null);
            // ffprobe prints channels, sample_rate and duration as plain key=value lines, which
            // the checks below search.
            string probe = Run("ffprobe", "-v error -show_entries stream=channels,sample_rate:format=duration -of default=nw=1 \"" + path + "\"");
            Assert.Contains("channels=1", probe);
            // Opus is left out of the rate check because that format carries audio at 48 kHz.
            if (extension != ".opus") Assert.Contains("sample_rate=44100", probe);
            // Substring(9) drops the "duration=" prefix, and the invariant culture reads ffprobe's
            // dot as the decimal point on any locale.
            double duration = double.Parse(probe.Split('\n').First(l => l.StartsWith("duration=")).Substring(9), System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(duration, 0.99, 1.1);
        }
        // The WAV export must decode back to exactly the bytes written.
        Assert.Equal(tone, AudioCodec.Decode(Path.Combine(folder, "mix.wav"), null));
    }

    [Fact]
    public void AFileWithNoAudioFailsWithTheConvertersError()
    {
        string text = Path.Combine(Folder(), "empty.wav");
        File.WriteAllText(text, "not audio");
        var error = Assert.Throws<IOException>(() => AudioImport.Load(text, null));
        Assert.StartsWith("Не удалось преобразовать аудио.", error.Message);
    }

    [Fact]
    public void InsertAndReplaceFromAFileGoThroughTheCursorAndSelection()
    {
        // The two-second tone is 176400 bytes and the half-second phrase is 44100 bytes; the
        // offsets passed below are in bytes, so 88200 is the one-second point.
        byte[] tone = Tone(2, 10000), phrase = Tone(0.5, 20000);
        string wav = Wav(phrase);
        App app = Window(tone);
        Wave wave = Wave(app);
        Call(app, "InsertAudioFileAt", wav, 88200, 88200, false);
        Assert.Equal(tone.Length + phrase.Length, wave.Data.Length);
        // Replacing 0 to 88200 after the first insert gives 220500 − 88200 + 44100 = 176400 bytes.
        Call(app, "InsertAudioFileAt", wav, 0, 88200, false);
        Assert.Equal(tone.Length + 2 * phrase.Length - 88200, wave.Data.Length);
        Call(app, "Undo"); Call(app, "Undo");
        Assert.Equal(tone, wave.Data);
    }

    [Fact]
    public void ASavedSessionOpensAgainWithItsTracksClipsAndView()
    {
        string path = Path.Combine(Folder(), "Глава.arec");
        App app = Window(Tone(3, 10000));
        Wave first = Wave(app);
        // Selection, tail, marker, a second track with a named clip, hall, gain, mute, start, zoom
        // and offset all get values so that each can be compared after reopening.
        first.A = 1; first.B = 2;
        Call(app, "MoveTail", 0.5);
        first.Markers.Add(0.25);
        Call(app, "AddTrack");
        Call(app, "PlaceClipAudio", Tone(1, 5000), "Фраза", 4.0);
        var tracks = Get<System.Collections.Generic.List<EditorTrack>>(app, "tracks");
        tracks[1].Hall.Wet = 0.3; tracks[1].GainDb = -3; tracks[1].Muted = true; tracks[0].Start = 1.5;
        Wave(app).Zoom = 2; Wave(app).Offset = 1;
        Call(app, "SaveProjectTo", path);
        TrackState[] saved = (TrackState[])Call(app, "SnapshotTracks");

        App other = Window(null);
        Call(other, "ImportFile", path);
        TrackState[] loaded = (TrackState[])Call(other, "SnapshotTracks");
        Assert.Equal(2, loaded.Length);
        for (int i = 0; i < 2; i++)
        {
            Assert.Equal(saved[i].Name, loaded[i].Name); Assert.Equal(saved[i].Audio, loaded[i].Audio);
            Assert.Equal(saved[i].Start, loaded[i].Start); Assert.Equal(saved[i].GainDb, loaded[i].GainDb);
            Assert.Equal(saved[i].Muted, loaded[i].Muted); Assert.Equal(saved[i].Hall.Wet, loaded[i].Hall.Wet);
            Assert.Equal(saved[i].Markers, loaded[i].Markers); Assert.Equal(saved[i].A, loaded[i].A);
        }
        Assert.Equal(saved[0].Layer.Destination, loaded[0].Layer.Destination);
        Assert.Equal("Фраза", loaded[1].Clips.Single().Name);
        Assert.Same(Get<System.Collections.Generic.List<EditorTrack>>(other, "tracks")[1].Wave, Wave(other));
        Assert.Equal(2, Wave(other).Zoom);
        // The reopened view may split its position differently between Offset and TimeOrigin, so
        // only their sum is compared, to six decimals.
        Assert.Equal(Wave(app).Offset + Wave(app).TimeOrigin, Wave(other).Offset + Wave(other).TimeOrigin, 6);
    }

    [Fact]
    public void ATruncatedProjectFailsInRussianAndLeavesTheSessionAlone()
    {
        string path = Path.Combine(Folder(), "Глава.arec");
        SessionProject.Save(path, new[] { new TrackState { Name = "Дорожка 1", Audio = Tone(1, 1000) } }, 0, 1, 0);
        byte[] whole = File.ReadAllBytes(path);
        File.WriteAllBytes(path, whole.Take(whole.Length / 2).ToArray());
        // A file cut to half its length must fail with a message that names AudioREC and contains
        // a Cyrillic letter.
        var error = Assert.Throws<InvalidDataException>(() => SessionProject.Load(path, new TailSources()));
        Assert.Contains("AudioREC", error.Message);
        Assert.Matches("[А-я]", error.Message);
        // A full-length copy with the low bit of one byte flipped a third of the way in must also
        // fail, so loading checks content and not only length.
        File.WriteAllBytes(path, whole.Select((b, i) => i == whole.Length / 3 ? (byte)(b ^ 1) : b).ToArray());
        Assert.Throws<InvalidDataException>(() => SessionProject.Load(path, new TailSources()));
    }

    [Fact]
    public void AutosaveWritesAWavAndAProjectToTheDesktopFolder()
    {
        App app = Window(Tone(1, 10000));
        Set(app, "dirty", true);
        Call(app, "StartAutoSave");
        string wav = Get<string>(app, "autoPath");
        Assert.StartsWith(AutoSave.DirectoryPath, wav);
        // The wait pumps the message loop for up to 20 seconds until autoBusy clears.
        Assert.True(Pump(() => !Get<bool>(app, "autoBusy"), 20000));
        Assert.Equal(Wave(app).Data, AudioCodec.Decode(wav, null));
        // The project lies beside the WAV under the same name with the .arec extension.
        Assert.Equal(Wave(app).Data, SessionProject.Load(Path.ChangeExtension(wav, ".arec"), new TailSources()).Tracks[0].Audio);
    }
}
