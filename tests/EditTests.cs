/*
 * Checks the AudioEdits routines and the app's edit commands on generated tones. Most checks are
 * byte offsets for 16-bit mono at 44.1 kHz: one second is 88200 bytes, and At reads sample n at
 * byte 2n. The tests keep every 220-sample ramp inside the 440 bytes that UndoHistory stores
 * beside a selection, so every edit can be restored exactly. They also check gain capping, cut and
 * paste, and the pause dialog.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static Harness;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class EditTests
{
    static short At(byte[] data, int sample) { return BitConverter.ToInt16(data, sample * 2); }

    [Fact]
    public void ReplaceSectionJoinsWithShortFadesAtBothSeams()
    {
        byte[] source = Tone(1, 10000), take = Tone(0.5, 20000);
        // Bytes 44100 to 66150 (samples 22050 to 33075) are replaced by the take. The result loses
        // those 22050 bytes and gains take.Length bytes.
        byte[] result = AudioEdits.ReplaceSection(source, 44100, 66150, take);
        Assert.Equal(source.Length - 22050 + take.Length, result.Length);
        // Both sides of each seam are silent; 221 samples away from it all is as it was.
        Assert.Equal(0, At(result, 22049)); Assert.Equal(0, At(result, 22050));
        // The take adds 22050 samples, so the second seam sits at sample 44100. The samples on
        // both sides of it are zeroed.
        Assert.Equal(0, At(result, 22050 + 22050 - 1)); Assert.Equal(0, At(result, 22050 + 22050));
        // The ramps cover 220 samples, so the 221st sample on either side of a seam keeps its
        // value. Source sample 33075 lands on result sample 44100, just after the second seam.
        Assert.Equal(At(source, 22050 - 221), At(result, 22050 - 221));
        Assert.Equal(At(take, 221), At(result, 22050 + 221));
        Assert.Equal(At(source, 33075 + 221), At(result, 44100 + 221));
    }

    [Fact]
    public void EveryFlatEditIsUndoneByteForByte()
    {
        byte[] audio = Tone(3, 12000);
        App app = Window(audio);
        Wave wave = Wave(app);
        Action select = () => { wave.A = 1; wave.B = 1.5; };
        // Each edit uses the 1 to 1.5 s selection (bytes 88200 to 132300) or the 2 s cursor. An
        // edit may push more than one history step, so the loop below undoes until the step count
        // is back where it was.
        var edits = new Action[] {
            () => { select(); Call(app, "TransferSelection", true); wave.A = wave.B = 0.25; Call(app, "PasteAudio"); },
            () => { select(); Call(app, "Delete"); },
            () => { select(); Call(app, "Silence"); },
            () => { wave.A = wave.B = 2; Call(app, "InsertPauseAtCursor", 0.5); },
            () => { select(); Call(app, "ApplySelectionGain", 88200, 132300, -6.0); },
        };
        foreach (Action edit in edits)
        {
            byte[] before = wave.Data;
            int steps = Get<UndoHistory>(app, "history").Count;
            edit();
            // Every edit must change the audio; otherwise the undo check that follows would prove
            // nothing.
            Assert.NotEqual(before, wave.Data);
            while (Get<UndoHistory>(app, "history").Count > steps) Call(app, "Undo");
            Assert.Equal(before, wave.Data);
        }
        Assert.Equal(audio, wave.Data);
    }

    [Fact]
    public void CutRemovesTheSelectionAndPasteBringsItBack()
    {
        byte[] audio = Tone(2, 12000);
        App app = Window(audio);
        Wave wave = Wave(app);
        wave.A = 0.5; wave.B = 1;
        Call(app, "TransferSelection", true);
        // Cutting 0.5 to 1 s removes 44100 bytes and leaves the cursor at 0.5 s, so the paste puts
        // the audio back there. Sample 30000 (byte 60000) lies inside the pasted part, far from
        // both seams.
        Assert.Equal(audio.Length - 44100, wave.Data.Length);
        Assert.Equal(0.5, wave.A);
        Call(app, "PasteAudio");
        Assert.Equal(audio.Length, wave.Data.Length);
        Assert.Equal(At(audio, 30000), At(wave.Data, 30000));
    }

    [Fact]
    public void ARampPastFiveMillisecondsWouldBreakUndo()
    {
        // UndoHistory keeps 440 bytes beside the selection: what the edits change must stay there.
        byte[] audio = Tone(1, 12000);
        var history = new UndoHistory(Folder(), 1 << 30);
        byte[] silenced = (byte[])audio.Clone();
        Array.Clear(silenced, 20000, 20000);
        // FadeOut at 20000 touches bytes 19560 to 19999, and FadeIn at 40000 touches bytes 40000
        // to 40439. Both stay within the 440 bytes kept beside the selection.
        AudioEdits.FadeOut(silenced, 20000); AudioEdits.FadeIn(silenced, 40000);
        history.Push(audio, silenced, 20000 / 88200.0, 40000 / 88200.0, 0);
        Assert.Equal(audio, history.Restore(silenced));
        byte[] amplified = (byte[])audio.Clone();
        // Amplify ramps inside the range 20000 to 40000, so it changes no byte outside it.
        AudioEdits.Amplify(amplified, 20000, 40000, 5);
        history.Push(audio, amplified, 20000 / 88200.0, 40000 / 88200.0, 0);
        Assert.Equal(audio, history.Restore(amplified));
        history.Dispose();
    }

    [Fact]
    public void GainIsCappedAtTheHeadroom()
    {
        byte[] quiet = Tone(0.1, 16384);
        // The asserted range fits a peak of 16384: 20·log10(32767/16384) is about 6.0203, floored
        // to 6.02 dB, which is far below the 24 dB requested.
        double safe = AudioEdits.SafeGainDb(quiet, 0, quiet.Length, 24);
        Assert.InRange(safe, 5.9, 6.03);
        AudioEdits.Amplify(quiet, 0, quiet.Length, safe);
        Assert.True(quiet.Length / 2 > 0 && Enumerable.Range(0, quiet.Length / 2).Max(i => Math.Abs((int)At(quiet, i))) <= 32767);
        // A cut is returned unchanged. A full-scale peak of 32767 leaves 0 dB of headroom, so a
        // boost becomes 0. All-zero data has no peak and keeps the requested 6 dB.
        Assert.Equal(-10, AudioEdits.SafeGainDb(quiet, 0, quiet.Length, -10));
        Assert.Equal(0, AudioEdits.SafeGainDb(Tone(0.1, 32767), 0, 8820, 6));
        Assert.Equal(6, AudioEdits.SafeGainDb(new byte[100], 0, 100, 6));
    }

    [Fact]
    public void AmplifyChangesOnlyTheSelectionWithSmoothEdges()
    {
        byte[] audio = Tone(1, 8000), louder = (byte[])audio.Clone();
        AudioEdits.Amplify(louder, 20000, 60000, 6);
        Assert.Equal(audio.Take(20000), louder.Take(20000));
        Assert.Equal(audio.Skip(60000), louder.Skip(60000));
        // Sample 10000 is byte 20000, the first sample of the range. There the ramp is 0, so the
        // gain has no effect.
        Assert.Equal(At(audio, 10000), At(louder, 10000));
        int middle = 20000;
        // Sample 20000 (byte 40000) sits mid-range, past both ramps, so it gets the full factor
        // 10^(6/20), about 1.9953. The bounds allow ±1 for rounding.
        Assert.InRange(Math.Abs((int)At(louder, middle)), Math.Abs(At(audio, middle)) * 1.99 - 1, Math.Abs(At(audio, middle)) * 1.996 + 1);
    }

    [Fact]
    public void APauseOfTheTypedLengthGoesInAtTheCursor()
    {
        App app = Window(Tone(1, 8000));
        Wave wave = Wave(app);
        wave.A = wave.B = 0.5;
        var result = Answer(() => { using (var dialog = new PauseDialog()) return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.Seconds : -1; },
            dialog => {
                var box = (System.Windows.Forms.TextBox)Find(dialog, c => c is System.Windows.Forms.TextBox);
                // "700" is refused and keeps the dialog open, while "1,5" is read as 1.5 seconds.
                box.Text = "700"; Click(dialog, "Вставить паузу");
                Assert.True(dialog.Visible);
                box.Text = "1,5"; Click(dialog, "Вставить паузу");
            });
        Assert.Equal(1.5, result);
        Call(app, "InsertPauseAtCursor", result);
        // A 1.5-second pause adds 132300 bytes to the 88200 bytes of a one-second tone. The cursor
        // is at sample 22050, so sample 52050 falls inside the silence.
        Assert.Equal(88200 + 132300, wave.Data.Length);
        Assert.Equal(0, At(wave.Data, 22050 + 30000));
    }
}
