/*
 * Drives the program's dialogs end to end through the Harness helpers. Most tests open a dialog
 * from the app window or directly, then answer it by setting boxes and clicking buttons by their
 * caption. They then check the audio, the returned path or the window state. Audio is 16-bit mono
 * at 44.1 kHz, so one second is 88200 bytes and a selection in seconds maps to byte offsets, for
 * example 0.5 s to 44100. Two tests pass audio in or out through files named by environment
 * variables and clear those variables at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MyApp;
using Xunit;
using static Harness;

public class DialogTests
{
    /// <summary>
    /// The predicate counts index down for each TextBox it is asked about, so it matches the
    /// index-th text box in Find's search order. Index 0 is the first.
    /// </summary>
    static TextBox Box(Form dialog, int index) { return (TextBox)Find(dialog, c => c is TextBox && index-- == 0); }

    [Fact]
    public void TheHallDialogRefusesAnAmountOutOfRangeAndCancelChangesNothing()
    {
        byte[] audio = Tone(2, 8000);
        App app = Window(audio);
        Wave wave = Wave(app);
        wave.A = 0.5; wave.B = 1;
        // The first text box is the strength field. 150 is above 100, so Apply must leave the
        // dialog open.
        Answer(() => Call(app, "SetRoomEffect", true), dialog => {
            Box(dialog, 0).Text = "150"; Click(dialog, "Применить");
            Assert.True(dialog.Visible);
            Click(dialog, "Отмена");
        });
        // Same rather than Equal: a cancelled dialog must leave the very same array in place, not
        // even an equal copy.
        Assert.Same(audio, wave.Data);
        Answer(() => Call(app, "SetRoomEffect", true), dialog => { Box(dialog, 0).Text = "40"; Box(dialog, 1).Text = "1,5"; Click(dialog, "Применить"); });
        // The 0.5 to 1 s selection covers bytes 44100 to 88200. Everything from 88200 on must be
        // unchanged, while bytes 50000 to 80000 inside the selection must differ.
        Assert.Equal(audio.Skip(88200), wave.Data.Skip(88200));
        Assert.NotEqual(audio.Skip(50000).Take(30000), wave.Data.Skip(50000).Take(30000));
        Call(app, "Undo");
        Assert.Equal(audio, wave.Data);
    }

    [Fact]
    public void TheNewFolderButtonCreatesAFolderAndRefusesAnEmptyName()
    {
        string folder = Folder(), settings = Path.Combine(Folder(), "folders.txt");
        Directory.CreateDirectory(Path.Combine(folder, "Было"));
        var recent = new RecentFolders(settings);
        string chosen = Answer(() => {
            using (var files = new DarkFiles(true, Path.Combine(folder, "Глава.arec"), ".arec", recent))
                return files.ShowDialog() == DialogResult.OK ? files.SelectedPath : null;
        }, files => {
            Answer(() => Click(files, "+ Новая папка"), dialog => {
                // A single space trims to an empty name, and "Было" already exists, so the dialog
                // stays open for both. Only "Главы" is created.
                Box(dialog, 0).Text = " "; Click(dialog, "Создать"); Assert.True(dialog.Visible);
                Box(dialog, 0).Text = "Было"; Click(dialog, "Создать"); Assert.True(dialog.Visible);
                Box(dialog, 0).Text = "Главы"; Click(dialog, "Создать");
            });
            Click(files, "Сохранить");
        });
        // The new folder becomes the dialog's current folder, so the suggested name is saved
        // inside it.
        Assert.Equal(Path.Combine(folder, "Главы", "Глава.arec"), chosen);
        // A fresh RecentFolders reading the same settings file lists the new folder first, which
        // shows the choice was written to disk.
        Assert.Equal(Path.Combine(folder, "Главы"), new RecentFolders(settings).Items.First());
    }

    [Fact]
    public void SavingOverAnExistingFileAsksFirst()
    {
        string folder = Folder();
        File.WriteAllText(Path.Combine(folder, "Глава.wav"), "");
        int asked = 0;
        string chosen = Answer(() => {
            using (var files = new DarkFiles(true, Path.Combine(folder, "Глава.wav"), ".wav", new RecentFolders(Path.Combine(folder, "f.txt"))))
                return files.ShowDialog() == DialogResult.OK ? files.SelectedPath : null;
        }, files => {
            // Cancelling the overwrite prompt keeps the file dialog open. The second click asks
            // again, and confirming returns the existing path, so the prompt appears exactly
            // twice.
            Answer(() => Click(files, "Сохранить"), prompt => { asked++; Click(prompt, "Отмена"); });
            Assert.True(files.Visible);
            Answer(() => Click(files, "Сохранить"), prompt => { asked++; Click(prompt, "Сохранить"); });
        });
        Assert.Equal(2, asked);
        Assert.Equal(Path.Combine(folder, "Глава.wav"), chosen);
    }

    [Fact]
    public void ADoubleClickOnTheVolumeLineOpensTheGainDialog()
    {
        string speaker = Path.Combine(Folder(), "speaker.pcm");
        // Preview output is checked through this file. After the preview it must hold at least
        // 88200 bytes, which is one second, the length of the 0.5 to 1.5 s selection.
        Environment.SetEnvironmentVariable("AUDIOREC_SPEAKER", speaker);
        byte[] audio = Tone(2, 8000);
        App app = Window(audio);
        Wave wave = Wave(app);
        wave.Size = new System.Drawing.Size(800, 300);
        wave.A = 0.5; wave.B = 1.5;
        // A double click at the volume line's height, in the middle of the 800-pixel-wide wave.
        var point = new MouseEventArgs(MouseButtons.Left, 2, 400, Get<int>(wave, "GainBaseY"), 0);
        Answer(() => Call(wave, "OnMouseDoubleClick", point), dialog => {
            Find(dialog, c => c is GainSlider).GetType().GetProperty("Value").SetValue(Find(dialog, c => c is GainSlider), -12);
            Click(dialog, "▶ Проверить");
            Assert.True(Pump(() => File.Exists(speaker) && new FileInfo(speaker).Length >= 88200, 5000));
            Click(dialog, "Применить");
        });
        // Audio before 0.5 s (44100 bytes) and from 1.5 s (132300 bytes) must be untouched. The
        // sample at byte 88200 + 202 lies far from both 440-byte ramps, so it receives the full
        // gain. It is compared with the original divided by 1.995, both rounded to whole numbers.
        Assert.Equal(audio.Take(44100), wave.Data.Take(44100));
        Assert.Equal(audio.Skip(132300), wave.Data.Skip(132300));
        Assert.Equal(Math.Round(BitConverter.ToInt16(audio, 88200 + 202) / 1.995), BitConverter.ToInt16(wave.Data, 88200 + 202), 0);
        Environment.SetEnvironmentVariable("AUDIOREC_SPEAKER", null);
    }

    [Fact]
    public void CtrlROnASelectionRecordsATakeInTheRetakeDialogAndReplacesIt()
    {
        string microphone = Path.Combine(Folder(), "phrase.pcm");
        byte[] phrase = Tone(2, 20000);
        // A loud take clips: every hundredth sample is the most negative 16-bit value.
        for (int i = 0; i < phrase.Length; i += 200) { phrase[i] = 0; phrase[i + 1] = 0x80; }
        File.WriteAllBytes(microphone, phrase);
        Environment.SetEnvironmentVariable("AUDIOREC_MICROPHONE", microphone);
        byte[] audio = Tone(3, 5000);
        App app = Window(audio);
        Wave wave = Wave(app);
        // The selection runs from 1 to 2 s, which is bytes 88200 to 176400.
        wave.A = 1; wave.B = 2;
        // An error prompt from the level meter is closed, so the wait for the level below fails
        // instead of hanging.
        var prompts = new Timer { Interval = 200, Enabled = true };
        prompts.Tick += delegate { foreach (Form prompt in Application.OpenForms.OfType<DarkPrompt>().ToList()) prompt.Close(); };
        try { Answer(() => { var key = new Message(); Call(app, "ProcessCmdKey", key, Keys.Control | Keys.R); }, dialog => {
            ((CheckBox)Find(dialog, c => c is CheckBox)).Checked = false;
            Click(dialog, "● Записать дубль");
            // Waits up to 8 s until the recording label shows a count that no longer starts with
            // "0.".
            Assert.True(Pump(() => Find(dialog, c => c is Label && c.Text.StartsWith("● Запись: ") && !c.Text.StartsWith("● Запись: 0.")) != null, 8000));
            Click(dialog, "■ Остановить");
            Click(dialog, "▶ Новый дубль со стыками");
            Click(dialog, "Заменить фрагмент");
        }); } finally { prompts.Dispose(); }
        // Before the seam, only the 220-sample (440-byte) fade-out may change the audio. Right
        // after the seam, the recorded take replaces the old audio, so those bytes must differ.
        Assert.Equal(audio.Take(88200 - 440), wave.Data.Take(88200 - 440));
        Assert.NotEqual(audio.Skip(88200 + 440).Take(1000), wave.Data.Skip(88200 + 440).Take(1000));
        // A single Undo must bring back the whole original, byte for byte.
        Call(app, "Undo");
        Assert.Equal(audio, wave.Data);
        Environment.SetEnvironmentVariable("AUDIOREC_MICROPHONE", null);
    }

    [Fact]
    public void NewAsksToSaveAndClosingWaitsForAnAutosave()
    {
        App app = Window(Tone(1, 5000));
        // Marking the document as changed makes New ask first. Cancel keeps the audio, and "Не
        // сохранять" clears it.
        Set(app, "dirty", true);
        Answer(() => Call(app, "New"), prompt => Click(prompt, "Отмена"));
        Assert.NotEmpty(Wave(app).Data);
        Answer(() => Call(app, "New"), prompt => Click(prompt, "Не сохранять"));
        Assert.Empty(Wave(app).Data);
        app.Show();
        // While an autosave is marked busy, Close is refused and the status label says why. Once
        // the flag clears, Close disposes the shown form.
        Set(app, "autoBusy", true);
        app.Close();
        Assert.False(app.IsDisposed);
        Assert.Equal("Дождитесь окончания автосохранения", Get<Label>(app, "autoStatus").Text);
        Set(app, "autoBusy", false);
        app.Close();
        Assert.True(app.IsDisposed);
    }

    [Fact]
    public void AboutShowsTheProgramAndCloses()
    {
        Answer(() => AboutAudioREC.ShowAbout(null), dialog => {
            Assert.NotNull(Find(dialog, c => c is LinkLabel && c.Text == "recorder-site.example"));
            Click(dialog, "Закрыть");
        });
    }

    [Fact]
    public void AltSpaceOpensTheWindowMenuAndTheCrossCloses()
    {
        App app = Window(null);
        app.Show();
        var menu = Get<ContextMenuStrip>(app, "systemMenu");
        bool opened = false;
        menu.Opened += delegate { opened = true; };
        var key = new Message();
        // Alt+Space goes through ProcessCmdKey like a menu shortcut. The test then waits up to 2 s
        // for the menu's Opened event and checks the menu's third item.
        Call(app, "ProcessCmdKey", key, Keys.Alt | Keys.Space);
        Assert.True(Pump(() => opened, 2000));
        Assert.Equal("Развернуть", menu.Items[2].Text);
        menu.Close();
        ((Button)Find(Get<Panel>(app, "titleBar"), c => c.Text == "×")).PerformClick();
        Assert.True(app.IsDisposed);
    }
}
