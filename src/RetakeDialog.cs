/*
 * Records a replacement take for a selected byte range of 16-bit mono audio at 88200 bytes per
 * second, and lets the user audition it before accepting. A 100 ms timer drives the phases: an
 * optional two-second lead-in taken from just before the selection, a three-second countdown, then
 * recording with a live level readout. StopAll returns every phase to idle and turns the captured
 * bytes into Take. The source buffer is only read.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Отдельный проверочный блок для нового дубля.</summary>
internal class RetakeDialog : DarkWindow
{
    /// <summary>
    /// Byte offsets into source; start and end bound the section that the take will replace.
    /// </summary>
    readonly byte[] source; readonly int start, end;
    readonly Timer tick = new Timer();
    readonly Wave takeWave = new Wave();
    Recorder recorder; Playback player;
    readonly Label status = new Label(), details = new Label();
    readonly CheckBox lead = new CheckBox();
    readonly Button record, original, newTake, apply;
    /// <summary>
    /// Starts empty and is replaced only by a non-empty recording, so an aborted attempt keeps the
    /// previous take.
    /// </summary>
    byte[] take = new byte[0];
    int phase; // 0 ready, 1 lead, 2 countdown, 3 recording
    DateTime countdown;
    /// <summary>
    /// Set by Cancel so that the closing handler lets the window close even in mid-recording.
    /// </summary>
    bool discard;
    bool previewTake;
    /// <summary>
    /// Seconds of context that precede the take in the preview buffer; used to map playback time
    /// onto the take's waveform.
    /// </summary>
    double previewLead;
    public byte[] Take { get { return take; } }

    public RetakeDialog(byte[] audio, int from, int to)
    {
        source = audio; start = from; end = to;
        Text = "Перезапись фрагмента — AudioREC";
        Size = new Size(840, 555);
        MinimumSize = new Size(780, 520);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 7 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (int h in new[] { 40, 42, 40, 38 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // новый дубль получает основную высоту
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        Controls.Add(layout);
        layout.BringToFront();
        layout.Controls.Add(new Label { Text = "Новый дубль вместо выделенного участка", Font = new Font("Segoe UI", 17f, FontStyle.Bold), AutoSize = true }, 0, 0);
        details.Dock = DockStyle.Fill; details.ForeColor = Color.Silver;
        layout.Controls.Add(details, 0, 1);
        lead.Text = "Перед записью прослушать 2 секунды подводки, затем отсчёт 3–2–1";
        lead.Checked = true; lead.Dock = DockStyle.Fill;
        layout.Controls.Add(lead, 0, 2);
        status.Dock = DockStyle.Fill; status.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
        layout.Controls.Add(status, 0, 3);
        takeWave.Dock = DockStyle.Fill; takeWave.GainEnabled = false; takeWave.Enabled = false;
        layout.Controls.Add(takeWave, 0, 4);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        record = Make("● Записать дубль", RecordClick);
        record.BackColor = Color.FromArgb(180, 48, 73);
        buttons.Controls.Add(record);
        original = Make("▶ Исходный фрагмент", PlayOriginal);
        buttons.Controls.Add(original);
        newTake = Make("▶ Новый дубль со стыками", PlayNew);
        buttons.Controls.Add(newTake);
        buttons.Controls.Add(Make("■ Стоп", StopAll));
        layout.Controls.Add(buttons, 0, 5);

        var final = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.RightToLeft };
        final.Controls.Add(Make("Отмена", () => { discard = true; DialogResult = DialogResult.Cancel; }));
        // Guarded here as well as by the disabled state, so replacement cannot proceed while busy
        // or without a take.
        apply = Make("Заменить фрагмент", () => { if (take.Length == 0 || phase != 0) return; StopPlayer(); DialogResult = DialogResult.OK; });
        apply.BackColor = Color.FromArgb(45, 105, 90);
        final.Controls.Add(apply);
        layout.Controls.Add(final, 0, 6);
        // A WinForms timer ticks on the UI thread, so Tick can update controls directly; it runs
        // until the dialog closes or is disposed.
        tick.Interval = 100; tick.Tick += Tick; tick.Start();
        FormClosing += ClosingRetake;
        status.Text = "Исходник сохранён. Запишите и проверьте новый дубль.";
        UpdateControls();
    }

    Button Make(string text, Action action)
    {
        var b = new DarkButton { Text = text, AutoSize = true, Height = 36, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(48, 48, 48), ForeColor = Color.White };
        // Any failure in a button action first returns the dialog to idle, and only then shows the
        // message.
        b.Click += (s, e) => { try { action(); } catch (Exception ex) { StopAll(); DarkPrompt.Ask(this, ex.Message, false); } };
        return b;
    }

    void UpdateControls()
    {
        bool idle = phase == 0;
        // While busy, the record button doubles as the stop button, matching RecordClick's toggle.
        record.Text = phase != 0 ? "■ Остановить" : take.Length > 0 ? "● Перезаписать ещё раз" : "● Записать дубль";
        original.Enabled = idle;
        newTake.Enabled = idle && take.Length > 0;
        apply.Enabled = idle && take.Length > 0;
        lead.Enabled = idle;
        details.Text = "Выделено: " + ((end - start) / 88200.0).ToString("0.00") +
            " с   •   Новый дубль: " + (take.Length / 88200.0).ToString("0.00") +
            " с\nПри замене остальная запись сдвинется под длину дубля. Ctrl+Z вернёт исходник.";
    }

    void StopPlayer()
    {
        takeWave.Playhead = -1;
        takeWave.Invalidate();
        if (player != null) { player.Dispose(); player = null; }
    }

    void RecordClick()
    {
        if (phase != 0) { StopAll(); return; }
        StopPlayer();
        if (lead.Checked)
        {
            // 176400 bytes is two seconds. Near the start of the audio the lead-in shrinks, and at
            // position 0 there is none, so the countdown starts directly.
            int leadStart = Math.Max(0, start - 176400);
            if (leadStart < start)
            {
                byte[] leadAudio = new byte[start - leadStart];
                Buffer.BlockCopy(source, leadStart, leadAudio, 0, leadAudio.Length);
                player = new Playback(leadAudio);
                phase = 1;
                status.Text = "Подводка: слушайте предыдущую фразу…";
            }
            else BeginCountdown();
        }
        else BeginCountdown();
        UpdateControls();
    }

    void BeginCountdown()
    {
        StopPlayer();
        // The countdown ends at an absolute UTC time, so timer jitter does not stretch it.
        phase = 2; countdown = DateTime.UtcNow.AddSeconds(3);
        status.Text = "Приготовьтесь… 3";
        UpdateControls();
    }

    void BeginRecording()
    {
        recorder = new Recorder();
        phase = 3;
        status.Text = "● Идёт запись нового дубля — говорите. Затем нажмите «Остановить».";
        UpdateControls();
    }

    /// <summary>Единственный путь остановки: не потерять и не дублировать записанное.</summary>
    void StopAll()
    {
        StopPlayer();
        if (recorder != null)
        {
            // The field is cleared before disposal so the timer and the closing handler stop
            // treating recording as active; the captured bytes are then read from the local
            // reference.
            var r = recorder; recorder = null;
            r.Dispose();
            byte[] recorded = r.Snapshot();
            // An empty capture does not overwrite an earlier take. Stopping during the lead-in or
            // countdown skips this branch, because no recorder exists yet.
            if (recorded.Length > 0) take = recorded;
        }
        takeWave.Data = take;
        takeWave.FitTrack();
        phase = 0;
        status.Text = take.Length > 0
            ? "Дубль записан. Прослушайте стыки, замените фрагмент или запишите ещё раз."
            : "Запись отменена до начала. Исходник не изменён.";
        UpdateControls();
    }

    void Tick(object sender, EventArgs e)
    {
        try
        {
            // The countdown waits until the lead-in has finished playing.
            if (phase == 1 && player != null && player.Finished) BeginCountdown();
            else if (phase == 2)
            {
                double left = (countdown - DateTime.UtcNow).TotalSeconds;
                // Remaining time is rounded up, so 2.4 s reads as 3.
                if (left <= 0) BeginRecording();
                else status.Text = "Приготовьтесь… " + Math.Ceiling(left).ToString("0");
            }
            else if (phase == 3 && recorder != null)
            {
                byte[] current = recorder.Snapshot();
                takeWave.Data = current;
                takeWave.Invalidate();
                int peak = 0;
                // Scans the last 8820 bytes, which is 0.1 s or 4410 samples, two bytes per sample.
                for (int i = Math.Max(0, current.Length - 8820); i + 1 < current.Length; i += 2)
                    peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(current, i)));
                // Level is 20·log10(peak/32768): a peak of 16384 shows −6 dBFS, and peaks above
                // 32000 add a too-loud warning.
                status.Text = "● Запись: " + (current.Length / 88200.0).ToString("0.0") + " с   •   Уровень: " +
                    (peak == 0 ? "тишина" : (20 * Math.Log10(peak / 32768.0)).ToString("0") + " дБFS") + (peak > 32000 ? " — слишком громко!" : "");
                // 52920000 bytes is 600 seconds, so a take is cut at ten minutes; StopAll runs
                // first, and its status text is then overwritten.
                if (current.Length >= 52920000) { StopAll(); status.Text = "Достигнут предел дубля 10 минут. Проверьте записанное."; }
            }
            else if (phase == 0 && player != null)
            {
                if (previewTake)
                {
                    // The preview buffer begins with up to one second of context, so subtracting
                    // previewLead gives the position inside the take; outside the take the
                    // playhead is hidden.
                    double local = player.Seconds - previewLead;
                    if (local >= 0 && local <= takeWave.Duration) takeWave.ShowPlayhead(local);
                    else { takeWave.Playhead = -1; takeWave.Invalidate(); }
                }
                // A finished preview is released here, so player returns to null.
                if (player.Finished) StopPlayer();
            }
        }
        catch (Exception ex) { StopAll(); DarkPrompt.Ask(this, ex.Message, false); }
    }

    void PlayOriginal()
    {
        StopPlayer();
        previewTake = false;
        byte[] old = new byte[end - start];
        Buffer.BlockCopy(source, start, old, 0, old.Length);
        player = new Playback(old);
        status.Text = "Прослушивание исходного фрагмента. Основная дорожка не меняется.";
    }

    /// <summary>Только контрольный буфер: context + new take + context; исходный WAV не меняется.</summary>
    public static byte[] Preview(byte[] source, int start, int end, byte[] take)
    {
        // Adds up to 88200 bytes (one second) of context on each side, clipped at the buffer
        // edges. Offsets given to ReplaceSection are relative to this slice; with start 50000 the
        // slice begins at 0 and the lead is 50000 bytes.
        int previewStart = Math.Max(0, start - 88200), previewEnd = Math.Min(source.Length, end + 88200);
        byte[] before = new byte[previewEnd - previewStart];
        Buffer.BlockCopy(source, previewStart, before, 0, before.Length);
        return AudioEdits.ReplaceSection(before, start - previewStart, end - previewStart, take);
    }

    void PlayNew()
    {
        if (take.Length == 0) return;
        StopPlayer();
        previewTake = true;
        // Matches the context length chosen in Preview, in seconds: start 50000 gives about 0.567
        // s.
        previewLead = Math.Min(start, 88200) / 88200.0;
        player = new Playback(Preview(source, start, end, take));
        status.Text = "Проверка нового дубля с подводкой, окончанием и плавными стыками.";
    }

    void ClosingRetake(object sender, FormClosingEventArgs e)
    {
        // Closing while busy, other than through Cancel, stops and keeps the recording and cancels
        // the close so the user can check the take.
        if (phase != 0 && !discard)
        {
            StopAll();
            e.Cancel = true;
            return;
        }
        StopPlayer();
        if (recorder != null) { recorder.Dispose(); recorder = null; }
        tick.Stop();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys key)
    {
        // Space toggles recording anywhere in the dialog, ahead of the focused control's own
        // handling.
        if (key == Keys.Space) { RecordClick(); return true; }
        return base.ProcessCmdKey(ref msg, key);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Explicit disposal releases the timer, player and recorder, the same as the closing
            // handler does.
            tick.Stop(); tick.Dispose(); StopPlayer();
            if (recorder != null) { recorder.Dispose(); recorder = null; }
        }
        base.Dispose(disposing);
    }
}
