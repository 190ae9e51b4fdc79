/*
 * The main editor window for recording and editing 16-bit audio at 44100 samples per second (88200
 * bytes per second) across up to 16 stacked tracks. Each track pairs a Wave view with its own
 * UndoHistory, and the fields wave, history and tailLayer hold the active track's objects,
 * switched by SelectTrack and ResetTracks, so most edit methods act on those fields. Flat edits
 * build a new byte array, pass the old and new audio to SaveUndo and then assign the new one.
 * Clip-track edits rebuild the AudioClip list and finish in CommitClips, while header and
 * track-list changes push SessionUndoStep actions and call SessionChanged. Every path bumps
 * editRevision, which lets the two-minute autosave, run on a BackgroundWorker from track
 * snapshots, tell whether anything changed; recording, playback and autosave are each driven by
 * their own timer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using MyApp;

internal class App : DarkWindow {
    /// <summary>
    /// Store takes a byte array and returns a file path, which clips and tail layers keep as File
    /// and which is later read back with File.ReadAllBytes; the store is disposed when the window
    /// closes.
    /// </summary>
    readonly TailSources tailSources = new TailSources();
    /// <summary>
    /// The active track's tail layer while it is being edited; CaptureActiveTrack copies it back to
    /// activeTrack.Layer before snapshots and before switching tracks.
    /// </summary>
    TailLayer tailLayer;
    /// <summary>
    /// Holds the active track's view and is reassigned on every track switch, so handlers that
    /// outlive a switch must not keep a captured copy of it.
    /// </summary>
    Wave wave = new Wave();
    DarkTrackScroll trackScroll = new DarkTrackScroll();
    bool arrangingTransport;
    Button record, stop, undo, insertFile, play;
    FlowLayoutPanel top = new FlowLayoutPanel(), transport = new CenteredTransportPanel();
    TableLayoutPanel bottom = new TableLayoutPanel();
    Recorder recorder;
    Playback player;
    Label info = new Label();
    Timer playTimer = new Timer(), recordTimer = new Timer();
    UndoHistory history = new UndoHistory();
    double playbackStart;
    /// <summary>
    /// audioClipboard holds the bytes from the last copy or cut; beforeRecord holds wave.Data as it
    /// was when recording began and is the base that the take is joined to or spliced into.
    /// </summary>
    byte[] audioClipboard, beforeRecord;
    /// <summary>
    /// True when recording started over a non-empty selection, in which case the take replaces the
    /// bytes between replaceStart and replaceEnd instead of being appended.
    /// </summary>
    bool replacing;
    int replaceStart, replaceEnd;
    /// <summary>
    /// The view offset and selection at record start, put back by FinishRecording or by the failure
    /// path in StopRecording.
    /// </summary>
    double recordOffset, recordA, recordB;
    /// <summary>
    /// recordDirty keeps the dirty flag from record start so an empty or cancelled take leaves the
    /// document as clean as it was.
    /// </summary>
    bool recordDirty, dirty;
    /// <summary>
    /// filename is the suggested export target; projectFilename is where SaveProject writes without
    /// asking, and null makes it ask.
    /// </summary>
    string filename, projectFilename;
    readonly Timer autoTimer = new Timer();
    readonly Stopwatch autoClock = Stopwatch.StartNew();
    /// <summary>
    /// A fresh autosave path per session; ResetAutoSave replaces it, and a save that finishes after
    /// the replacement is ignored.
    /// </summary>
    string autoPath = AutoSave.NewPath();
    /// <summary>
    /// Set while a background autosave runs; it blocks a second save and blocks closing the window.
    /// </summary>
    bool autoBusy;
    WeakReference lastAutoSource;
    Label autoStatus = new Label();
    /// <summary>
    /// Take size and edit revision of the last successful autosave; -1 means nothing has been saved
    /// in this session yet.
    /// </summary>
    int lastAutoTake = -1;
    /// <summary>
    /// Incremented by every change, including ones that edit data in place such as markers, so
    /// autosave compares counters instead of contents.
    /// </summary>
    long editRevision, lastAutoEditRevision = -1;
    List<EditorTrack> tracks = new List<EditorTrack>();
    /// <summary>
    /// Session-wide undo steps across all tracks; a step either runs its own Action or points at a
    /// track's history entry that Undo then restores.
    /// </summary>
    readonly Stack<SessionUndoStep> sessionUndo = new Stack<SessionUndoStep>();
    /// <summary>
    /// Removed tracks whose histories are kept alive so that undoing the removal can bring them
    /// back; ClearSessionUndo disposes them.
    /// </summary>
    readonly List<EditorTrack> detachedTracks = new List<EditorTrack>();
    readonly List<string> sessionUndoFiles = new List<string>();
    /// <summary>
    /// A per-window folder, made unique by a new GUID, that holds the saved state of removed tracks
    /// until the session undo is cleared.
    /// </summary>
    readonly string sessionUndoFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AudioREC", "SessionUndo", Guid.NewGuid().ToString("N"));
    EditorTrack activeTrack;
    TrackViewport trackViewport;
    /// <summary>
    /// Guards SynchronizeTimeline against re-entry and makes the start, gain and mute handlers
    /// ignore value changes made from code.
    /// </summary>
    bool syncingTracks;
    /// <summary>
    /// Minimum timeline length kept after clip edits so the scrollable range does not shrink under
    /// the user; FitSession and ResetTracks reset it to zero.
    /// </summary>
    double timelineFloor;
    public App() {
        Text = "AudioREC 3.7 — запись аудиокниг"; Width = 1180; Height = 820; MinimumSize = new Size(800, 740);
        BackColor = Color.FromArgb(29, 29, 29); ForeColor = Color.White; Font = new Font("Segoe UI", 11f);
        KeyPreview = true;
        top.Dock = DockStyle.Top; top.Height = 60; top.AutoSize = true; top.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        top.MinimumSize = new Size(0, 60);
        bottom.Dock = DockStyle.Bottom; bottom.AutoSize = true; bottom.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        bottom.ColumnCount = 1; bottom.RowCount = 3; bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize)); bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.Padding = new Padding(10, 4, 10, 8); top.BackColor = Color.FromArgb(25, 29, 35);
        bottom.BackColor = Color.FromArgb(25, 29, 35); bottom.Padding = new Padding(10, 8, 10, 10);
        transport.Dock = DockStyle.None; transport.Anchor = AnchorStyles.None;
        transport.AutoSize = true; transport.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        transport.Margin = Padding.Empty;
        bottom.Controls.Add(transport, 0, 0);
        wave.Dock = DockStyle.Fill;
        Panel viewport = new Panel { Dock = DockStyle.Fill };
        trackScroll.Dock = DockStyle.Bottom; trackScroll.Height = 22; trackScroll.SmallChange = 10000;
        // Maps the scrollbar value linearly onto MinViewOffset..MaxViewOffset. With Maximum
        // 1000000 and LargeChange 250000 the top value is 750001, so a value of 375000 lands
        // almost exactly halfway through the range.
        trackScroll.Scroll += delegate(object sender, ScrollEventArgs e) {
            int maximumValue = Math.Max(1, trackScroll.Maximum - trackScroll.LargeChange + 1);
            wave.Offset = wave.ClampViewOffset(wave.MinViewOffset + (double)e.NewValue / maximumValue * (wave.MaxViewOffset - wave.MinViewOffset));
            wave.Invalidate();
            SynchronizeTimeline();
        };
        viewport.Controls.Add(wave); viewport.Controls.Add(trackScroll);
        // Brings the inherited title bar in front of the panels that were just added.
        Controls.Add(viewport); Controls.Add(top); Controls.Add(bottom); titleBar.BringToFront();

        FlowLayoutPanel files = ToolbarGroup("ФАЙЛЫ", Color.FromArgb(98, 171, 235));
        FlowLayoutPanel monitor = ToolbarGroup("МАСШТАБ И БЛОКИ", Color.FromArgb(155, 171, 190));
        FlowLayoutPanel edit = ToolbarGroup("МОНТАЖ", Color.FromArgb(232, 183, 102));
        FlowLayoutPanel effects = ToolbarGroup("ДОРОЖКИ И ЭФФЕКТЫ", Color.FromArgb(179, 156, 228));
        // Each Add call creates a button whose click runs the action inside a try/catch, so
        // exceptions thrown by these handlers appear as prompts.
        Add(files, "Новая", New, ButtonTone.Neutral); Add(files, "Открыть…", Open, ButtonTone.File);
        Add(files, "Сохранить проект", SaveProject, ButtonTone.File); Add(files, "Проект как…", SaveProjectAs, ButtonTone.File);
        Add(files, "Экспорт аудио…", ExportAudio, ButtonTone.File); undo = Add(edit, "Отменить (Ctrl+Z)", Undo, ButtonTone.Edit);
        Add(monitor, "−", delegate { wave.ZoomCentered(1 / 1.3); });
        Add(monitor, "+", delegate { wave.ZoomCentered(1.3); });
        Add(monitor, "Весь трек", FitSession);
        Add(edit, "Вставить паузу…", InsertPause, ButtonTone.Edit);
        Add(edit, "Вырезать", delegate { TransferSelection(true); }, ButtonTone.Edit);
        Add(monitor, "Разделить (Ctrl+B)", SplitClipAtCursor, ButtonTone.Edit);
        Add(edit, "Копировать", delegate { TransferSelection(false); }, ButtonTone.Edit);
        Add(edit, "Вставить", PasteAudio, ButtonTone.Edit);
        Add(effects, "Автосохранения", delegate {
            Directory.CreateDirectory(AutoSave.DirectoryPath);
            Process.Start(new ProcessStartInfo(AutoSave.DirectoryPath) { UseShellExecute = true });
        });
        Add(effects, "＋ Дорожка", AddTrack, ButtonTone.File);
        Add(effects, "Холл…", delegate { SetRoomEffect(true); }, ButtonTone.Edit);
        Add(effects, "Ревер…", delegate { SetRoomEffect(false); }, ButtonTone.Edit);
        Add(effects, "О программе", delegate { AboutAudioREC.ShowAbout(this); }, ButtonTone.Help);
        autoStatus.AutoSize = true; autoStatus.ForeColor = Color.Silver; autoStatus.Font = new Font("Segoe UI", 9f);
        autoStatus.Margin = new Padding(8, 10, 0, 0); autoStatus.Text = "Автосохранение: каждые 2 мин";
        autoStatus.Dock = DockStyle.Fill; autoStatus.TextAlign = ContentAlignment.MiddleCenter;
        autoStatus.Margin = new Padding(0, 0, 0, 4); bottom.Controls.Add(autoStatus, 0, 1);
        // Gives the files and edit groups the same minimum width, the larger of their preferred
        // widths, so the two toolbar blocks line up.
        int toolbarWidth = Math.Max(files.Parent.GetPreferredSize(Size.Empty).Width,
            edit.Parent.GetPreferredSize(Size.Empty).Width);
        files.Parent.MinimumSize = new Size(toolbarWidth, 0);
        edit.Parent.MinimumSize = new Size(toolbarWidth, 0);
        record = Add(transport, "● Запись / продолжить", Record, ButtonTone.Record); record.MinimumSize = new Size(245, 36); stop = Add(transport, "■ Стоп", Stop, ButtonTone.Stop);
        play = Add(transport, "▶ Прослушать", Play, ButtonTone.Play);
        insertFile = Add(transport, "＋ Вставить файл…", InsertAudioFile, ButtonTone.Edit);
        insertFile.MinimumSize = new Size(215, 36);
        // Forces every transport button to a fixed 40 pixel height; play and stop are then
        // enlarged to 56 pixels and bold right after, so that order matters.
        foreach (Control c in transport.Controls) {
            c.MinimumSize = new Size(c.MinimumSize.Width, 40);
            c.MaximumSize = new Size(0, 40);
            c.Height = 40; c.Margin = new Padding(3, 11, 3, 11);
        }
        play.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        play.MinimumSize = new Size(260, 56); play.MaximumSize = new Size(0, 56);
        play.Height = 56; play.Margin = new Padding(3, 3, 3, 3);
        play.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
        stop.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        stop.MinimumSize = play.MinimumSize; stop.MaximumSize = play.MaximumSize;
        stop.Height = play.Height; stop.Margin = play.Margin; stop.Font = play.Font;
        info.AutoSize = true; info.Dock = DockStyle.Fill; info.Margin = new Padding(3, 6, 3, 0);
        info.ForeColor = Color.FromArgb(184, 197, 210);
        bottom.Controls.Add(info, 0, 2);
        bottom.SizeChanged += delegate { ArrangeTransport(); };
        // Moves the constructor's wave out of the viewport panel and into the first track card,
        // reusing the same wave and history objects.
        InitializeTracks(viewport);
        playTimer.Interval = 30; playTimer.Tick += delegate { UpdatePlayback(); };
        recordTimer.Interval = 100;
        recordTimer.Tick += delegate {
            if (recorder != null) {
                // A capture failure ends recording without the audition playback, keeping whatever
                // audio was already captured.
                if (recorder.Failure != null) { StopRecording(false); return; }
                long liveBytes;
                wave.LivePeaks = recorder.PeakSnapshot(out liveBytes);
                wave.LiveBytes = liveBytes;
                // RecordedAt is where the take begins, in seconds: the start of the replaced
                // selection, or otherwise the end of the existing audio. For example, 441000 bytes
                // before recording gives 441000 / 88200 = 5 s.
                wave.RecordedAt = replacing ? replaceStart / 88200.0 : beforeRecord.Length / 88200.0;
                // The selection grows with the live take, and the playhead follows its end.
                wave.A = wave.RecordedAt; wave.B = wave.RecordedAt + liveBytes / 88200.0;
                wave.ShowPlayhead(wave.B);
                wave.Invalidate(); UpdateInfo();
            }
        };
        autoTimer.Interval = 1000;
        autoTimer.Tick += delegate {
            // The timer ticks every second, but a save starts only after 120 s on autoClock;
            // StartAutoSave restarts the clock even when it decides to skip.
            if (autoClock.Elapsed.TotalSeconds >= 120 && !autoBusy) StartAutoSave();
        };
        autoTimer.Start();
        // SetupDrop recurses into the controls present now, which include the first track card;
        // cards built later are wired in BuildTrackCard.
        FormClosing += OnClosingApp; SetupDrop(this); UpdateInfo();
    }

    void ArrangeTransport() {
        // The flag stops re-entry, since SetChildIndex and size changes below raise layout and
        // SizeChanged again; play is null while the constructor is still adding buttons.
        if (arrangingTransport || play == null) return;
        arrangingTransport = true;
        try {
            int available = Math.Max(100, bottom.ClientSize.Width - bottom.Padding.Horizontal);
            int margins = transport.Controls.Cast<Control>().Sum(c => c.Margin.Horizontal);
            // Play and stop share half of the width left after record, insert-file and the
            // margins, clamped to 200..260 pixels. With 1100 available, 245 and 215 for the wide
            // buttons and 24 for margins: (1100 − 245 − 215 − 24) / 2 = 308, which is clamped to
            // 260.
            int sideWidth = Math.Min(260, Math.Max(200, (available - record.Width - insertFile.Width - margins) / 2));
            play.MinimumSize = stop.MinimumSize = new Size(sideWidth, 56);
            transport.MaximumSize = new Size(available, 0);
            // When the four buttons don't fit on one row, stop and play go first with a flow break
            // after play, so they share the first row and record and insert-file move to the
            // second.
            bool wrap = record.Width + insertFile.Width + 2 * sideWidth + margins > available;
            transport.SetFlowBreak(play, wrap);
            var ordered = wrap ? new Control[] { stop, play, record, insertFile } : new Control[] { record, stop, play, insertFile };
            for (int i = 0; i < ordered.Length; i++)
                if (transport.Controls.GetChildIndex(ordered[i]) != i) transport.Controls.SetChildIndex(ordered[i], i);
            // Caps the info label width so its text wraps inside the bottom panel.
            info.MaximumSize = new Size(Math.Max(100, available - info.Margin.Horizontal), 0);
        } finally { arrangingTransport = false; }
    }

    /// <summary>
    /// Adds a titled two-row group to the top toolbar and returns the inner flow panel for its
    /// buttons; that panel's Parent is the group table, which the constructor uses to equalise
    /// widths.
    /// </summary>
    FlowLayoutPanel ToolbarGroup(string title, Color color) {
        TableLayoutPanel group = new TableLayoutPanel {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1, RowCount = 2,
            Margin = new Padding(0, 0, 16, 4), Padding = new Padding(0, 0, 0, 2)
        };
        group.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        group.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        group.Controls.Add(new Label {
            Text = title, AutoSize = true, ForeColor = color,
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            Margin = new Padding(3, 4, 3, 4)
        }, 0, 0);
        FlowLayoutPanel panel = new FlowLayoutPanel {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, Margin = Padding.Empty, Padding = Padding.Empty
        };
        group.Controls.Add(panel, 0, 1);
        top.Controls.Add(group);
        return panel;
    }

    Button Add(FlowLayoutPanel p, string text, Action action) {
        return Add(p, text, action, ButtonTone.Neutral);
    }
    /// <summary>
    /// Every button click runs its action inside a try/catch that shows the exception message in a
    /// prompt, so argument errors thrown by edit methods reach the user instead of the global
    /// handler.
    /// </summary>
    Button Add(FlowLayoutPanel p, string text, Action action, ButtonTone tone) {
        Button b = new DarkButton { Text = text, AutoSize = true, MinimumSize = new Size(70, 36),
            MaximumSize = new Size(0, 36), Margin = new Padding(3),
            Padding = new Padding(9, 2, 9, 2), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        AudioTheme.Apply(b, tone);
        b.Click += delegate { try { action(); } catch (Exception ex) { DarkPrompt.Ask(this, ex.Message, false); } };
        p.Controls.Add(b); return b;
    }
    /// <summary>
    /// Concatenates two arrays into a new one, leaving both inputs unchanged, which keeps
    /// beforeRecord usable for undo.
    /// </summary>
    static byte[] Join(byte[] a, byte[] b) { byte[] c = new byte[a.Length + b.Length]; Buffer.BlockCopy(a, 0, c, 0, a.Length); Buffer.BlockCopy(b, 0, c, a.Length, b.Length); return c; }

    /// <summary>
    /// Runs every 30 ms. On the last tick the position is set to the full duration instead of the
    /// last reported seconds, so the playhead stops exactly at the end of the mix.
    /// </summary>
    void UpdatePlayback() {
        if (player == null) return;
        bool finished = player.Finished;
        ShowMixPosition(playbackStart + (finished ? player.Duration : player.Seconds));
        if (finished) {
            playTimer.Stop(); player.Dispose(); player = null;
        }
        UpdateInfo();
    }
    /// <summary>
    /// Stops playback and leaves the playhead where playback stopped; it is safe to call when
    /// nothing is playing.
    /// </summary>
    void HaltPlayer() {
        playTimer.Stop();
        if (player != null) {
            ShowMixPosition(playbackStart + player.Seconds);
            player.Dispose(); player = null;
        }
        UpdateInfo();
    }
    /// <summary>
    /// A playhead of -1 hides it on every track.
    /// </summary>
    void ResetPlayhead() {
        foreach (EditorTrack t in tracks) { t.Wave.GlobalPlayback = false; t.Wave.Playhead = -1; t.Wave.Invalidate(); }
        wave.GlobalPlayback = false; wave.Playhead = -1; wave.Invalidate();
    }
    /// <summary>
    /// Starting on a new path makes a save still running for the previous document drop its result
    /// in the completion handler.
    /// </summary>
    void ResetAutoSave() {
        lastAutoEditRevision = -1;
        autoPath = AutoSave.NewPath(); lastAutoSource = null; lastAutoTake = -1;
        autoClock.Restart(); autoStatus.Text = "Автосохранение: каждые 2 мин";
    }
    void StartAutoSave() {
        if (autoBusy) return;
        autoClock.Restart();
        // Nothing is written when the document is clean, no recording is running and no recorded
        // take has been autosaved before.
        if (!dirty && recorder == null && lastAutoTake <= 0) return;
        TrackState[] snapshot = SnapshotTracks();
        int activeIndex = tracks.IndexOf(activeTrack);
        // While recording, the source is the audio from before the take, and the take itself comes
        // from the recorder's snapshot.
        byte[] source = recorder == null ? wave.Data : beforeRecord;
        byte[] take = recorder == null ? null : recorder.Snapshot();
        int takeBytes = take == null ? 0 : take.Length;
        // Edits replace wave.Data with new arrays, so reference identity with the last saved
        // buffer means the audio is unchanged. That buffer is held weakly so it can still be
        // collected. The save is skipped when the take size and edit revision also match.
        if (recorder == null && lastAutoSource != null && object.ReferenceEquals(source, lastAutoSource.Target)
            && takeBytes == lastAutoTake && editRevision == lastAutoEditRevision) return;
        // Splices the partial take into the active track's snapshot the same way FinishRecording
        // will, so an interrupted session can be recovered with the take in place. The layer is
        // dropped as SaveUndo would drop it, and the selection marks the take.
        if (recorder != null && takeBytes > 0) {
            TrackState state = snapshot[activeIndex];
            state.Audio = replacing ? AudioEdits.ReplaceSection(beforeRecord, replaceStart, replaceEnd, take)
                : Join(beforeRecord, take);
            state.Layer = null; state.A = wave.RecordedAt; state.B = wave.RecordedAt + takeBytes / 88200.0;
            source = state.Audio;
        }
        // The path and revision are captured now, so the completion records what was actually
        // written and not edits made while the worker ran.
        string destination = autoPath; long revisionSnapshot = editRevision;
        // The offset is stored in global time by adding the active track's origin.
        double viewZoom = wave.Zoom, viewOffset = wave.Offset + wave.TimeOrigin;
        autoBusy = true; autoStatus.Text = "Автосохранение…";
        BackgroundWorker worker = new BackgroundWorker();
        // Runs on a worker thread and reads only the snapshot and the captured locals, not window
        // fields.
        worker.DoWork += delegate {
            byte[] rendered = TrackMixer.Render(snapshot, 0, -1);
            AutoSave.Write(destination, rendered, null, false, 0, 0);
            SessionProject.Save(Path.ChangeExtension(destination, ".arec"), snapshot,
                activeIndex, viewZoom, viewOffset);
        };
        // autoBusy is cleared on every exit of this handler: in done, when the window is already
        // disposed, or when BeginInvoke fails, so autosave and closing cannot stay blocked.
        worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) {
            worker.Dispose();
            MethodInvoker done = delegate {
                autoBusy = false; 
                // A different autoPath means New or Open reset the session while this save ran, so
                // its result no longer describes the current document.
                if (IsDisposed || Disposing || destination != autoPath) return;
                if (e.Error == null) {
                    lastAutoSource = new WeakReference(source);
                    lastAutoTake = takeBytes; lastAutoEditRevision = revisionSnapshot;
                    autoStatus.Text = "Автосохранено в " + DateTime.Now.ToString("HH:mm:ss");
                } else {
                    // Failures are shown in the status label and appended to a log file in the
                    // temp folder; an error while logging is ignored.
                    autoStatus.Text = "Ошибка автосохранения — проверьте место на диске";
                    try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "AudioREC-error.log"),
                        DateTime.Now.ToString("s") + " AutoSave: " + e.Error + Environment.NewLine); } catch { }
                }
            };
            if (IsDisposed || Disposing) { autoBusy = false; return; }
            if (InvokeRequired) {
                try { BeginInvoke(done); } catch (InvalidOperationException) { autoBusy = false; }
            }
            else done();
        };
        worker.RunWorkerAsync();
    }
    void Record() {
        // The same button starts and stops, so a second press while recording stops.
        if (recorder != null) { Stop(); return; }
        HaltPlayer(); int start, end; SelectionRange(out start, out end);
        Recorder r = new Recorder();
        // Captures the audio, selection, view and dirty flag so FinishRecording, CancelRecording
        // or the failure path can put them back.
        beforeRecord = wave.Data; recordA = wave.A; recordB = wave.B; recordOffset = wave.Offset;
        recordDirty = dirty; replaceStart = start; replaceEnd = end;
        // A non-empty selection makes this a replace-take instead of an append.
        replacing = end > start; recorder = r;
        // Disabling the wave blocks mouse edits while capture runs.
        ResetPlayhead(); wave.Enabled = false;
        recordTimer.Start(); UpdateInfo();
    }
    /// <summary>
    /// Builds the final audio from beforeRecord and the take, then restores the pre-record view
    /// before SaveUndo so the undo entry keeps the offset from before recording. An empty take
    /// returns the audio unchanged and restores the old dirty flag.
    /// </summary>
    void FinishRecording(byte[] added, bool audition) {
        wave.RecordedTake = null; wave.LivePeaks = null; wave.LiveBytes = 0;
        bool replacingSelection = replacing;
        byte[] recorded = added.Length == 0 ? beforeRecord : replacingSelection
            ? AudioEdits.ReplaceSection(beforeRecord, replaceStart, replaceEnd, added)
            : Join(beforeRecord, added);
        wave.Data = beforeRecord; wave.A = recordA; wave.B = recordB; wave.Offset = recordOffset;
        ResetPlayhead();
        if (added.Length > 0) {
            SaveUndo(beforeRecord, replacingSelection ? replaceStart / 88200.0 : beforeRecord.Length / 88200.0,
                replacingSelection ? replaceEnd / 88200.0 : beforeRecord.Length / 88200.0, recorded);
            wave.Data = recorded;
            // The new selection covers the take. Appending 2 s (176400 bytes) to 10 s of audio
            // gives A = 10 and B = Duration = 12.
            wave.A = replacingSelection ? replaceStart / 88200.0 : beforeRecord.Length / 88200.0;
            wave.B = replacingSelection ? (replaceStart + added.Length) / 88200.0 : wave.Duration;
            dirty = true;
        } else dirty = recordDirty;
        replacing = false; beforeRecord = null; wave.Enabled = true; wave.Invalidate(); UpdateInfo();
        // After a replace-take, it plays from one second before the take to one second after it,
        // clamped to the session. With replaceStart at 5 s and a 2 s take, it plays origin+4 s to
        // origin+8 s.
        if (replacingSelection && added.Length > 0 && audition) {
            try {
                PlayRange(Math.Max(0, wave.TimeOrigin + (replaceStart - 88200) / 88200.0), Math.Min(SessionDuration, wave.TimeOrigin + (replaceStart + added.Length + 88200) / 88200.0));
            } catch (Exception error) { DarkPrompt.Ask(this, "Дубль заменён, но прослушивание не удалось: " + error.Message, false); }
        }
    }
    void Stop() { StopRecording(true); }
    void StopRecording(bool audition) {
        HaltPlayer();
        if (recorder != null) {
            // recorder is cleared before disposing, so recordTimer ticks and handlers see recording
            // as over. The snapshot is taken after disposal so it holds all captured audio.
            recordTimer.Stop(); Recorder r = recorder; recorder = null; r.Dispose();
            byte[] added = r.Snapshot();
            try {
                FinishRecording(added, audition && r.Failure == null);
                // The take is already kept when this runs; the failure is logged to the temp
                // folder and then reported.
                if (r.Failure != null) {
                    try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "AudioREC-error.log"), DateTime.Now.ToString("s") + " Capture: " + r.Failure + Environment.NewLine); } catch { }
                    DarkPrompt.Ask(this, "Обнаружена ошибка захвата. Принятый звук сохранён на дорожке. Остановитесь и сохраните WAV.\n" + r.Failure.Message, false);
                }
            }
            catch { wave.RecordedTake = null; wave.LivePeaks = null; wave.LiveBytes = 0;
            wave.Data = beforeRecord; wave.A = recordA;
            wave.B = recordB; wave.Offset = recordOffset; replacing = false; wave.Enabled = true; dirty = recordDirty; beforeRecord = null; wave.Invalidate(); UpdateInfo(); throw; }
        }
        UpdateInfo();
    }
    /// <summary>
    /// Triggered by Escape while recording: finishing with an empty array discards the take and
    /// restores the pre-record state.
    /// </summary>
    void CancelRecording() {
        if (recorder == null) return;
        recordTimer.Stop(); Recorder r = recorder; recorder = null; r.Dispose();
        FinishRecording(new byte[0], false);
    }
    /// <summary>
    /// Every flat audio edit goes through here. It bumps editRevision so autosave notices the
    /// change, and it records the old and new audio with the current view offset. It also links the
    /// history entry to a session step, so Undo can check whether this track's history still
    /// matches.
    /// </summary>
    void SaveUndo(byte[] audio, double start, double end, byte[] result) {
        ++editRevision;
        history.Push(audio, result, start, end, wave.Offset);
        history.Peek().Layer = tailLayer;
        sessionUndo.Push(new SessionUndoStep {
            Track = activeTrack, Entry = history.Peek(), ClipsBefore = activeTrack.Clips
        });
        // After a flat edit the clip list no longer describes the audio, so the track becomes
        // flat. The step keeps ClipsBefore so Undo can restore the list; CommitClips sets new
        // clips after calling this.
        activeTrack.Clips = null; wave.Clips = null;
        // The tail layer is cleared too; the history entry pushed above keeps the old layer for
        // Undo.
        tailLayer = null; activeTrack.Layer = null; wave.TailSeam = -1;
    }
    void Undo() {
        // Undo is ignored while recording, and stops playback first.
        if (recorder != null) return;
        HaltPlayer();
        if (sessionUndo.Count > 0) {
            SessionUndoStep step = sessionUndo.Pop();
            // Header, track-list and start steps carry their own Action and don't touch audio
            // history.
            if (step.Action != null) { step.Action(); SessionChanged(); return; }
            // A step whose track was removed, or whose entry is no longer on top of that track's
            // history, is discarded and the next step is tried by recursion; when the stack runs
            // out it falls through to the active track's own history.
            if (!tracks.Contains(step.Track) || step.Track.History.Count == 0
                || !object.ReferenceEquals(step.Track.History.Peek(), step.Entry)) { Undo(); return; }
            SelectTrack(step.Track);
            activeTrack.Clips = step.ClipsBefore;
            if (step.HallBefore != null) { activeTrack.Hall = step.HallBefore; activeTrack.Reverb = step.ReverbBefore; }
            // StartBefore is set by CommitClips, which moves the track start to zero; restoring it
            // puts the old clip times back in place.
            if (step.StartBefore != null) { activeTrack.Start = step.StartBefore.Value; RefreshTrackWidgets(); SynchronizeTimeline(); }
        }
        // Without a session step, this pops the active track's history directly.
        if (history.Count == 0) return;
        UndoHistory.Entry before = history.Peek();
        // Restore is given the current audio and returns the audio from before the top entry.
        byte[] restored = history.Restore(wave.Data);
        ++editRevision; ResetPlayhead(); wave.Data = restored; tailLayer = before.Layer;
        // The tail seam is drawn at the restored layer's destination, converted from bytes to
        // seconds.
        activeTrack.Layer = tailLayer; wave.TailSeam = tailLayer == null ? -1 : tailLayer.Destination / 88200.0;
        wave.A = Math.Max(0, Math.Min(wave.Duration, before.Start));
        wave.B = Math.Max(0, Math.Min(wave.Duration, before.End));
        wave.Offset = wave.ClampViewOffset(before.Offset);
        // If the restored selection's right edge is off screen the view moves: a selection fitting
        // in 80 % of the span is centred, otherwise its right edge is put at 85 % of the view.
        // With span 10, left 2 and right 20, the width 18 is too wide, so the centre is 16.5 and
        // the offset 11.5.
        double left = Math.Min(wave.A, wave.B), right = Math.Max(wave.A, wave.B);
        if (right < wave.Offset || right > wave.Offset + wave.ViewSpan) {
            double center = right - left <= wave.ViewSpan * 0.80
                ? (left + right) / 2 : right - wave.ViewSpan * 0.35;
            wave.Offset = wave.ClampViewOffset(center - wave.ViewSpan / 2);
        }
        dirty = true;
        wave.Invalidate(); UpdateInfo();
    }
    /// <summary>
    /// Moves the audio from the selection start onward to an earlier time. The first move stores
    /// the whole current audio as the layer source; later moves render from that same stored
    /// source, so repeated moves don't compound.
    /// </summary>
    void MoveTail(double seconds) {
        if (recorder != null) return;
        HaltPlayer();
        TailLayer layer = tailLayer;
        if (layer == null) {
            int a, b; SelectionRange(out a, out b);
            if (b <= a || a >= wave.Data.Length) return;
            layer = new TailLayer { File = tailSources.Store(wave.Data), SourceStart = a, SourceLength = wave.Data.Length };
        }
        // The destination is rounded to a whole sample, clamped between 0 and the source start,
        // and converted to bytes. For 3.5 s that is 154350 samples, or 308700 bytes; with a 5 s
        // source start, values past 220500 samples are capped.
        int destination = (int)Math.Max(0, Math.Min(layer.SourceStart / 2, Math.Round(seconds * 44100))) * 2;
        // A move to the current destination is a no-op and adds no undo entry.
        if (tailLayer != null && destination == layer.Destination) return;
        byte[] mixed = layer.Render(destination); double before = wave.A, after = wave.B;
        // The undo entry covers the whole track but keeps the old selection as its range; SaveUndo
        // clears tailLayer, so the new layer is assigned after it.
        SaveUndo(wave.Data, 0, wave.Duration, mixed); history.Peek().Start = before; history.Peek().End = after;
        tailLayer = new TailLayer { File = layer.File, SourceStart = layer.SourceStart,
            SourceLength = layer.SourceLength, Destination = destination };
        wave.Data = mixed; wave.TailSeam = destination / 88200.0; ResetPlayhead();
        // The selection collapses to one second before the seam, clamped at zero.
        wave.A = wave.B = Math.Max(0, wave.TailSeam - 1); dirty = true; wave.Invalidate(); UpdateInfo();
    }
    void ToggleMarkerAt(Point point) {
        // Markers live in the top 50 pixels of the wave, the ruler strip, and need some audio.
        if (recorder != null || point.Y < 0 || point.Y >= 50 || point.X < 0 || point.X >= wave.Width || wave.Data.Length == 0) return;
        // Clicking an existing marker removes it; otherwise a marker is added at the clicked local
        // time.
        int existing = wave.MarkerHit(point);
        if (existing >= 0) wave.Markers.RemoveAt(existing);
        else {
            double time = wave.Offset + (double)point.X / Math.Max(1, wave.Width) * wave.ViewSpan;
            if (time < 0 || time > wave.Data.Length / 88200.0) return;
            if (wave.Markers.Count >= 1000) { DarkPrompt.Ask(this, "В проекте уже 1000 маркеров.", false); return; }
            // The time is snapped to the nearest sample, and the list is kept sorted.
            wave.Markers.Add(Math.Round(time * 44100, MidpointRounding.AwayFromZero) / 44100);
            wave.Markers.Sort();
        }
        // Markers change in place, so editRevision is what tells autosave about it.
        ++editRevision; dirty = true; wave.Invalidate();
    }
    void Delete() {
        if (recorder != null) return;
        // Selection edges are converted to samples by truncation, then to bytes. A = 1.5 s gives
        // 66150 samples, or 132300 bytes.
        int left = (int)(Math.Min(wave.A, wave.B) * 44100) * 2, right = Math.Min(wave.Data.Length, (int)(Math.Max(wave.A, wave.B) * 44100) * 2);
        if (right <= left) return;
        // On a clip track the cut is done per clip with ripple, and EditClipRegion returns true
        // even when no clip overlapped.
        if (EditClipRegion(left, right, CutClipAudio, true)) return;
        HaltPlayer();
        byte[] result = new byte[wave.Data.Length - (right - left)];
        Buffer.BlockCopy(wave.Data, 0, result, 0, left); Buffer.BlockCopy(wave.Data, right, result, left, wave.Data.Length - right);
        // Both fades are applied at the join where the two remaining parts meet.
        AudioEdits.FadeOut(result, left); AudioEdits.FadeIn(result, left);
        SaveUndo(wave.Data, left / 88200.0, right / 88200.0, result);
        // The selection collapses to the join point.
        ResetPlayhead(); wave.Data = result; wave.A = wave.B = Math.Min(left / 88200.0, wave.Duration);
        wave.Offset = wave.ClampViewOffset(wave.Offset);
        dirty = true; wave.Invalidate(); UpdateInfo();
    }
    void TransferSelection(bool cut) {
        if (recorder != null) return;
        int left, right; SelectionRange(out left, out right);
        if (right <= left) { DarkPrompt.Ask(this, "Сначала выделите фрагмент левой кнопкой мыши.", false); return; }
        // The bytes are copied before Delete runs, so the clipboard holds the removed audio; copy
        // and cut both replace the clipboard.
        byte[] copy = new byte[right - left]; Buffer.BlockCopy(wave.Data, left, copy, 0, copy.Length);
        if (cut) Delete();
        audioClipboard = copy;
    }
    void InsertAudioFile() {
        if (recorder != null) { DarkPrompt.Ask(this, "Сначала остановите запись.", false); return; }
        HaltPlayer();
        int start, end; SelectionRange(out start, out end);
        bool explicitInsertion = end > start;
        // Without a selection the insertion point is the cursor, rounded to a sample, clamped to
        // the end of the audio and turned into an even byte offset.
        if (!explicitInsertion) start = end = (int)Math.Max(0,
            Math.Min(wave.Data.Length / 2, Math.Round(wave.CursorTime * 44100, MidpointRounding.AwayFromZero))) * 2;
        string path = DarkFiles.ChooseInsertion(this, explicitInsertion);
        if (path != null) InsertAudioFileAt(path, start, end, true);
    }

    /// <summary>
    /// Validates the target range, loads the file and picks one of three paths: a point insertion
    /// on a clip track or on any track after the first becomes a new clip at global time; a range
    /// on a clip track becomes a clip replacement; everything else is a flat splice.
    /// </summary>
    void InsertAudioFileAt(string path, int start, int end, bool showProgress) {
        if (recorder != null) throw new InvalidOperationException("Сначала остановите запись.");
        if (!AudioCodec.CanImport(path))
            throw new ArgumentException("Выберите аудиофайл с новой фразой, например M4A, WAV или MP3.");
        // Offsets must lie within the audio and be even, i.e. on sample boundaries; the bitwise OR
        // tests both parities at once.
        if (start < 0 || end < start || end > wave.Data.Length || ((start | end) & 1) != 0)
            throw new ArgumentException("Некорректное место вставки.");
        byte[] take = showProgress ? AudioImport.ChooseAndLoad(this, path) : AudioImport.Load(path, null);
        // A null result ends the call without changes.
        if (take == null) return;
        if (take.Length == 0) throw new InvalidDataException("В выбранном файле нет звука.");
        if (start == end && (tracks.IndexOf(activeTrack) > 0 || activeTrack.Clips != null)) {
            PlaceClipAudio(take, Path.GetFileNameWithoutExtension(path),
                start / 88200.0 + activeTrack.Start);
            return;
        }
        if (activeTrack.Clips != null && end > start) {
            ReplaceClipAudio(take, Path.GetFileNameWithoutExtension(path), start, end);
            return;
        }
        ApplyRetake(start, end, take);
    }
    void PasteAudio() {
        if (recorder != null) return;
        if (audioClipboard == null || audioClipboard.Length == 0) {
            DarkPrompt.Ask(this, "Буфер аудио пуст. Выделите фрагмент и нажмите Ctrl+C или Ctrl+X.", false);
            return;
        }
        HaltPlayer();
        // The paste position is the cursor rounded to a sample and clamped to the end, in bytes.
        int at = (int)Math.Max(0, Math.Min(wave.Data.Length / 2,
            Math.Round(wave.CursorTime * 44100, MidpointRounding.AwayFromZero))) * 2;
        // A replacement with equal start and end inserts the clipboard at that point.
        byte[] result = AudioEdits.ReplaceSection(wave.Data, at, at, audioClipboard);
        SaveUndo(wave.Data, at / 88200.0, at / 88200.0, result);
        // The selection covers the pasted audio, and the view scrolls to its end only when that
        // end is off screen.
        ResetPlayhead(); wave.Data = result; wave.A = at / 88200.0;
        wave.B = (at + audioClipboard.Length) / 88200.0;
        if (wave.B < wave.Offset || wave.B > wave.Offset + wave.ViewSpan)
            wave.Offset = wave.ClampViewOffset(wave.B - wave.ViewSpan / 2);
        dirty = true; wave.Invalidate(); UpdateInfo();
    }
    void Silence() {
        if (recorder != null) return;
        // Same conversion as SelectionRange: both edges are clamped to the duration, then
        // truncated to samples and converted to bytes.
        int left = (int)(Math.Max(0, Math.Min(wave.Duration, Math.Min(wave.A, wave.B))) * 44100) * 2;
        int right = Math.Min(wave.Data.Length, (int)(Math.Max(0, Math.Min(wave.Duration, Math.Max(wave.A, wave.B))) * 44100) * 2);
        if (right <= left) return;
        // On a clip track each overlapped clip is silenced in its own source audio without ripple,
        // so clip positions stay where they are.
        if (EditClipRegion(left, right, delegate(byte[] audio, int leftByte, int rightByte) {
            byte[] edited = (byte[])audio.Clone();
            Array.Clear(edited, leftByte, rightByte - leftByte);
            // A fade-out before and a fade-in after the cleared region smooth the edges into
            // silence.
            AudioEdits.FadeOut(edited, leftByte); AudioEdits.FadeIn(edited, rightByte);
            return edited;
        }, false)) return;
        byte[] result = (byte[])wave.Data.Clone(); Array.Clear(result, left, right - left);
        AudioEdits.FadeOut(result, left); AudioEdits.FadeIn(result, right);
        HaltPlayer(); SaveUndo(wave.Data, left / 88200.0, right / 88200.0, result);
        ResetPlayhead(); wave.Data = result;
        dirty = true; wave.Invalidate(); UpdateInfo();
    }
    void InsertPause() {
        if (recorder != null) { DarkPrompt.Ask(this, "Сначала остановите запись.", false); return; }
        HaltPlayer();
        using (PauseDialog dialog = new PauseDialog()) {
            if (dialog.ShowDialog(this) == DialogResult.OK) InsertPauseAtCursor(dialog.Seconds);
        }
    }
    void InsertPauseAtCursor(double seconds) {
        if (recorder != null) return;
        // Pauses from 0.01 s to 600 s are accepted; NaN and infinities are rejected before any
        // conversion.
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0.01 || seconds > 600)
            throw new ArgumentOutOfRangeException("seconds");
        HaltPlayer();
        int cursorSample = (int)Math.Max(0, Math.Min(wave.Data.Length / 2,
            Math.Round(wave.CursorTime * 44100, MidpointRounding.AwayFromZero)));
        // Pause length in samples, e.g. 1.5 s gives 66150 samples, or 132300 bytes.
        int pauseSamples = (int)Math.Round(seconds * 44100, MidpointRounding.AwayFromZero);
        // checked arithmetic turns an overflowing byte offset into an exception instead of a
        // wrapped value.
        int at = checked(cursorSample * 2), length = checked(pauseSamples * 2);
        long totalLong = (long)wave.Data.Length + length;
        // The new length is computed in 64 bits and must stay 1024 below int.MaxValue, since a
        // single array holds the whole track.
        if (totalLong > int.MaxValue - 1024) throw new Exception("Для добавления паузы недостаточно места в одной главе. Сохраните её отдельными частями.");
        // A new byte array starts zeroed, so the gap copied around is already silence.
        byte[] result = new byte[(int)totalLong];
        Buffer.BlockCopy(wave.Data, 0, result, 0, at);
        Buffer.BlockCopy(wave.Data, at, result, checked(at + length), wave.Data.Length - at);
        AudioEdits.FadeOut(result, at);
        AudioEdits.FadeIn(result, checked(at + length));
        // The undo range is the empty insertion point; the new selection then covers the pause.
        SaveUndo(wave.Data, cursorSample / 44100.0, cursorSample / 44100.0, result);
        ResetPlayhead(); wave.Data = result;
        wave.A = cursorSample / 44100.0; wave.B = checked(cursorSample + pauseSamples) / 44100.0;
        if (wave.B < wave.Offset || wave.B > wave.Offset + wave.ViewSpan) wave.Offset = wave.ClampViewOffset(wave.B - wave.ViewSpan / 2);
        dirty = true; wave.Invalidate(); UpdateInfo();
    }
    /// <summary>
    /// With a selection, the take is made in RetakeDialog and replaces the selection; without one,
    /// or while recording, this is the record button.
    /// </summary>
    void RetakeSelection() {
        int start, end; SelectionRange(out start, out end);
        if (recorder != null || end <= start) { Record(); return; }
        HaltPlayer();
        using (RetakeDialog dialog = new RetakeDialog(wave.Data, start, end)) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // On a clip track the take rewrites the overlapped clips, as a replacement from a file
            // does.
            if (activeTrack.Clips != null) ReplaceClipAudio(dialog.Take, "Дубль", start, end);
            else ApplyRetake(start, end, dialog.Take);
        }
    }
    /// <summary>
    /// Splices the take over start..end as one undo step and selects the new audio; the view
    /// scrolls only when the end of the take is off screen.
    /// </summary>
    void ApplyRetake(int start, int end, byte[] take) {
        if (recorder != null) return;
        byte[] result = AudioEdits.ReplaceSection(wave.Data, start, end, take);
        HaltPlayer(); SaveUndo(wave.Data, start / 88200.0, end / 88200.0, result); ResetPlayhead(); wave.Data = result; wave.A = start / 88200.0;
        wave.B = (start + take.Length) / 88200.0;
        if (wave.B < wave.Offset || wave.B > wave.Offset + wave.ViewSpan)
            wave.Offset = wave.ClampViewOffset(wave.B - wave.ViewSpan / 2.0);
        dirty = true; wave.Invalidate(); UpdateInfo();
    }
    /// <summary>
    /// Returns the selection as even byte offsets with start &lt;= end regardless of drag
    /// direction. A = 2.0 and B = 0.5 give start 44100 and end 176400.
    /// </summary>
    void SelectionRange(out int start, out int end) {
        start = (int)(Math.Max(0, Math.Min(wave.Duration, Math.Min(wave.A, wave.B))) * 44100) * 2;
        end = Math.Min(wave.Data.Length, (int)(Math.Max(0, Math.Min(wave.Duration, Math.Max(wave.A, wave.B))) * 44100) * 2);
    }
    void ApplySelectionGain(int start, int end, double db) {
        if (recorder != null || end <= start) return;
        // SafeGainDb may return a smaller gain than requested; a result near zero means nothing
        // would change.
        double actual = AudioEdits.SafeGainDb(wave.Data, start, end, db);
        if (Math.Abs(actual) < 0.0001) return;
        // On a clip track the gain is recomputed per clip from that clip's own audio, starting
        // from the already limited value.
        if (EditClipRegion(start, end, delegate(byte[] audio, int left, int right) {
            byte[] edited = (byte[])audio.Clone();
            AudioEdits.Amplify(edited, left, right, AudioEdits.SafeGainDb(audio, left, right, actual));
            return edited;
        }, false)) return;
        byte[] result = (byte[])wave.Data.Clone(); AudioEdits.Amplify(result, start, end, actual);
        HaltPlayer(); SaveUndo(wave.Data, start / 88200.0, end / 88200.0, result);
        ResetPlayhead(); wave.Data = result; dirty = true; wave.Invalidate(); UpdateInfo();
    }
    void UpdateScroll() {
        // The scrollbar works on a fixed 0..1000000 scale. LargeChange is the visible fraction of
        // the timeline: viewing 30 s of 120 s gives 250000, leaving values 0..750001 for the
        // offset.
        double visibleSpan = wave.ViewSpan;
        trackScroll.Minimum = 0; trackScroll.Maximum = 1000000;
        trackScroll.LargeChange = Math.Max(1, Math.Min(1000001,
            (int)(visibleSpan / Math.Max(0.1, wave.ViewDuration) * 1000000)));
        trackScroll.Enabled = wave.ViewDuration > visibleSpan;
        int maximumValue = trackScroll.Maximum - trackScroll.LargeChange + 1;
        double movementRange = wave.MaxViewOffset - wave.MinViewOffset;
        // The value is the offset's position within MinViewOffset..MaxViewOffset, and 0 when the
        // view cannot move.
        trackScroll.Value = movementRange <= 0 ? 0
            : Math.Max(0, Math.Min(maximumValue, (int)((wave.Offset - wave.MinViewOffset) / movementRange * maximumValue)));
    }
    void UpdateInfo() {
        // Every UI refresh also re-synchronises all tracks and relays out the cards.
        SynchronizeTimeline(); LayoutTracks();
        insertFile.Enabled = recorder == null;
        // A selection of at least one sample switches the buttons to their replace labels.
        insertFile.Text = Math.Abs(wave.A - wave.B) * 44100 >= 1 ? "↺ Заменить из файла…" : "＋ Вставить файл…";
        record.Text = recorder != null ? "■ Остановить запись"
            : Math.Abs(wave.A - wave.B) * 44100 >= 1 ? "● Перезаписать выделение" : "● Запись / продолжить";
        wave.GainEnabled = recorder == null;
        // Undo is enabled when either the active track's history or the session stack has
        // something to undo.
        UpdateScroll(); undo.Enabled = recorder == null && (history.Count > 0 || sessionUndo.Count > 0);
        // Playhead and total length are shown in global session time.
        info.Text = (wave.Playhead >= 0 ? "▶ " + TimeSpan.FromSeconds(Math.Max(0, wave.Playhead + wave.TimeOrigin)).ToString(@"hh\:mm\:ss\.ff") + " / " : "")
            + (recorder != null ? (replacing ? "● Перезапись выделения • " : "● Идёт запись • ") : "")
            + TimeSpan.FromSeconds(SessionDuration).ToString(@"hh\:mm\:ss") + "   "
            + (activeTrack == null ? "" : activeTrack.Name) + "   "
            + "Выделено: " + Math.Abs(wave.B - wave.A).ToString("0.00") + " с\n"
            + "Волна: двигать блок • Shift+ЛКМ: выделить • Ctrl+B: разделить • Линия ↑↓: громкость • ПКМ на линейке: маркер • ПКМ на волне: вырезать • Колёсико: тишина / прокрутка • Ctrl+Z: отменить";
    }
    static void WriteWav(Stream stream, byte[] data) {
        using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true)) {
            writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + data.Length);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16);
            writer.Write((short)1); writer.Write((short)1); writer.Write(44100);
            writer.Write(88200); writer.Write((short)2); writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(data.Length); writer.Write(data);
        }
    }

    void Play() {
        if (recorder != null) return;
        HaltPlayer();
        // A selection plays in global time; without one, playback runs from the cursor to the end
        // of the session.
        double from = Math.Min(wave.A, wave.B) + wave.TimeOrigin, to = Math.Max(wave.A, wave.B) + wave.TimeOrigin;
        if (to <= from) { from = Math.Max(0, wave.CursorTime + wave.TimeOrigin); to = SessionDuration; }
        PlayRange(from, to);
    }
    void PlayRange(double from, double to) {
        if (to <= from) return;
        TrackState[] snapshot = SnapshotTracks();
        // A single plain track is rendered directly; other cases go through the mixer's dialog.
        byte[] mix = snapshot.Length == 1 && snapshot[0].Plain ? TrackMixer.Render(snapshot, from, to)
            : TrackMixer.RenderWithDialog(this, snapshot, from, to);
        // An empty mix starts nothing.
        if (mix.Length == 0) return;
        player = new Playback(mix);
        playbackStart = from; ShowMixPosition(from); playTimer.Start(); UpdateInfo();
    }
    /// <summary>
    /// Returns false when the user cancels; after a save it returns !dirty, so a save whose file
    /// dialog was cancelled also aborts the calling action.
    /// </summary>
    bool Confirm() {
        if (!dirty) return true;
        DialogResult answer = DarkPrompt.Ask(this, "Сохранить изменения в проект AudioREC перед продолжением?", true);
        if (answer == DialogResult.Cancel) return false;
        if (answer == DialogResult.No) return true;
        SaveProject(); return !dirty;
    }
    void New() {
        if (recorder != null || !Confirm()) return;
        // Replaces all tracks with a single empty one, which also clears every history and the
        // session undo.
        HaltPlayer(); ResetTracks(new SessionDocument { Tracks = new TrackState[] {
            new TrackState { Name = "Дорожка 1" } } });
        ResetPlayhead(); ++editRevision; filename = null; projectFilename = null; dirty = false;
        ResetAutoSave();
        Text = "AudioREC 3.7 — запись аудиокниг"; UpdateInfo();
    }
    void ExportAudio() {
        if (recorder != null) StopRecording(false);
        HaltPlayer(); TrackState[] snapshot = SnapshotTracks();
        // Exporting needs audio on at least one track.
        if (!snapshot.Any(t => t.Audio.Length > 0)) { DarkPrompt.Ask(this, "Сначала запишите или откройте аудио.", false); return; }
        string target = DarkFiles.Choose(this, true, filename ?? "Глава " + DateTime.Now.ToString("yyyy-MM-dd HH-mm") + ".wav");
        if (target == null) return;
        // Export renders the whole session: 0 to -1 is passed as the full range.
        byte[] rendered = snapshot.Length == 1 && snapshot[0].Plain ? TrackMixer.Render(snapshot, 0, -1)
            : TrackMixer.RenderWithDialog(this, snapshot, 0, -1);
        AudioCodec.ExportWithDialog(this, target, rendered); filename = target;
    }

    void SaveProject() { SaveProjectCore(false); }
    void SaveProjectAs() { SaveProjectCore(true); }
    void SaveProjectCore(bool choose) {
        if (recorder != null) StopRecording(false);
        HaltPlayer();
        string target = projectFilename;
        // Save As, or a first save, asks for a target; the suggestion is the current project name,
        // the export name with a project extension, or a generated one.
        if (choose || target == null) {
            string suggested = target ?? (filename != null
                ? Path.ChangeExtension(Path.GetFileName(filename), ".arec")
                : "Глава " + DateTime.Now.ToString("yyyy-MM-dd HH-mm") + ".arec");
            target = DarkFiles.ChooseProject(this, suggested);
        }
        if (target == null) return;
        SaveProjectTo(target);
    }
    void SaveProjectTo(string target) {
        SessionProject.Save(target, SnapshotTracks(), tracks.IndexOf(activeTrack),
            wave.Zoom, wave.Offset + wave.TimeOrigin);
        projectFilename = target; dirty = false; Text = "AudioREC 3.7 — " + Path.GetFileName(target);
    }
    void LoadProject(string target) {
        if (!Confirm()) return;
        // The project is loaded before the current tracks are reset, so a load that throws leaves
        // the open session untouched.
        HaltPlayer(); SessionDocument data = SessionProject.Load(target, tailSources);
        ResetTracks(data); ResetPlayhead(); ++editRevision;
        // The export suggestion becomes the project path with a .wav extension.
        projectFilename = target; filename = Path.ChangeExtension(target, ".wav");
        dirty = false; ResetAutoSave(); Text = "AudioREC 3.7 — " + Path.GetFileName(target); UpdateInfo();
    }
    void Open() {
        if (recorder != null) return;
        string target = DarkFiles.Choose(this, false, null); if (target != null) ImportFile(target);
    }
    void ImportFile(string target) {
        if (recorder != null) throw new Exception("Сначала остановите запись.");
        // Project files open as sessions; other files must be importable audio.
        if (Path.GetExtension(target).Equals(".arec", StringComparison.OrdinalIgnoreCase)) { LoadProject(target); return; }
        if (!AudioCodec.CanImport(target)) throw new Exception("Перетащите аудио (WAV, MP3, M4A, AAC, FLAC, OGG, Opus, WMA, AIFF) или проект AudioREC (.arec).");
        if (!Confirm()) return;
        // A null result from the loader ends the import without changes.
        HaltPlayer(); byte[] imported = AudioImport.ChooseAndLoad(this, target); if (imported == null) return;
        ResetTracks(new SessionDocument { Tracks = new TrackState[] { new TrackState { Name = "Дорожка 1", Audio = imported } } });
        ResetPlayhead(); ++editRevision;
        // The suggested export name sits beside the source with a suffix, so it differs from the
        // source file.
        filename = Path.Combine(Path.GetDirectoryName(target), Path.GetFileNameWithoutExtension(target) + " — монтаж.wav");
        // An imported file counts as unsaved, with no project path, and starts with an empty
        // history.
        dirty = true; projectFilename = null; history.Clear(); tailLayer = null;
        wave.TailSeam = -1; wave.A = wave.B = wave.Offset = 0; wave.Zoom = 1;
        wave.Invalidate(); ResetAutoSave(); Text = "AudioREC 3.7 — " + Path.GetFileName(target); UpdateInfo();
    }

    void ShowFileDropPreview(bool show) { ShowFileDropPreview(show, -1); }

    /// <summary>
    /// Repaints only when something changed, since drag-over events repeat while the mouse moves.
    /// </summary>
    void ShowFileDropPreview(bool show, double insertAt) {
        if (wave.FileDropPreview == show && wave.FileDropInsertAt == insertAt) return;
        wave.FileDropPreview = show; wave.FileDropInsertAt = insertAt;
        wave.Invalidate();
    }

    bool FileDropAllowed(string path) {
        return !string.IsNullOrEmpty(path) &&
            (AudioCodec.CanImport(path) || Path.GetExtension(path).Equals(".arec", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Called on drag-enter and drag-over. Dragging over a card selects its track; only the wave
    /// itself accepts, not the card header.
    /// </summary>
    void UpdateFileDrag(Control target, DragEventArgs e) {
        EditorTrack targetTrack = TrackFor(target);
        if (targetTrack != null && recorder == null) {
            SelectTrack(targetTrack);
            if (!ReferenceEquals(target, targetTrack.Wave)) {
                e.Effect = DragDropEffects.None; ShowFileDropPreview(false); return;
            }
        }
        string[] paths = e.Data == null ? null : e.Data.GetData(DataFormats.FileDrop) as string[];
        // Exactly one file, of a supported kind, with copy allowed, and never while recording.
        bool accepted = recorder == null && paths != null && paths.Length == 1
            && FileDropAllowed(paths[0]) && (e.AllowedEffect & DragDropEffects.Copy) != 0;
        bool replace = false;
        double dropTime = -1;
        if (accepted && ReferenceEquals(target, wave)) {
            int left, right; SelectionRange(out left, out right);
            Point point = wave.PointToClient(new Point(e.X, e.Y));
            // With a selection the drop is a replacement and only counts over the selected region.
            if (right > left) {
                replace = AudioCodec.CanImport(paths[0]) && wave.SelectionHit(point);
                accepted = replace;
            } else if (AudioCodec.CanImport(paths[0])) {
                // Without a selection, a drop onto audio or onto any track after the first is an
                // insertion at the pointed byte. For tracks after the first the preview time is
                // the pointed global time, not below the session start; otherwise it is the
                // insertion byte in seconds.
                if (wave.Data.Length > 0 || tracks.IndexOf(activeTrack) > 0) {
                    int insertion = wave.InsertionByteAt(point);
                    accepted = insertion >= 0;
                    if (accepted)
                        dropTime = tracks.IndexOf(activeTrack) > 0
                            ? Math.Max(-wave.TimeOrigin, wave.Offset + (double)point.X / Math.Max(1, wave.Width) * wave.ViewSpan)
                            : insertion / 88200.0;
                }
            }
        }
        e.Effect = accepted ? DragDropEffects.Copy : DragDropEffects.None;
        ShowFileDropPreview(accepted && replace, accepted ? dropTime : -1);
    }

    /// <summary>
    /// Mirrors UpdateFileDrag's rules for the actual drop; a drop it doesn't handle as a splice or
    /// clip falls through to ImportFile, which opens the file as a new document.
    /// </summary>
    void DropAudioFile(string path, Control target, Point point, bool showProgress) {
        EditorTrack targetTrack = TrackFor(target);
        if (targetTrack != null && recorder == null) SelectTrack(targetTrack);
        ShowFileDropPreview(false);
        if (recorder != null || !FileDropAllowed(path) || targetTrack != null && !ReferenceEquals(target, targetTrack.Wave)) return;
        if (ReferenceEquals(target, wave)) {
            int left, right; SelectionRange(out left, out right);
            // On clip tracks or tracks after the first, a point drop becomes a new clip at the
            // pointed global time; the vertical limits exclude the ruler strip and the bottom
            // edge.
            if (right <= left && (tracks.IndexOf(activeTrack) > 0 || activeTrack.Clips != null)
                && AudioCodec.CanImport(path)) {
                if (point.X < 0 || point.X >= wave.Width || point.Y < 35 || point.Y >= wave.Height - 10) return;
                DropClipFile(path, Math.Max(0, wave.Offset + wave.TimeOrigin
                    + (double)point.X / Math.Max(1, wave.Width) * wave.ViewSpan), showProgress);
                return;
            }
            if (right > left) {
                if (!AudioCodec.CanImport(path) || !wave.SelectionHit(point)) return;
                HaltPlayer();
                InsertAudioFileAt(path, left, right, showProgress);
                return;
            }
            if (AudioCodec.CanImport(path) && wave.Data.Length > 0) {
                int insertionByte = wave.InsertionByteAt(point);
                if (insertionByte < 0) return;
                HaltPlayer();
                InsertAudioFileAt(path, insertionByte, insertionByte, showProgress);
                return;
            }
        }
        ImportFile(path);
    }

    /// <summary>
    /// Wires drag-and-drop on the control and, recursively, on every child it has now; the target
    /// passed on is the control under the mouse.
    /// </summary>
    void SetupDrop(Control control) {
        control.AllowDrop = true;
        control.DragEnter += delegate(object sender, DragEventArgs e) { UpdateFileDrag((Control)sender, e); };
        control.DragOver += delegate(object sender, DragEventArgs e) { UpdateFileDrag((Control)sender, e); };
        control.DragLeave += delegate { ShowFileDropPreview(false); };
        control.DragDrop += delegate(object sender, DragEventArgs e) {
            ShowFileDropPreview(false);
            try {
                string[] paths = e.Data == null ? null : e.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths != null && paths.Length == 1) {
                    Control targetControl = (Control)sender;
                    DropAudioFile(paths[0], targetControl, targetControl.PointToClient(new Point(e.X, e.Y)), true);
                }
            }
            catch (Exception ex) { DarkPrompt.Ask(this, ex.Message, false); }
        };
        foreach (Control child in control.Controls) SetupDrop(child);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys key) {
        // Follows nested ActiveControl to reach the control that really has focus.
        Control focused = ActiveControl;
        while (focused is ContainerControl && ((ContainerControl)focused).ActiveControl != null) focused = ((ContainerControl)focused).ActiveControl;
        // Inside text and number inputs, copy, cut, paste, undo and space keep their normal text
        // meaning.
        if (focused is TextBoxBase || focused is NumericUpDown) {
            if (key == (Keys.C | Keys.Control) || key == (Keys.X | Keys.Control)
                || key == (Keys.V | Keys.Control) || key == (Keys.Z | Keys.Control)
                || key == Keys.Space)
                return base.ProcessCmdKey(ref msg, key);
        }
        // Copy, cut and paste act on audio and are consumed even when they fail.
        if (key == (Keys.C | Keys.Control) || key == (Keys.X | Keys.Control)
            || key == (Keys.V | Keys.Control)) {
            try {
                if (key == (Keys.V | Keys.Control)) PasteAudio();
                else TransferSelection(key == (Keys.X | Keys.Control));
            } catch (Exception error) { DarkPrompt.Ask(this, error.Message, false); }
            return true;
        }
        // Escape cancels a running recording and discards the take.
        if (key == Keys.Escape && recorder != null) { CancelRecording(); return true; }
        if (key == (Keys.I | Keys.Control)) {
            try { InsertAudioFile(); } catch (Exception error) { DarkPrompt.Ask(this, error.Message, false); }
            return true;
        }
        if (key == (Keys.B | Keys.Control)) {
            try { SplitClipAtCursor(); } catch (Exception error) { DarkPrompt.Ask(this, error.Message, false); }
            return true;
        }
        if (key == (Keys.R | Keys.Control)) {
            try { RetakeSelection(); } catch (Exception error) { DarkPrompt.Ask(this, error.Message, false); }
            return true;
        }
        if (key == (Keys.Z | Keys.Control)) { Undo(); return true; }
        // The Ctrl+Shift combinations are tested before plain Ctrl+S; each is an exact match, so
        // the order only groups related keys.
        if (key == (Keys.S | Keys.Shift | Keys.Control)) {
            try { SaveProjectAs(); } catch (Exception error) { DarkPrompt.Ask(this, error.Message, false); }
            return true;
        }
        if (key == (Keys.E | Keys.Shift | Keys.Control)) {
            try { ExportAudio(); } catch (Exception error) { DarkPrompt.Ask(this, error.Message, false); }
            return true;
        }
        if (key == (Keys.S | Keys.Control)) {
            try { SaveProject(); } catch (Exception error) { DarkPrompt.Ask(this, error.Message, false); }
            return true;
        }
        // Space toggles: it stops recording or playback if either runs, otherwise it plays.
        if (key == Keys.Space) { if (recorder != null || player != null) Stop(); else Play(); return true; }
        return base.ProcessCmdKey(ref msg, key);
    }

    /// <summary>
    /// Closing is refused while an autosave runs. A running recording is stopped without audition,
    /// unsaved changes are offered for saving, and only a confirmed close disposes histories,
    /// session files and the tail store.
    /// </summary>
    void OnClosingApp(object s, FormClosingEventArgs e) { if (autoBusy) { e.Cancel = true; autoStatus.Text = "Дождитесь окончания автосохранения"; return; } try {
        StopRecording(false); if (!Confirm()) e.Cancel = true; else { autoTimer.Stop(); DisposeSession(); tailSources.Dispose(); } } catch (Exception ex) { DarkPrompt.Ask(this, ex.Message, false); e.Cancel = true; } }

    [STAThread]
    static void Main(string[] args) {
        // NAudio is embedded as a manifest resource and loaded from memory when the runtime cannot
        // find it; other assemblies fall through to normal probing.
        AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e) {
            if (new AssemblyName(e.Name).Name != "NAudio") return null;
            using (Stream d = typeof(App).Assembly.GetManifestResourceStream("AudioREC.NAudio.dll")) {
                if (d == null) return null;
                byte[] data = new byte[d.Length];
                int total = 0;
                // Stream.Read may return fewer bytes than asked, so reading loops until the buffer
                // is full; an early end throws.
                while (total < data.Length) {
                    int read = d.Read(data, total, data.Length - total);
                    if (read == 0) throw new EndOfStreamException();
                    total += read;
                }
                return Assembly.Load(data);
            }
        };
        Run(args);
    }

    /// <summary>
    /// NoInlining keeps Run compiled separately from Main, so the types it uses are resolved only
    /// after the resolve handler above is registered.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Run(string[] args) {
        Application.EnableVisualStyles();
        // CatchException sends exceptions on the UI thread to ThreadException instead of ending
        // the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        App app = new App();
        // A single command-line argument is opened once the window is shown.
        if (args.Length == 1)
            app.Shown += delegate {
                try { app.ImportFile(args[0]); }
                catch (Exception ex) { DarkPrompt.Ask(app, ex.Message, false); }
            };
        Application.ThreadException += delegate(object sender, System.Threading.ThreadExceptionEventArgs e) {
            // Stops the playback timer so its ticks don't keep failing, appends the exception to a
            // temp log file and tells the user where it is.
            app.playTimer.Stop();
            string log = Path.Combine(Path.GetTempPath(), "AudioREC-error.log");
            try { File.AppendAllText(log, DateTime.Now.ToString("s") + "\r\n" + e.Exception + "\r\n"); } catch { }
            DarkPrompt.Ask(app, "Произошла ошибка. Запись остаётся открытой; сохраните её в WAV.\nСведения: " + log, false);
        };
        Application.Run(app);
    }

    void InitializeTracks(Panel panel) {
        panel.Controls.Remove(wave);
        trackViewport = new TrackViewport {
            Dock = DockStyle.Fill, BackColor = Color.FromArgb(23, 26, 31),
            Margin = Padding.Empty, Padding = Padding.Empty
        };
        panel.Controls.Add(trackViewport);
        trackViewport.BringToFront();
        trackViewport.SizeChanged += delegate { LayoutTracks(); };
        trackViewport.Layout += delegate { LayoutTracks(); };
        // The first track reuses the constructor's wave and history, so fields set up earlier stay
        // in effect.
        EditorTrack first = new EditorTrack { Wave = wave, History = history, Name = "Дорожка 1" };
        tracks.Add(first);
        activeTrack = first;
        BuildTrackCard(first, false);
        SynchronizeTimeline();
        LayoutTracks();
    }

    /// <summary>
    /// Each handler selects its own track first, so the wave, history and tailLayer fields point at
    /// that track before the edit runs.
    /// </summary>
    void WireWave(EditorTrack track) {
        Wave view = track.Wave;
        view.ClipEdgeCommitted += delegate(int index, AudioClip shape) {
            try { ApplyClipShape(track, index, shape); }
            catch (Exception error) { DarkPrompt.Ask(this, error.Message, false); }
        };
        view.ClipGainCommitted += delegate(int index, double db) {
            try { ApplyClipGain(track, index, db); }
            catch (Exception error) { DarkPrompt.Ask(this, error.Message, false); }
        };
        view.ClipMoved += delegate(int index, double at) {
            try { MoveClip(track, index, at); }
            catch (Exception error) { DarkPrompt.Ask(this, error.Message, false); }
        };
        view.TrackMoved += delegate(double start) { MoveTrack(track, start); };
        view.MouseWheel += delegate { SelectTrack(track); };
        // Pressing on a wave stops playback and leaves global playback display for that view.
        view.MouseDown += delegate { if (recorder == null) { SelectTrack(track); if (player != null) HaltPlayer(); view.GlobalPlayback = false; } };
        view.Changed += delegate { SelectTrack(track); UpdateInfo(); };
        // GainLimit reports the highest gain, up to 24 dB, that the current selection can take.
        view.GainLimit = delegate {
            SelectTrack(track);
            HaltPlayer();
            int start, end; SelectionRange(out start, out end);
            return AudioEdits.SafeGainDb(wave.Data, start, end, 24);
        };
        view.GainCommitted += delegate(double db) {
            SelectTrack(track);
            int start, end; SelectionRange(out start, out end);
            ApplySelectionGain(start, end, db);
        };
        view.MiddleTap += delegate { SelectTrack(track); Silence(); };
        view.TailMoved += delegate(double time) { try { SelectTrack(track); MoveTail(time); } catch (Exception error) { DarkPrompt.Ask(this, error.Message, false); } };
        view.MouseUp += delegate(object sender, MouseEventArgs e) {
            if (recorder != null) return;
            SelectTrack(track);
            // A right click in the top 50 pixels toggles a marker; lower on the wave it deletes
            // the selection.
            if (e.Button == MouseButtons.Right) { if (e.Y < 50) ToggleMarkerAt(e.Location); else Delete(); }
            else if (e.Button == MouseButtons.Left) UpdateInfo();
        };
    }

    void BuildTrackCard(EditorTrack track, bool drop) {
        track.Card = new Panel { Width = 700, Height = 220, Padding = new Padding(2), Margin = new Padding(0, 0, 0, 6) };
        track.Header = new Panel { Dock = DockStyle.Top, Height = 40 };
        TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 8, RowCount = 1, Margin = Padding.Empty };
        // Header columns hold, in order: name, start label, start, gain label, gain, mute, effects
        // text and the remove button.
        foreach (int width in new[] { 154, 70, 84, 42, 66, 66 })
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 32));
        track.Header.Controls.Add(header);
        track.NameBox = new TextBox { Text = track.Name, MaxLength = 128, Dock = DockStyle.Fill,
            Margin = new Padding(4, 7, 4, 4), BackColor = Color.FromArgb(38, 43, 51),
            ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        track.NameBox.Enter += delegate { SelectTrack(track); };
        // Renames mark the session changed but push no undo step.
        track.NameBox.TextChanged += delegate { if (track.Name != track.NameBox.Text) { track.Name = track.NameBox.Text; SessionChanged(); } };
        header.Controls.Add(track.NameBox, 0, 0);
        header.Controls.Add(new Label { Text = "Старт, с", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight }, 1, 0);
        track.StartBox = new NumericUpDown { Minimum = 0, Maximum = 21600, DecimalPlaces = 2,
            Increment = 0.1M, Value = (decimal)track.Start, Dock = DockStyle.Fill, Margin = new Padding(3, 7, 3, 4) };
        header.Controls.Add(track.StartBox, 2, 0);
        header.Controls.Add(new Label { Text = "дБ", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight }, 3, 0);
        track.GainBox = new NumericUpDown { Minimum = -60, Maximum = 12, DecimalPlaces = 1,
            Value = (decimal)track.GainDb, Dock = DockStyle.Fill, Margin = new Padding(3, 7, 3, 4) };
        header.Controls.Add(track.GainBox, 4, 0);
        foreach (NumericUpDown number in new[] { track.StartBox, track.GainBox }) { number.BackColor = Color.FromArgb(38, 43, 51); number.ForeColor = Color.White; }
        track.MuteBox = new CheckBox { Text = "Выкл.", Checked = track.Muted, Dock = DockStyle.Fill, Margin = new Padding(3, 6, 0, 0) };
        header.Controls.Add(track.MuteBox, 5, 0);
        track.Effects = new Label { Dock = DockStyle.Fill, ForeColor = Color.Plum, TextAlign = ContentAlignment.MiddleCenter };
        header.Controls.Add(track.Effects, 6, 0);
        track.Remove = new DarkButton { Text = "×", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 3, 0, 3) };
        AudioTheme.Apply(track.Remove, ButtonTone.Stop);
        track.Remove.Click += delegate { try { RemoveTrack(track); } catch (Exception error) { DarkPrompt.Ask(this, error.Message, false); } };
        header.Controls.Add(track.Remove, 7, 0);
        // The start, gain and mute handlers skip changes made from code while syncingTracks is
        // set; a real change pushes an undo Action holding the old value, then applies the new
        // one.
        track.StartBox.ValueChanged += delegate {
            if (syncingTracks) return;
            double start = (double)track.StartBox.Value;
            SelectTrack(track); HaltPlayer();
            double old = track.Start;
            if (old == start) return;
            sessionUndo.Push(new SessionUndoStep { Action = delegate { track.Start = old; RefreshTrackWidgets(); ResetPlayhead(); } });
            track.Start = start;
            RefreshTrackWidgets(); ResetPlayhead(); SessionChanged();
        };
        track.GainBox.ValueChanged += delegate {
            if (syncingTracks) return;
            double db = (double)track.GainBox.Value;
            SelectTrack(track); HaltPlayer();
            double old = track.GainDb;
            if (old == db) return;
            sessionUndo.Push(new SessionUndoStep { Action = delegate { track.GainDb = old; RefreshTrackWidgets(); } });
            track.GainDb = db;
            RefreshTrackWidgets(); SessionChanged();
        };
        track.MuteBox.CheckedChanged += delegate {
            if (syncingTracks) return;
            bool muted = track.MuteBox.Checked;
            SelectTrack(track); HaltPlayer();
            bool old = track.Muted;
            if (old == muted) return;
            sessionUndo.Push(new SessionUndoStep { Action = delegate { track.Muted = old; RefreshTrackWidgets(); } });
            track.Muted = muted;
            RefreshTrackWidgets(); SessionChanged();
        };
        track.Wave.Dock = DockStyle.Fill;
        track.Card.Controls.Add(track.Wave); track.Card.Controls.Add(track.Header);
        trackViewport.Controls.Add(track.Card);
        // Keeps cards in track order, offset by one within the viewport's children.
        trackViewport.Controls.SetChildIndex(track.Card, tracks.IndexOf(track) + 1);
        WireWave(track);
        // Drop handling is wired per card here; the first card is wired by the constructor's
        // SetupDrop instead.
        if (drop) SetupDrop(track.Card);
        RefreshTrackWidgets();
    }

    void CaptureActiveTrack() { if (activeTrack != null) activeTrack.Layer = tailLayer; }

    /// <summary>
    /// Builds a snapshot of one track. Audio and Clips are shared by reference, markers are copied
    /// into an array, and Hall and Reverb are cloned so later changes don't alter the snapshot; the
    /// active track's layer comes from the tailLayer field.
    /// </summary>
    TrackState State(EditorTrack track) {
        return new TrackState {
            Clips = track.Clips, Name = track.Name, Audio = track.Wave.Data,
            Layer = ReferenceEquals(track, activeTrack) ? tailLayer : track.Layer,
            A = track.Wave.A, B = track.Wave.B, Markers = track.Wave.Markers.ToArray(),
            Start = track.Start, GainDb = track.GainDb, Muted = track.Muted,
            Hall = track.Hall.Clone(), Reverb = track.Reverb.Clone()
        };
    }

    TrackState[] SnapshotTracks() { CaptureActiveTrack(); return tracks.Select(State).ToArray(); }
    double SessionDuration {
        get {
            // The end of the latest non-empty track, including hall and reverb tails, or 0 when
            // all are empty. A track starting at 5 s with 60 s of audio and a 2 s hall tail ends
            // at 67.
            return tracks.Count == 0 ? wave.Duration : tracks.Where(t => t.Wave.Duration > 0)
                .Select(t => t.Start + t.Wave.Duration + t.Hall.Tail + t.Reverb.Tail).DefaultIfEmpty(0).Max();
        }
    }
    void SelectTrack(EditorTrack track) {
        // Ignored while recording and for tracks that are not in the list.
        if (ReferenceEquals(track, activeTrack) || recorder != null || !tracks.Contains(track)) return;
        HaltPlayer(); CaptureActiveTrack();
        // The global view position and zoom carry over, so switching tracks doesn't scroll: global
        // 40 s and a new track starting at 10 s give a local offset of 30 s.
        double previousGlobal = wave.Offset + wave.TimeOrigin, zoom = wave.Zoom;
        activeTrack = track; wave = track.Wave; history = track.History; tailLayer = track.Layer;
        wave.Zoom = zoom; wave.Offset = previousGlobal - track.Start;
        SynchronizeTimeline(); RefreshTrackWidgets(); UpdateInfo();
        trackViewport.Reveal(track.Card);
    }

    void SynchronizeTimeline() {
        // Copies the active view's zoom and global offset to every track. Each track's local
        // offset is the global offset minus its start, clamped, and each view is enabled or
        // disabled by the recording state.
        if (syncingTracks || tracks.Count == 0) return;
        syncingTracks = true;
        try {
            double timeline = Math.Max(SessionDuration, timelineFloor);
            double globalOffset = wave.Offset + wave.TimeOrigin, zoom = wave.Zoom;
            foreach (EditorTrack track in tracks) {
                track.Wave.Clips = track.Clips;
                track.Wave.TimeOrigin = track.Start; track.Wave.TimelineLength = timeline;
                track.Wave.Zoom = zoom; track.Wave.Offset = track.Wave.ClampViewOffset(globalOffset - track.Start);
                track.Wave.GainEnabled = recorder == null; track.Wave.Enabled = recorder == null;
                // Remove is disabled on the last remaining track.
                track.Header.Enabled = recorder == null; track.Remove.Enabled = tracks.Count > 1 && recorder == null;
                track.Wave.Invalidate();
                track.Card.BackColor = ReferenceEquals(track, activeTrack)
                    ? Color.FromArgb(52, 100, 128) : Color.FromArgb(51, 55, 64);
                track.Effects.Text = (track.Hall.Wet > 0 ? "Холл " : "") + (track.Reverb.Wet > 0 ? "Ревер" : "");
            }
        } finally { syncingTracks = false; }
    }

    /// <summary>
    /// Restores the previous flag rather than clearing it, since this can run inside an operation
    /// that already set it.
    /// </summary>
    void RefreshTrackWidgets() {
        bool oldSyncing = syncingTracks; syncingTracks = true;
        try {
            foreach (EditorTrack track in tracks) {
                track.NameBox.Text = track.Name;
                track.StartBox.Value = (decimal)track.Start;
                track.GainBox.Value = (decimal)track.GainDb;
                track.MuteBox.Checked = track.Muted;
            }
        } finally { syncingTracks = oldSyncing; }
    }

    void LayoutTracks() {
        if (trackViewport != null) trackViewport.ArrangeCards();
    }

    void SessionChanged() {
        // editRevision also counts session changes, so autosave notices them.
        ++editRevision; dirty = true; SynchronizeTimeline(); LayoutTracks(); UpdateInfo();
    }

    void AddTrack() {
        if (recorder != null) return;
        // At most 16 tracks; undoing the addition removes the track and disposes its history.
        if (tracks.Count >= 16) { DarkPrompt.Ask(this, "В проекте уже 16 дорожек.", false); return; }
        HaltPlayer();
        EditorTrack track = new EditorTrack { Wave = new Wave(), History = new UndoHistory(), Name = "Дорожка " + (tracks.Count + 1) };
        tracks.Add(track); BuildTrackCard(track, true);
        sessionUndo.Push(new SessionUndoStep { Action = delegate { RemoveTrackNow(track, false); } });
        SelectTrack(track); SessionChanged();
    }

    /// <summary>
    /// Saves the track's audio, layer, selection and markers to a file in the session folder and
    /// keeps its history in detachedTracks. The undo Action reloads that file into a new wave,
    /// reinserts the track at its old index (clamped to the current count) and builds a new card,
    /// since the old one is disposed.
    /// </summary>
    void RemoveTrack(EditorTrack track) {
        if (recorder != null || tracks.Count < 2) return;
        HaltPlayer(); CaptureActiveTrack();
        Directory.CreateDirectory(sessionUndoFolder);
        string snapshotPath = Path.Combine(sessionUndoFolder, Guid.NewGuid().ToString("N") + ".arec");
        TrackState state = State(track);
        ProjectFile.Save(snapshotPath, state.Audio, state.Layer, state.A, state.B, 1, 0, state.Markers);
        sessionUndoFiles.Add(snapshotPath);
        int index = tracks.IndexOf(track);
        sessionUndo.Push(new SessionUndoStep {
            Action = delegate {
                ProjectFile.Document document = ProjectFile.Load(snapshotPath, tailSources);
                track.Wave = new Wave {
                    Data = document.Audio, A = document.A, B = document.B,
                    Markers = new List<double>(document.Markers)
                };
                track.Layer = document.Layer; detachedTracks.Remove(track);
                tracks.Insert(Math.Min(index, tracks.Count), track); BuildTrackCard(track, true);
                SelectTrack(track);
            }
        });
        RemoveTrackNow(track, true);
        SessionChanged();
    }

    /// <summary>
    /// At least one track always remains. The active track moves to another one first so the
    /// aliased fields never point at a removed track; its audio is emptied and its card disposed.
    /// </summary>
    void RemoveTrackNow(EditorTrack track, bool keepHistory) {
        if (!tracks.Contains(track) || tracks.Count < 2) return;
        if (ReferenceEquals(activeTrack, track)) SelectTrack(tracks.First(t => !ReferenceEquals(t, track)));
        tracks.Remove(track);
        trackViewport.Controls.Remove(track.Card);
        track.Wave.Data = new byte[0]; track.Card.Dispose();
        if (!keepHistory) track.History.Dispose();
        else detachedTracks.Add(track);
        SynchronizeTimeline(); LayoutTracks();
    }

    void MoveTrack(EditorTrack track, double start) {
        if (recorder != null || !tracks.Contains(track) || double.IsNaN(start) || double.IsInfinity(start)) return;
        SelectTrack(track); HaltPlayer();
        double old = track.Start;
        // The start is clamped to 0..21600 s, the start box's range, and rounded to a whole
        // sample; changes under half a sample are ignored.
        double next = Math.Round(Math.Max(0, Math.Min(21600, start)) * 44100)
            / 44100;
        if (Math.Abs(old - next) < 0.5 / 44100) return;
        sessionUndo.Push(new SessionUndoStep { Action = delegate {
            SelectTrack(track); track.Start = old; RefreshTrackWidgets(); ResetPlayhead();
        } });
        track.Start = next; RefreshTrackWidgets(); ResetPlayhead(); SessionChanged();
    }

    void SetRoomEffect(bool hall) {
        if (recorder != null) return;
        int left, right; SelectionRange(out left, out right);
        if (right <= left) { DarkPrompt.Ask(this, "Сначала выделите фрагмент волны для эффекта.", false); return; }
        HaltPlayer();
        // Canceling the dialog, or a wet level of zero, applies nothing.
        RoomSettings settings = RoomDialog.Edit(this, hall ? "Холл" : "Реверберация", hall ? activeTrack.Hall : activeTrack.Reverb);
        if (settings != null && settings.Wet > 0) ApplyRoomToSelection(left, right, settings, hall);
    }

    /// <summary>
    /// Bakes the effect into the selected audio and sets the track-level hall and reverb wet levels
    /// to zero; the old settings go into the newest undo step so Undo can restore them.
    /// </summary>
    void ApplyRoomToSelection(int start, int end, RoomSettings settings, bool hall) {
        if (recorder != null || end <= start) return;
        if (start < 0 || end > wave.Data.Length || ((start | end) & 1) != 0) throw new ArgumentException("Некорректное выделение.");
        HaltPlayer();
        int oldHistory = sessionUndo.Count;
        if (EditClipRegion(start, end, delegate(byte[] audio, int left, int right) {
            return SelectionRoomEffect.Apply(audio, left, right, settings, hall);
        }, false)) {
            // The clip path pushes a step only when a clip actually overlapped the selection.
            if (sessionUndo.Count > oldHistory) {
                sessionUndo.Peek().HallBefore = activeTrack.Hall.Clone();
                sessionUndo.Peek().ReverbBefore = activeTrack.Reverb.Clone();
                activeTrack.Hall.Wet = 0;
                activeTrack.Reverb.Wet = 0;
                SessionChanged();
            }
            return;
        }
        byte[] result = SelectionRoomEffect.Apply(wave.Data, start, end, settings, hall);
        RoomSettings oldHall = activeTrack.Hall.Clone(), oldReverb = activeTrack.Reverb.Clone();
        SaveUndo(wave.Data, start / 88200.0, end / 88200.0, result);
        sessionUndo.Peek().HallBefore = oldHall;
        sessionUndo.Peek().ReverbBefore = oldReverb;
        activeTrack.Hall.Wet = 0;
        activeTrack.Reverb.Wet = 0;
        wave.Data = result; ResetPlayhead(); dirty = true; wave.Invalidate(); SessionChanged();
    }

    /// <summary>
    /// Disposes every current track's history and the session undo data, including detached
    /// histories and snapshot files.
    /// </summary>
    void DisposeSession() {
        foreach (EditorTrack track in tracks) track.History.Dispose();
        ClearSessionUndo();
    }

    void ClearSessionUndo() {
        sessionUndo.Clear();
        foreach (EditorTrack track in detachedTracks) track.History.Dispose();
        detachedTracks.Clear();
        foreach (string path in sessionUndoFiles) {
            try { File.Delete(path); } catch { }
        }
        sessionUndoFiles.Clear();
        // The folder is deleted only when empty; failures while deleting are ignored.
        try { if (Directory.Exists(sessionUndoFolder)) Directory.Delete(sessionUndoFolder); } catch { }
    }

    /// <summary>
    /// Replaces the whole track list from a document: old tracks are disposed, session undo is
    /// cleared, and each state gets a new wave and empty history with its view placed at the
    /// document's global offset.
    /// </summary>
    void ResetTracks(SessionDocument document) {
        timelineFloor = 0;
        foreach (EditorTrack old in tracks) { old.Wave.Data = new byte[0]; old.History.Dispose(); old.Card.Dispose(); }
        tracks.Clear(); ClearSessionUndo(); activeTrack = null;
        for (int i = 0; i < document.Tracks.Length; i++) {
            TrackState state = document.Tracks[i];
            Wave view = new Wave {
                Data = state.Audio, A = state.A, B = state.B,
                Markers = new List<double>(state.Markers), TimeOrigin = state.Start,
                Zoom = document.Zoom, Offset = document.Offset - state.Start,
                TailSeam = state.Layer == null ? -1 : state.Layer.Destination / 88200.0
            };
            EditorTrack track = new EditorTrack { Wave = view, History = new UndoHistory(),
                Clips = state.Clips, Layer = state.Layer, Name = state.Name,
                Start = state.Start, GainDb = state.GainDb, Muted = state.Muted,
                Hall = state.Hall.Clone(), Reverb = state.Reverb.Clone() };
            tracks.Add(track); BuildTrackCard(track, true);
        }
        // An out-of-range active index is clamped into the track list.
        activeTrack = tracks[Math.Max(0, Math.Min(tracks.Count - 1, document.Active))];
        wave = activeTrack.Wave; history = activeTrack.History; tailLayer = activeTrack.Layer;
        SynchronizeTimeline(); LayoutTracks(); trackViewport.Reveal(activeTrack.Card);
    }

    void ShowMixPosition(double global) {
        // Scrolls the active view to centre the position only when it is off screen; every track
        // then shows the playhead in its own local time.
        double currentGlobal = wave.Offset + wave.TimeOrigin;
        if (global < currentGlobal || global > currentGlobal + wave.ViewSpan) {
            wave.Offset = wave.ClampViewOffset(global - wave.ViewSpan / 2 - wave.TimeOrigin);
        }
        foreach (EditorTrack track in tracks) {
            track.Wave.GlobalPlayback = true;
            track.Wave.Playhead = global - track.Start;
        }
        SynchronizeTimeline();
    }

    EditorTrack TrackFor(Control control) {
        // Returns the track whose wave or card is the control or contains it, or null.
        return tracks.FirstOrDefault(t => ReferenceEquals(control, t.Wave) || ReferenceEquals(control, t.Card) || t.Card.Contains(control));
    }

    void CommitClips(AudioClip[] clips, int focusIndex) {
        double trackStart = activeTrack.Start;
        AudioClip[] before = activeTrack.Clips;
        // The undo selection is the focused clip's previous position. A newly added clip has no
        // previous position (a split or an added clip changes the count), so its new time, clamped
        // into the current audio, is used instead.
        double focusAt = before != null && before.Length == clips.Length
            ? before[focusIndex].At
            : Math.Max(0, Math.Min(wave.Duration, clips[focusIndex].At - trackStart));
        // The clips arrive in global time and the track start is then set to zero, so clip times
        // equal session times; the old start is kept in the step for undo.
        byte[] result = ClipAudio.Render(clips);
        SaveUndo(wave.Data, 0, wave.Duration, result);
        history.Peek().Start = history.Peek().End = focusAt;
        SessionUndoStep step = sessionUndo.Peek();
        step.ClipsBefore = before; step.StartBefore = trackStart;
        activeTrack.Clips = clips;
        activeTrack.Start = 0;
        // The selection collapses at the focused clip's start.
        wave.Data = result; ResetPlayhead(); wave.A = wave.B = clips[focusIndex].At;
        RefreshTrackWidgets(); SessionChanged();
    }

    void DropClipFile(string path, double at, bool progress) {
        if (recorder != null) return;
        HaltPlayer();
        byte[] imported = progress ? AudioImport.ChooseAndLoad(this, path) : AudioImport.Load(path, null);
        if (imported == null) return;
        PlaceClipAudio(imported, Path.GetFileNameWithoutExtension(path), at);
    }

    /// <summary>
    /// Adds audio as a new clip at a global time rounded to a sample. On a flat track with any
    /// non-zero sample, the existing audio first becomes a clip at the track start, so the track
    /// turns into a clip track.
    /// </summary>
    void PlaceClipAudio(byte[] data, string name, double at) {
        if (data.Length == 0) throw new InvalidDataException("В файле нет звука.");
        List<AudioClip> clips = activeTrack.Clips == null ? new List<AudioClip>()
            : activeTrack.Clips.Select(c => c.Move(c.At + activeTrack.Start)).ToList();
        // At most 128 clips per track.
        if (clips.Count >= 128) throw new IOException("На дорожке уже 128 звуковых блоков.");
        if (activeTrack.Clips == null && wave.Data.Any(b => b != 0))
            clips.Add(new AudioClip { File = tailSources.Store(wave.Data), Length = wave.Data.Length,
                Name = activeTrack.Name, At = activeTrack.Start });
        clips.Add(new AudioClip { File = tailSources.Store(data), Length = data.Length, Name = name,
            At = Math.Round(Math.Max(0, Math.Min(21600, at)) * 44100) / 44100 });
        CommitClips(clips.ToArray(), clips.Count - 1);
    }

    /// <summary>
    /// Moves one clip to a new global time, clamped to 0..21600 s and rounded to a sample; moves
    /// under half a sample are ignored. The visible span is kept across the commit.
    /// </summary>
    void MoveClip(EditorTrack track, int index, double at) {
        if (recorder != null || track.Clips == null || index < 0 || index >= track.Clips.Length
            || double.IsNaN(at) || double.IsInfinity(at)) return;
        SelectTrack(track);
        HaltPlayer();
        double global = Math.Round(Math.Max(0, Math.Min(21600, at + track.Start)) * 44100)
            / 44100;
        if (Math.Abs(global - track.Start - track.Clips[index].At) < 0.5 / 44100) return;
        AudioClip[] clips = track.Clips
            .Select(c => c.Move(c.At + track.Start)).ToArray();
        clips[index] = clips[index].Move(global);
        double previousSpan = wave.ViewSpan, previousGlobal = wave.Offset + wave.TimeOrigin;
        CommitClips(clips, index); KeepClipViewport(previousSpan, previousGlobal); UpdateInfo();
    }

    /// <summary>
    /// Removes left..right from a copy of the audio and fades both sides of the join, as Delete
    /// does for flat tracks.
    /// </summary>
    static byte[] CutClipAudio(byte[] audio, int left, int right) {
        byte[] result = new byte[audio.Length - (right - left)];
        Buffer.BlockCopy(audio, 0, result, 0, left);
        Buffer.BlockCopy(audio, right, result, left, audio.Length - right);
        AudioEdits.FadeOut(result, left);
        AudioEdits.FadeIn(result, left);
        return result;
    }

    /// <summary>
    /// Applies an edit to every clip overlapping the selection. It returns false only for flat
    /// tracks, so a clip track with no overlap still blocks the flat fallback.
    /// </summary>
    bool EditClipRegion(int start, int end, Func<byte[], int, int, byte[]> edit, bool ripple) {
        if (activeTrack.Clips == null) return false;
        List<AudioClip> edited = new List<AudioClip>();
        int selectionLeft = start / 2, selectionRight = end / 2;
        bool changed = false;
        foreach (AudioClip original in activeTrack.Clips) {
            int blockStart = (int)Math.Round(original.At * 44100);
            int blockSamples = original.Length / 2;
            // The selection is mapped into each clip's own sample range; right <= left means no
            // overlap.
            int left = Math.Max(0, selectionLeft - blockStart);
            int right = Math.Min(blockSamples, selectionRight - blockStart);
            double newAt = original.At;
            if (ripple) {
                int removed = selectionRight - selectionLeft;
                // With ripple, clips after the cut move left by its length and clips starting
                // inside it move to its start. Cutting samples 100..300: a clip at 500 moves to
                // 300, one at 200 moves to 100, and one at 50 stays.
                int shifted = blockStart >= selectionRight ? blockStart - removed
                    : blockStart > selectionLeft ? selectionLeft : blockStart;
                newAt = shifted / 44100.0;
            }
            if (right <= left) {
                edited.Add(original.Move(newAt));
                if (newAt != original.At) changed = true;
                continue;
            }
            changed = true;
            if (!ripple) {
                // Without ripple the clip's whole source file is edited at offsets shifted by
                // InBytes, so the clip keeps its trim.
                byte[] audio = File.ReadAllBytes(original.File);
                byte[] replacement = edit(audio, original.InBytes + left * 2, original.InBytes + right * 2);
                AudioClip newBlock = original.Move(newAt);
                newBlock.File = tailSources.Store(replacement);
                edited.Add(newBlock);
            } else {
                // With ripple the block is materialised and cut; a block left empty is dropped.
                byte[] wholeBlock = ClipAudio.Materialize(original, true);
                byte[] remaining = edit(wholeBlock, left * 2, right * 2);
                if (remaining.Length > 0) edited.Add(new AudioClip
                    { File = tailSources.Store(remaining), Name = original.Name, Length = remaining.Length, At = newAt });
            }
        }
        if (!changed) return true;
        HaltPlayer();
        double previousSpan = wave.ViewSpan;
        double previousGlobal = wave.Offset + wave.TimeOrigin;
        byte[] result = ClipAudio.Render(edited.ToArray());
        SaveUndo(wave.Data, 0, wave.Duration, result);
        // The undo range is the selection rather than the whole track.
        history.Peek().Start = start / 88200.0; history.Peek().End = end / 88200.0;
        activeTrack.Clips = edited.ToArray();
        wave.Data = result; ResetPlayhead();
        wave.A = Math.Min(wave.Duration, start / 88200.0);
        // A ripple edit collapses the selection to its start.
        wave.B = ripple ? wave.A : Math.Min(wave.Duration, end / 88200.0);
        KeepClipViewport(previousSpan, previousGlobal);
        dirty = true; SessionChanged();
        return true;
    }

    /// <summary>
    /// Keeps the visible span after a clip edit by raising timelineFloor and setting zoom to floor
    /// / span, clamped to 1..4096. A 120 s floor with a 30 s span gives zoom 4.
    /// </summary>
    void KeepClipViewport(double span, double globalOffset) {
        timelineFloor = Math.Max(timelineFloor, Math.Max(wave.ViewDuration, SessionDuration));
        wave.TimelineLength = timelineFloor;
        wave.Zoom = Math.Max(1, Math.Min(4096, timelineFloor / span));
        wave.Offset = globalOffset - wave.TimeOrigin;
        SynchronizeTimeline();
    }

    /// <summary>
    /// Drops the floor so the timeline shrinks back to the session, then fits the view.
    /// </summary>
    void FitSession() {
        timelineFloor = 0;
        SynchronizeTimeline();
        wave.FitTrack();
    }

    void ReplaceClipAudio(byte[] data, string name, int start, int end) {
        double trackStart = activeTrack.Start;
        double globalStart = trackStart + start / 88200.0, globalEnd = trackStart + end / 88200.0;
        // delta is how much longer the new audio is than the replaced range; replacing 2 s with a
        // 3 s take gives +1 s, and clips after the range shift by it.
        double delta = data.Length / 88200.0 - (globalEnd - globalStart);
        List<AudioClip> clips = new List<AudioClip>();
        foreach (AudioClip clip in activeTrack.Clips) {
            double left = trackStart + clip.At, right = left + clip.Length / 88200.0;
            if (right <= globalStart) clips.Add(clip.Move(left));
            else if (left >= globalEnd) clips.Add(clip.Move(left + delta));
            else {
                // Clips that overlap the range are split: the part before it is kept with a
                // fade-out, and the part after it is kept with a fade-in and placed right after
                // the new audio.
                int keepLeft = (int)Math.Max(0, Math.Min(clip.Length / 2, Math.Round((globalStart - left) * 44100))) * 2;
                int keepRight = (int)Math.Max(0, Math.Min(clip.Length / 2, Math.Round((globalEnd - left) * 44100))) * 2;
                byte[] audio = ClipAudio.Materialize(clip, true);
                if (keepLeft > 0) { byte[] part = new byte[keepLeft]; Buffer.BlockCopy(audio, 0, part, 0, keepLeft);
                    AudioEdits.FadeOut(part, part.Length); clips.Add(new AudioClip { File = tailSources.Store(part), Length = part.Length, Name = clip.Name, At = left }); }
                if (keepRight < audio.Length) { byte[] part = new byte[audio.Length - keepRight];
                    Buffer.BlockCopy(audio, keepRight, part, 0, part.Length);
                    AudioEdits.FadeIn(part, 0); clips.Add(new AudioClip { File = tailSources.Store(part), Length = part.Length, Name = clip.Name, At = globalEnd + delta }); }
            }
        }
        // The replacement is added last, so it is the focused clip in CommitClips.
        clips.Add(new AudioClip { File = tailSources.Store(data), Length = data.Length, Name = name, At = globalStart });
        if (clips.Count > 128) throw new IOException("Слишком много блоков после замены.");
        double previousSpan = wave.ViewSpan, previousGlobal = wave.Offset + wave.TimeOrigin;
        CommitClips(clips.ToArray(), clips.Count - 1);
        // Overrides the range that CommitClips stored with the replaced selection.
        history.Peek().Start = start / 88200.0; history.Peek().End = end / 88200.0;
        wave.A = globalStart; wave.B = globalStart + data.Length / 88200.0;
        KeepClipViewport(previousSpan, previousGlobal); UpdateInfo();
    }

    void SplitClipAtCursor() {
        if (recorder != null || wave.Data.Length == 0) return;
        HaltPlayer();
        double cursor = wave.CursorTime;
        // A flat track is treated as one clip at time zero, so splitting converts it to a clip
        // track.
        AudioClip[] current = activeTrack.Clips == null ? new[] { new AudioClip { File = tailSources.Store(wave.Data),
            Name = activeTrack.Name, Length = wave.Data.Length, At = 0 } } : activeTrack.Clips;
        // Finds the last clip that strictly contains the cursor; a cursor on a clip edge splits
        // nothing.
        int index = Array.FindLastIndex(current, c => cursor > c.At && cursor < c.At + c.Length / 88200.0);
        if (index < 0) return;
        if (current.Length >= 128) throw new IOException("На дорожке уже 128 блоков.");
        AudioClip clip = current[index];
        // The split point is rounded to a whole sample and must fall inside the clip.
        int at = (int)Math.Round((cursor - clip.At) * 44100) * 2;
        if (at <= 0 || at >= clip.Length) return;
        byte[] audio = ClipAudio.Materialize(clip, true);
        byte[] first = new byte[at]; byte[] second = new byte[audio.Length - at];
        Buffer.BlockCopy(audio, 0, first, 0, first.Length);
        Buffer.BlockCopy(audio, at, second, 0, second.Length);
        List<AudioClip> clips = new List<AudioClip>();
        for (int i = 0; i < current.Length; i++) {
            if (i != index) { clips.Add(current[i].Move(current[i].At + activeTrack.Start)); continue; }
            clips.Add(new AudioClip { File = tailSources.Store(first), Length = first.Length,
                Name = clip.Name + " · 1", At = clip.At + activeTrack.Start });
            clips.Add(new AudioClip { File = tailSources.Store(second), Length = second.Length,
                Name = clip.Name + " · 2", At = clip.At + activeTrack.Start + at / 88200.0 });
        }
        double previousSpan = wave.ViewSpan, previousGlobal = wave.Offset + wave.TimeOrigin;
        // The focus moves to the second half.
        CommitClips(clips.ToArray(), index + 1);
        KeepClipViewport(previousSpan, previousGlobal); UpdateInfo();
    }

    void ApplyClipGain(EditorTrack track, int index, double requested) {
        if (recorder != null || track.Clips == null || index < 0 || index >= track.Clips.Length) return;
        SelectTrack(track); HaltPlayer();
        AudioClip clip = track.Clips[index];
        // The whole source file is read, but only the clip's own range is amplified before the
        // result is stored as a new file.
        byte[] data = File.ReadAllBytes(clip.File);
        double db = AudioEdits.SafeGainDb(data, clip.InBytes, clip.InBytes + clip.Length, requested);
        if (Math.Abs(db) < 0.0001) return;
        AudioEdits.Amplify(data, clip.InBytes, clip.InBytes + clip.Length, db);
        AudioClip[] clips = track.Clips
            .Select(c => c.Move(c.At + track.Start)).ToArray();
        clips[index] = clip.Move(clip.At + track.Start);
        clips[index].File = tailSources.Store(data);
        double previousSpan = wave.ViewSpan, previousGlobal = wave.Offset + wave.TimeOrigin;
        CommitClips(clips, index); KeepClipViewport(previousSpan, previousGlobal); UpdateInfo();
    }

    void ApplyClipShape(EditorTrack track, int index, AudioClip shape) {
        if (recorder != null || track.Clips == null || index < 0 || index >= track.Clips.Length) return;
        SelectTrack(track); HaltPlayer();
        AudioClip original = track.Clips[index];
        // An unchanged shape commits nothing.
        if (shape.Length == original.Length && shape.InBytes == original.InBytes && shape.At == original.At
            && shape.FadeIn == original.FadeIn && shape.FadeOut == original.FadeOut) return;
        AudioClip[] clips = track.Clips
            .Select(c => c.Move(c.At + track.Start)).ToArray();
        clips[index] = shape.Move(shape.At + track.Start);
        double previousSpan = wave.ViewSpan, previousGlobal = wave.Offset + wave.TimeOrigin;
        CommitClips(clips, index); KeepClipViewport(previousSpan, previousGlobal); UpdateInfo();
    }
}
