/*
 * A WinForms control that draws a 16-bit mono 44100 Hz PCM buffer (88200 bytes per second) and
 * turns mouse, wheel and key input into selection, view and edit gestures. Single-track mode
 * (Clips null) draws the cached waveform, a selection gain line, a tail handle and a whole-track
 * move strip, while clip mode draws each clip with grips, volume lines and fade/edge handles.
 * OnMouseDown picks one gesture by priority and snapshots its starting state, OnMouseMove updates
 * only preview fields, and OnMouseUp reads the preview, clears state and then raises the matching
 * event. Escape, Ctrl+Z and loss of mouse capture discard the preview without raising anything.
 * All drawing maps seconds to pixels as x = (t - Offset) / ViewSpan * Width.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal class Wave
    : Control
{
    /// <summary>
    /// Backing buffer for Data, starting empty so length checks and the paint loops work before any
    /// audio is assigned.
    /// </summary>
    byte[] audio = new byte[0];
    /// <summary>
    /// Raised on release of a whole-track drag with the new TimeOrigin in seconds, and only when
    /// the pointer moved past half the system drag width. A subscriber must exist before the move
    /// strip is drawn or hit-tested.
    /// </summary>
    public event Action<double> TrackMoved;
    /// <summary>
    /// trackDragOrigin and trackDragOffset snapshot the view at press so CancelTrackDrag can
    /// restore both; trackDragSpan fixes the seconds-per-pixel scale at its press value for the
    /// whole drag.
    /// </summary>
    bool trackDrag;
    int trackDragX;
    double trackDragOrigin;
    double trackDragOffset;
    double trackDragSpan;
    /// <summary>
    /// A 24-pixel strip along the bottom, inset 4 px on each side, whose top never rises above y =
    /// 50; with Height 200 it spans y 172 to 196.
    /// </summary>
    Rectangle TrackMoveBounds {
        get { return new Rectangle(4, Math.Max(50, Height - 28), Math.Max(0, Width - 8), 24); }
    }
    /// <summary>
    /// Only single-track mode with gain editing enabled, non-empty audio and a TrackMoved
    /// subscriber can start a track move.
    /// </summary>
    bool TrackMoveHit(Point point) {
        return Clips == null && GainEnabled && Data.Length > 0 && TrackMoved != null
            && TrackMoveBounds.Contains(point);
    }
    /// <summary>
    /// Restores the origin and offset from the press snapshot, so the drag leaves no trace.
    /// OnMouseUp reads TimeOrigin before calling this, because afterwards it holds the old value
    /// again.
    /// </summary>
    void CancelTrackDrag() {
        if (!trackDrag) return;
        trackDrag = false;
        TimeOrigin = trackDragOrigin;
        Offset = trackDragOffset;
        Capture = false;
        Cursor = Cursors.IBeam;
        Invalidate();
    }
    /// <summary>
    /// Maximum absolute sample of each 256-sample block, built lazily in OnPaint; null means it
    /// must be rebuilt.
    /// </summary>
    int[] peaks;
    /// <summary>
    /// A and B are the selection ends in seconds and may be in either order, so every user applies
    /// Math.Min and Math.Max; A equal to B is an empty selection.
    /// </summary>
    public double A;
    public double B;
    /// <summary>
    /// A negative value means no playhead, and CursorTime then falls back to B.
    /// </summary>
    public double Playhead = -1;
    /// <summary>
    /// Offset is the second shown at the left edge, in the track's own time before TimeOrigin is
    /// added.
    /// </summary>
    public double Offset;
    /// <summary>
    /// Zoom 1 shows the whole ViewDuration; ZoomToTime keeps it at 1 or above.
    /// </summary>
    public double Zoom = 1;
    /// <summary>
    /// Assigning Data drops the peak cache, so the waveform is redrawn from the new samples.
    /// Samples changed inside the same array keep the old peaks until Data is assigned again.
    /// </summary>
    public byte[] Data {
        get {
            return audio;
        }
        set {
            audio = value;
            peaks = null;
        }
    }
    /// <summary>
    /// Raised after zoom, fit, pan and selection-drag changes, so a listener can sync scrollbars or
    /// time readouts.
    /// </summary>
    public event Action Changed;
    /// <summary>
    /// Raised by OnMouseUp for a short middle-button press that did not pan.
    /// </summary>
    public event Action MiddleTap;

    /// <summary>
    /// Carries the chosen gain in dB from a selection gain drag or from the double-click dialog.
    /// </summary>
    public event Action<double> GainCommitted;
    /// <summary>
    /// Times the middle-button press; a tap must be released within 500 ms.
    /// </summary>
    readonly System.Diagnostics.Stopwatch middlePress
        = new System.Diagnostics.Stopwatch();

    /// <summary>
    /// When false, every editing handle is disabled: gain line, tail handle, track strip, clip
    /// grips, bodies, volume lines and fade/edge handles.
    /// </summary>
    public bool GainEnabled = true;
    /// <summary>
    /// Marker positions in seconds; a marker's index plus one is the number shown on its flag.
    /// </summary>
    public List<double> Markers = new List<double>();

    /// <summary>
    /// When zero or more, the tail handle sits at this seam instead of the selection start, and it
    /// shows even with an empty selection.
    /// </summary>
    public double TailSeam = -1;
    /// <summary>
    /// True while a dropped file would replace the selection, which switches the selection tint and
    /// edge lines to green and shows a caption.
    /// </summary>
    public bool FileDropPreview;
    /// <summary>
    /// Insertion point in seconds for a dropped file, drawn as a green line; -1 hides it.
    /// </summary>
    public double FileDropInsertAt = -1;
    /// <summary>
    /// Places a 32×18 flag at y = 31, clamped between x = 2 and Width - 34. It returns
    /// Rectangle.Empty when the control is under 40×60, the marker lies past the end of Data, or it
    /// is off screen. For example, Width 800, Offset 0, ViewSpan 10 and time 5 give x = 400, so the
    /// flag starts at 400.
    /// </summary>
    public Rectangle MarkerFlag(double time)
    {
        double x = (time - Offset) / ViewSpan * Width;
        if (Width < 40 || Height < 60 || time > Data.Length / 88200.0
            || x < 0 || x > Width) return Rectangle.Empty;
        return new Rectangle(Math.Max(2, Math.Min(
            Width - 34, (int)x)), 31, 32, 18);
    }
    /// <summary>
    /// Returns the first marker whose flag contains the point, or whose line is within 6 px
    /// horizontally while the point is above y = 50. Markers with empty flags are never hit.
    /// </summary>
    public int MarkerHit(Point point)
    {
        for (int i = 0; i < Markers.Count; i++) {
            Rectangle flag = MarkerFlag(Markers[i]);
            if (!flag.IsEmpty && (flag.Contains(point) || (point.Y < 50
                && Math.Abs((Markers[i] - Offset) / ViewSpan * Width
                    - point.X) <= 6))) return i;
        }
        return -1;
    }
    /// <summary>
    /// Draws each visible marker as a dotted line from y = 50 to Height - 10, with its numbered
    /// flag on top.
    /// </summary>
    public void PaintMarkers(Graphics g)
    {
        using (Pen p = new Pen(
            Color.FromArgb(175, 149, 224))) {
            p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
            for (int i = 0; i < Markers.Count; i++) {
                Rectangle flag = MarkerFlag(Markers[i]);
                if (flag.IsEmpty) continue;
                float x = (float)Math.Max(
                    2, Math.Min(Width - 3,
                        (Markers[i] - Offset) / ViewSpan * Width));
                g.DrawLine(p, x, 50, x, Height - 10);
                using (SolidBrush b = new SolidBrush(
                    Color.FromArgb(85, 64, 122)))
                    g.FillRectangle(b, flag);
                // The label number is 1-based, while MarkerHit returns a 0-based index.
                g.DrawString("М" + (i + 1), Font, Brushes.Lavender,
                    flag.X + 2, flag.Y);
            }
        }
    }

    /// <summary>
    /// Raised on release of a tail drag that moved past half the drag width, with the new seam
    /// position in seconds.
    /// </summary>
    public event Action<double> TailMoved;
    bool tailDrag;
    int tailX;
    double tailOrigin;
    double tailPreview;
    /// <summary>
    /// The handle starts at the seam pixel (TailSeam, or else the selection start), clamped to the
    /// control, and runs up to 240 px without passing the right edge, at y 40–65.
    /// </summary>
    Rectangle TailBounds()
    {
        double seam = TailSeam >= 0 ? TailSeam : Math.Min(A, B);
        int x = (int)Math.Max(0,
            Math.Min(Width, (seam - Offset) / ViewSpan * Width));
        return new Rectangle(x, 40, Math.Min(240, Width - x), 25);
    }
    /// <summary>
    /// The handle exists only in single-track mode with gain editing enabled, and only when a seam
    /// is set or the selection covers at least one whole sample.
    /// </summary>
    bool TailHit(Point p)
    {
        return Clips == null && GainEnabled
            && (TailSeam >= 0 || Math.Abs(B - A) * 44100 >= 1)
            && TailBounds().Contains(p);
    }
    // Screen sample boundary for keyboard edits. Purely visual: nothing is
    // modified until the user explicitly commits an insertion/overwrite.
    public int InsertionByteAt(Point point)
    {
        // Points outside the waveform band (y 35 to Height - 10) give -1. The time is rounded to
        // the nearest sample and clamped to the sample count, so the end of the audio is a valid
        // answer. For example, Offset 1, ViewSpan 2, Width 1000 and X 250 give 1.5 s, sample 66150
        // and byte 132300, which is always even.
        if (point.X < 0 || point.X >= Width
            || point.Y < 35 || point.Y >= Height - 10) return -1;
        double seconds = Offset + (double)point.X / Math.Max(1, Width)
            * ViewSpan;
        int sample = (int)Math.Max(0, Math.Min(Data.Length / 2,
            Math.Round(seconds * 44100,
                MidpointRounding.AwayFromZero)));
        return sample * 2;
    }
    /// <summary>
    /// Unlike TimeAt this does not clamp the time: the point must lie in the waveform band, inside
    /// the selection (both ends inclusive) and within the audio's length.
    /// </summary>
    public bool SelectionHit(Point point)
    {
        double time = Offset + (double)point.X / Math.Max(1, Width)
            * ViewSpan;
        return point.X >= 0 && point.X < Width && point.Y >= 35
            && point.Y < Height - 10
            && time >= Math.Min(A, B) && time <= Math.Max(A, B)
            && time >= 0 && time <= Data.Length / 88200.0;
    }

    /// <summary>
    /// Opaque and AllPaintingInWmPaint skip the background erase because OnPaint clears the whole
    /// surface itself, and double buffering prevents flicker while dragging.
    /// </summary>
    public Wave()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
            | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        DoubleBuffered = true;
        BackColor = Color.FromArgb(37, 37, 37);
        Cursor = Cursors.IBeam;
    }

    /// <summary>
    /// Clamps to 0..Duration, so a selection drag cannot reach before the start or past the end;
    /// Math.Max(1, Width) avoids division by zero on a collapsed control.
    /// </summary>
    double TimeAt(int x)
    {
        return Math.Max(0, Math.Min(Duration,
            Offset + (double)x / Math.Max(1, Width) * ViewSpan));
    }
    /// <summary>
    /// drag is a left-button selection drag; pan, panMoved, panX, panY and panOffset track a
    /// middle-button pan and tell a tap from a pan.
    /// </summary>
    bool drag;
    bool pan;
    bool panMoved;
    int panX;
    int panY;
    double panOffset;
    /// <summary>
    /// Clip move state: press X, starting At, view span at press and the previewed position,
    /// applied only on release.
    /// </summary>
    int clipMouseX;
    double clipOrigin;
    double clipSpan;
    double clipPreview;
    /// <summary>
    /// Index into Clips of the clip being moved, or -1 when none is.
    /// </summary>
    int movingClip = -1;
    /// <summary>
    /// The last clip pressed. It is painted on top and preferred by the body and volume hit tests,
    /// and it survives the end of a gesture.
    /// </summary>
    int selectedClip = -1;
    /// <summary>
    /// Clip volume drag state: clip index (-1 when idle), press Y, previewed dB and the cap
    /// computed at press.
    /// </summary>
    int clipGainIndex = -1;
    int clipGainStartY;
    double clipGainPreview;
    double clipGainMaximum;
    /// <summary>
    /// Fade/edge drag state. shapeKind uses the codes listed above EdgeHit, and shapeOriginal is
    /// kept so each move reshapes from the press state rather than adding to the previous preview.
    /// </summary>
    int shapeIndex = -1;
    int shapeKind;
    int shapeMouseX;
    double shapeSpan;
    AudioClip shapeOriginal;
    AudioClip shapePreview;
    /// <summary>
    /// Supplies the maximum dB for a selection gain drag or the dialog; without it the cap is 24.
    /// </summary>
    public Func<double> GainLimit;
    /// <summary>
    /// Selection gain drag: press Y, previewed dB (0 when idle) and the cap read at press.
    /// </summary>
    bool gainDrag;
    int gainStartY;
    double gainPreview;
    double gainMaximum;
    /// <summary>
    /// A finished take painted over the waveform from RecordedAt; it can also make Duration longer
    /// than Data.
    /// </summary>
    public byte[] RecordedTake;
    /// <summary>
    /// Live recording peaks indexed at 100 entries per second from RecordedAt, and LiveBytes gives
    /// the recorded length for Duration. While LivePeaks is set, Duration ignores RecordedTake.
    /// </summary>
    public int[] LivePeaks;
    public long LiveBytes;
    public double RecordedAt;
    /// <summary>
    /// While true, CursorTime returns Playhead unclamped and the cursor is drawn in the playback
    /// colour.
    /// </summary>
    public bool GlobalPlayback;
    /// <summary>
    /// A non-null array switches painting and hit testing from the single waveform to clip mode.
    /// </summary>
    public AudioClip[] Clips;

    /// <summary>
    /// Where this track starts on the shared timeline, in seconds. Tick labels add it to Offset,
    /// and the offset limits subtract it, so the view is bounded in timeline time.
    /// </summary>
    public double TimeOrigin;
    /// <summary>
    /// Lets the view extend past this track's own Duration to cover a longer shared timeline.
    /// </summary>
    public double TimelineLength;

    public double ViewDuration {
        get { return Math.Max(Duration, TimelineLength); }
    }


    /// <summary>
    /// The longest of the audio, the live take or the finished take. For example, 882000 bytes of
    /// Data (10 s) with a 176400-byte take at RecordedAt 9 gives 11 s.
    /// </summary>
    public double Duration {
        get {
            return Math.Max(Data.Length / 88200.0,
                LivePeaks != null
                    ? RecordedAt + LiveBytes / 88200.0
                    : RecordedTake == null
                        ? 0
                        : RecordedAt + RecordedTake.Length / 88200.0);
        }
    }
    /// <summary>
    /// The 0.1 s floor keeps the seconds-to-pixels divisions finite when there is no audio.
    /// </summary>
    public double ViewSpan {
        get {
            return Math.Max(0.1, ViewDuration / Zoom);
        }
    }
    /// <summary>
    /// When zoomed in, the view may scroll half a view before the start; at Zoom 1 it is pinned to
    /// -TimeOrigin.
    /// </summary>
    public double MinViewOffset {
        get { return (Zoom > 1 ? -ViewSpan / 2 : 0) - TimeOrigin; }
    }
    /// <summary>
    /// When zoomed in, the left edge may reach half a view before ViewDuration. For example,
    /// ViewDuration 60, Zoom 4 and TimeOrigin 0 give span 15 and offsets from -7.5 to 52.5.
    /// </summary>
    public double MaxViewOffset {
        get { return (Zoom > 1 ? Math.Max(0,
            ViewDuration - ViewSpan / 2) : 0) - TimeOrigin; }
    }
    public double ClampViewOffset(double value)
    {
        return Math.Max(MinViewOffset, Math.Min(MaxViewOffset, value));
    }
    /// <summary>
    /// Resets to the whole track with its start at the left edge and notifies listeners.
    /// </summary>
    public void FitTrack()
    {
        Zoom = 1;
        Offset = -TimeOrigin;
        Invalidate();
        if (Changed != null) Changed();
    }
    /// <summary>
    /// Outside global playback the result is clamped to 0..Duration and prefers the playhead over
    /// the selection end B.
    /// </summary>
    public double CursorTime {
        get {
            if (GlobalPlayback) return Playhead;
            return Math.Max(0, Math.Min(Duration, Playhead >= 0 ? Playhead : B));
        }
    }
    /// <summary>
    /// Zooms around the cursor, which ZoomToTime then moves to the middle of the view.
    /// </summary>
    public void ZoomCentered(double factor)
    {
        ZoomToTime(factor, CursorTime);
    }
    /// <summary>
    /// Converts the pointer column to seconds; the time under the pointer is then moved to the
    /// centre rather than staying under the pointer.
    /// </summary>
    public void ZoomAtPointer(double factor, int x)
    {
        ZoomToTime(factor, Offset + (double)x / Math.Max(1, Width) * ViewSpan);
    }
    public void ZoomToTime(double factor, double anchor)
    {
        // The anchor ends up half a view from the left edge, centred, before clamping.
        const double anchorFraction = 0.5;
        // Same floor as ViewSpan, used to cap zoom so a view never gets shorter than a tenth of a
        // second.
        const double minimumViewSeconds = 0.1;
        
        // A non-positive or non-finite factor is ignored, while a non-finite anchor falls back to
        // the start.
        if (double.IsNaN(factor) || double.IsInfinity(factor) || factor <= 0)
            return;
        if (double.IsNaN(anchor) || double.IsInfinity(anchor)) anchor = 0;
        // With nothing to show, zooming would divide by a zero duration, so the view is only
        // reset.
        if (ViewDuration <= 0) {
            FitTrack();
            return;
        }
        // The anchor is clamped to the timeline in Offset coordinates, which are shifted by
        // TimeOrigin.
        anchor = Math.Max(-TimeOrigin,
            Math.Min(ViewDuration - TimeOrigin, anchor));
        // The zoom is capped at 4096 and at the level that leaves 0.1 s in view; for ViewDuration
        // 60 that is 600.
        double maximumZoom = Math.Min(4096.0,
            Math.Max(1.0, ViewDuration / minimumViewSeconds));
        Zoom = Math.Max(1.0,
            Math.Min(maximumZoom, Zoom * factor));
        double span = ViewSpan;
        // For example, ViewDuration 60, Zoom 1, factor 1.3 and anchor 30 give Zoom 1.3, span about
        // 46.15 and Offset about 6.92, which is within the limit of 36.92. Back at Zoom 1 the view
        // snaps to the start.
        Offset = Zoom == 1 ? -TimeOrigin
            : ClampViewOffset(anchor - anchorFraction * span);
        Invalidate();
        if (Changed != null) Changed();
    }
    /// <summary>
    /// Taking focus on hover lets wheel and key input reach this control without a click.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        Focus();
    }
    /// <summary>
    /// Each layer is drawn over the previous one: time ticks, waveform or clips, takes, selection,
    /// gain line, tail handle, drop caption, move strip, clip grips, markers, cursor and then the
    /// drop line.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        Graphics g = e.Graphics;
        g.Clear(BackColor);
        // Below 50 px there is no room for the 35 px header and the 10 px footer the layout
        // assumes.
        if (Width < 2 || Height < 50)
            return;
        double span = ViewSpan;
        using (Pen p = new Pen(Color.FromArgb(70, 70, 70)))
            g.DrawLine(p, 0, Height / 2, Width, Height / 2);
        // Nine labels at eighths of the view show timeline time (TimeOrigin added). Labels outside
        // 0..ViewDuration are skipped, and the rest are shifted to stay inside the control.
        for (int i = 0; i <= 8; i++) {
            float x = Width * i / 8f;
            double time = Offset + TimeOrigin
                + span * i / 8;
            if (time < 0 || time > ViewDuration)
                continue;
            var ts = TimeSpan.FromSeconds(time);
            string text = ts.ToString("hh\\:mm\\:ss\\.ff");
            float width = g.MeasureString(text, Font).Width;
            g.DrawString(text, Font, Brushes.Gray,
                Math.Max(0, Math.Min(Width - width, x - width / 2)), 10);
        }

        if (Clips == null)
        {
            int frames = Data.Length / 2;
            // Each little-endian pair is cast to short to get its sign, and each 256-sample block
            // keeps the largest magnitude.
            if (peaks == null) {
                peaks = new int[(frames + 255) / 256];
                for (int i = 0; i < frames; i++) {
                    int sample = (short)(Data[i * 2] | Data[i * 2 + 1] << 8);
                    peaks[i / 256] = Math.Max(
                        peaks[i / 256], Math.Abs(sample));
                }
            }
            using (Pen p = new Pen(Color.FromArgb(124, 192, 207)))
                for (int x = 0; x < Width; x++) {
                    int start = (int)Math.Max(0,
                        Math.Min(
                            frames, (Offset + span * x / Width) * 44100));
                    int end = (int)Math.Max(0,
                        Math.Min(
                            frames, (Offset + span * (x + 1) / Width)
                            * 44100 + 1));
                    int peak = 0;
                    for (int i = start; i < end; i++) {
                        // Whole aligned blocks use the cache and skip 256 samples. For example,
                        // for range 1000–2000 samples 1000–1023 and 1792–1999 are read directly
                        // and 1024–1791 come from three cached blocks.
                        if (i % 256 == 0 && i + 256 <= end) {
                            peak = Math.Max(peak, peaks[i / 256]);
                            i += 255;
                            continue;
                        }
                        int sample = (short)(
                            Data[i * 2] | Data[i * 2 + 1] << 8);
                        peak = Math.Max(peak, Math.Abs(sample));
                    }
                    double time = Offset + span * (x + 0.5) / Width;
                    // During a selection gain drag, columns inside the selection are scaled by
                    // 10^(dB/20), so +6 dB almost doubles them.
                    double previewLinear = gainDrag
                        && time >= Math.Min(A, B)
                        && time <= Math.Max(A, B)
                        ? Math.Pow(10, gainPreview / 20) : 1;
                    // The half-height minus a 45 px margin is the full-scale amplitude, and a
                    // boosted preview is clipped to it.
                    float y = (float)(Math.Max(0, Height / 2 - 45)
                        * Math.Min(1,
                            peak / 32768.0 * previewLinear));
                    g.DrawLine(p, x, Height / 2 - y, x, Height / 2 + y);
                }
        }
        else {
            PaintClipWaves(g);
        }

        // The finished take gets a green background and is scanned sample by sample, without a
        // peak cache.
        if (RecordedTake != null && RecordedTake.Length > 0) {
            double takeStart = (RecordedAt - Offset) / span * Width;
            double takeEnd = (RecordedAt + RecordedTake.Length
                / 88200.0 - Offset) / span * Width;
            int x1 = (int)Math.Max(0, Math.Min(Width, takeStart));
            int x2 = (int)Math.Max(0, Math.Min(Width, takeEnd));
            using (SolidBrush b = new SolidBrush(Color.FromArgb(31, 46, 40)))
                g.FillRectangle(b, x1, 35,
                    Math.Max(0, x2 - x1), Math.Max(0, Height - 45));
            using (Pen p = new Pen(Color.FromArgb(118, 225, 159), 1))
                for (int x = x1; x < x2; x++) {
                    int start = (int)Math.Max(0, Math.Min(
                        RecordedTake.Length / 2,
                        (Offset + span * x / Width - RecordedAt) * 44100));
                    int end = (int)Math.Max(0, Math.Min(RecordedTake.Length / 2,
                        (Offset + span * (x + 1) / Width - RecordedAt) * 44100 + 1));
                    int peak = 0;
                    for (int i = start; i < end; i++)
                        peak = Math.Max(
                            peak, Math.Abs((int)BitConverter.ToInt16(
                                RecordedTake, i * 2)));
                    float y = (float)(Math.Max(0, Height / 2 - 45) * peak / 32768.0);
                    g.DrawLine(p, x, Height / 2 - y, x, Height / 2 + y);
                }
        }
        // Live peaks arrive at 100 per second, so a column covers (seconds × 100) entries plus
        // one.
        if (LivePeaks != null) {
            double start = (RecordedAt - Offset) / span * Width;
            double end = (RecordedAt + LiveBytes / 88200.0 - Offset)
                / span * Width;
            int x1 = (int)Math.Max(0, Math.Min(Width, start));
            int x2 = (int)Math.Max(0, Math.Min(Width, end));
            using (SolidBrush background = new SolidBrush(
                Color.FromArgb(31, 46, 40)))
                g.FillRectangle(background, x1, 35,
                    Math.Max(0, x2 - x1),
                    Math.Max(0, Height - 45));
            using (Pen pen = new Pen(Color.FromArgb(118, 225, 159)))
                for (int x = x1; x < x2; x++) {
                    int firstPeak = (int)Math.Max(0, Math.Min(LivePeaks.Length,
                        (Offset + span * x / Width - RecordedAt) * 100));
                    int lastPeak = (int)Math.Max(0, Math.Min(LivePeaks.Length,
                        (Offset + span * (x + 1) / Width - RecordedAt) * 100 + 1));
                    int peak = 0;
                    for (int i = firstPeak; i < lastPeak; i++)
                        peak = Math.Max(peak, LivePeaks[i]);
                    float y = (float)(Math.Max(0, Height / 2 - 45) * peak / 32768.0);
                    g.DrawLine(pen, x, Height / 2 - y, x, Height / 2 + y);
                }
        }
        // The selection is tinted only where it overlaps the view, and each edge line only when
        // that edge is on screen. A minimum width of 1 keeps an empty selection visible.
        double x1Edge = (Math.Min(A, B) - Offset) / span * Width;
        double x2Edge = (Math.Max(A, B) - Offset) / span * Width;
        if (x2Edge >= 0 && x1Edge <= Width) {
            float left = (float)Math.Max(0, Math.Min(Width, x1Edge));
            float right = (float)Math.Max(0, Math.Min(Width, x2Edge));
            using (SolidBrush b = new SolidBrush(FileDropPreview
                    ? Color.FromArgb(90, 85, 214, 148)
                    : Color.FromArgb(65, 230, 75, 95)))
                g.FillRectangle(b,
                    left, 35,
                    Math.Max(1, right - left), Math.Max(0, Height - 45));
            using (Pen p = new Pen(FileDropPreview ? Color.LightGreen : Color.Salmon, 2))
            {
                if (x1Edge >= 0 && x1Edge <= Width)
                    g.DrawLine(p, left, 35, left, Height - 10);
                if (x2Edge >= 0 && x2Edge <= Width)
                    g.DrawLine(p, right, 35, right, Height - 10);
            }
        }
        // The gain line needs a selection of at least one sample and a visible width of at least 8
        // px, the same rule GainHit uses.
        if (GainEnabled && Math.Abs(B - A) * 44100 >= 1)
        {
            Rectangle handle = GainBounds();
            if (handle.Width >= 8) {
                // The line moves 3 px per dB up from GainBaseY and is clamped between y = 45 and
                // Height - 20.
                int y = Math.Max(45, Math.Min(Height - 20,
                    GainBaseY - (int)(gainPreview * 3)));
                using (Pen p = new Pen(Color.FromArgb(244, 215, 120),
                    gainDrag ? 3 : 2))
                    g.DrawLine(p, handle.Left, y, handle.Right, y);
                int grip = handle.Left + handle.Width / 2;
                using (SolidBrush b = new SolidBrush(
                    Color.FromArgb(244, 215, 120)))
                    g.FillEllipse(b, grip - 5, y - 5, 10, 10);
                // The three-section format gives an explicit plus sign, a true minus sign and a
                // bare 0.0 for zero.
                string text = gainDrag
                    ? gainPreview.ToString("+0.0;−0.0;0.0") + " дБ"
                    : "Громкость ↑↓";
                SizeF textSize = g.MeasureString(text, Font);
                float textX = Math.Max(2, Math.Min(
                    Width - textSize.Width - 4,
                    grip - textSize.Width / 2));
                using (SolidBrush b = new SolidBrush(Color.FromArgb(37, 37, 37)))
                    g.FillRectangle(
                        b, textX - 2, y - 27,
                        textSize.Width + 4, 22);
                g.DrawString(text, Font, Brushes.Khaki,
                    textX, y - 26);
            }
        }
        // Same conditions as TailHit, so the handle is drawn exactly where it can be pressed.
        if (Clips == null && GainEnabled
            && (TailSeam >= 0 || Math.Abs(B - A) * 44100 >= 1))
        {
            Rectangle tail = TailBounds();
            using (SolidBrush b = new SolidBrush(Color.FromArgb(45, 85, 77)))
                g.FillRectangle(b, tail);
            g.DrawString(TailSeam >= 0 ? "↔ Подогнать стык / хвост" : "↔ Перетащить дубль с хвостом",
                Font, Brushes.LightGreen, tail.X + 3, tail.Y + 2);
        }
        // While the tail is being dragged, a thick line shows where the seam will land.
        if (tailDrag) {
            float x = (float)Math.Max(0, Math.Min(
                Width, (tailPreview - Offset) / span * Width));
            using (Pen p = new Pen(Color.LightGreen, 3))
                g.DrawLine(p, x, 40, x, Height - 10);
        }
        // Caption for a pending drop, either replacing the selection or inserting at
        // FileDropInsertAt.
        if (FileDropPreview || FileDropInsertAt >= 0) {
            string text = FileDropPreview
                ? "Отпустите файл — заменить выделение"
                : "Отпустите файл — вставить фразу";
            SizeF size = g.MeasureString(text, Font);
            float width = Math.Min(Width - 16, size.Width + 16);
            using (SolidBrush b = new SolidBrush(
                Color.FromArgb(28, 67, 46)))
                g.FillRectangle(b, 8, Height - 39, width, 28);
            g.DrawString(text, Font, Brushes.LightGreen, 14, Height - 35);
        }
        // During a drag the strip shows the new start in timeline time; otherwise it shows a hint.
        if (Clips == null && Data.Length > 0 && TrackMoved != null) {
            Rectangle b = TrackMoveBounds;
            using (SolidBrush f = new SolidBrush(trackDrag
                ? Color.FromArgb(49, 95, 120)
                : Color.FromArgb(39, 56, 67)))
                g.FillRectangle(f, b);
            string text = trackDrag
                ? "↔ Начало: " + TimeSpan.FromSeconds(
                    TimeOrigin).ToString("hh\\:mm\\:ss\\.ff")
                : "↔ Передвинуть звук целиком — тяните здесь";
            g.DrawString(text, Font, Brushes.LightBlue,
                b.X + 7, b.Y + 3);
        }
        PaintClips(g);
        PaintMarkers(g);
        if (Data.Length > 0)
        {
            // The cursor is drawn with a dark shadow and a triangle on top, yellow while playing
            // and white at rest, and clamped 2 px inside the edges.
            double x = (CursorTime - Offset) / span * Width;
            if (x >= 0 && x <= Width) {
                float line = (float)Math.Max(2, Math.Min(Width - 3, x));
                Color markerColor = GlobalPlayback || Playhead >= 0
                    ? Color.FromArgb(255, 220, 100)
                    : Color.White;
                using (Pen shadow = new Pen(Color.FromArgb(25, 25, 25), 5))
                    g.DrawLine(shadow, line, 31, line, Height - 8);
                using (Pen pen = new Pen(markerColor, 2))
                    g.DrawLine(pen, line, 31, line, Height - 8);
                using (SolidBrush marker = new SolidBrush(markerColor))
                    g.FillPolygon(marker, new PointF[] {
                        new PointF(line - 7, 27),
                        new PointF(line + 7, 27),
                        new PointF(line, 37)
                    });
            }
        }
        // The drop insertion line is drawn last so it stays visible above the cursor.
        if (FileDropInsertAt >= 0) {
            double x = (FileDropInsertAt - Offset) / span * Width;
            if (x >= 0 && x <= Width) {
                float line = (float)Math.Max(2, Math.Min(Width - 3, x));
                using (Pen p = new Pen(Color.LightGreen, 4))
                    g.DrawLine(p, line, 35, line, Height - 10);
                using (SolidBrush b = new SolidBrush(Color.LightGreen))
                    g.FillPolygon(b, new PointF[] {
                        new PointF(line - 7, 28),
                        new PointF(line + 7, 28),
                        new PointF(line, 38)
                    });
            }
        }
    }
    /// <summary>
    /// Any gesture already under way blocks a new one. Order of priority: fade/edge handle, clip
    /// volume line, clip grip or body, track strip, tail, gain line, then middle pan and left
    /// selection. Shift skips every clip hit, so it always starts a plain selection over clips.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        base.OnMouseDown(e);
        if (shapeIndex >= 0 || clipGainIndex >= 0)
            return;
        if (movingClip >= 0)
            return;
        if (trackDrag)
            return;
        int edgeKind;
        int edgeIndex = EdgeHit(e.Location, out edgeKind);
        if (e.Button == MouseButtons.Left && (ModifierKeys & Keys.Shift) == 0
            && edgeIndex >= 0)
        {
            BeginShape(edgeIndex, edgeKind, e.X);
            return;
        }
        int gainIndex = ClipGainHit(e.Location);
        if (e.Button == MouseButtons.Left && (ModifierKeys & Keys.Shift) == 0
            && gainIndex >= 0)
        {
            BeginClipGain(gainIndex, e.Y);
            return;
        }
        int clip = (ModifierKeys & Keys.Shift) != 0 ? -1 : ClipHit(e.Location);
        // A press on the selection gain line must not grab the clip body lying beneath it.
        if (clip < 0 && (ModifierKeys & Keys.Shift) == 0
            && !GainHit(e.Location))
            clip = ClipBodyHit(e.Location);
        // Pressing a clip selects it and starts a move from its current At; whether it was a click
        // or a drag is decided on release.
        if (e.Button == MouseButtons.Left && clip >= 0) {
            selectedClip = clip;
            movingClip = clip;
            clipMouseX = e.X;
            clipOrigin = Clips[clip].At;
            clipPreview = clipOrigin;
            clipSpan = ViewSpan;
            Capture = true;
            Cursor = Cursors.SizeWE;
            return;
        }
        if (e.Button == MouseButtons.Left && TrackMoveHit(e.Location)) {
            trackDrag = true;
            trackDragX = e.X;
            trackDragOrigin = TimeOrigin;
            trackDragOffset = Offset;
            trackDragSpan = ViewSpan;
            Capture = true;
            Cursor = Cursors.SizeWE;
            return;
        }
        if (e.Button == MouseButtons.Left && TailHit(e.Location)) {
            tailDrag = true;
            tailX = e.X;
            tailOrigin = TailSeam >= 0 ? TailSeam
                : Math.Min(A, B);
            tailPreview = tailOrigin;
            Capture = true;
            Cursor = Cursors.SizeWE;
            return;
        }
        if (e.Button == MouseButtons.Left && GainHit(e.Location))
        {
            // The cap is read once per press, so the drag preview stays within it.
            gainMaximum = GainLimit != null ? GainLimit() : 24;
            gainDrag = true;
            gainStartY = e.Y;
            gainPreview = 0;
            Capture = true;
            Cursor = Cursors.SizeNS;
            Invalidate();
            return;
        }

        // The middle branch does not return, but the left branch below is for the left button
        // only, so one press never starts both.
        if (e.Button == MouseButtons.Middle)
        {
            pan = true;
            panMoved = false;
            panX = e.X;
            panY = e.Y;
            middlePress.Restart();
            panOffset = Offset;
            Capture = true;
            Cursor = Cursors.Hand;
        }

        if (e.Button == MouseButtons.Left)
        {
            Playhead = -1;
            // A plain left press collapses the selection at the pointer and clears the playhead.
            A = B = TimeAt(e.X);
            drag = true;
            Capture = true;
            Invalidate();
        }
    }
    /// <summary>
    /// Each active gesture handles the move alone and returns, in the same priority order as
    /// OnMouseDown.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (shapeIndex >= 0) {
            UpdateShape(e.X);
            return;
        }
        if (clipGainIndex >= 0) {
            // 3 px per dB, rounded to half a dB and clamped to -24..cap. For example, 10 px up
            // gives 10/3×2 ≈ 6.67, rounded to 7, halved to 3.5 dB.
            clipGainPreview = Math.Max(-24, Math.Min(clipGainMaximum,
                Math.Round((clipGainStartY - e.Y) / 3.0 * 2) / 2));
            Invalidate();
            return;
        }
        if (movingClip >= 0) {
            // The previewed start is kept within 0..21600 s of timeline time, converted back to
            // track time by subtracting TimeOrigin.
            clipPreview = Math.Max(-TimeOrigin,
                Math.Min(21600 - TimeOrigin,
                    clipOrigin + (double)(e.X - clipMouseX)
                        / Math.Max(1, Width) * clipSpan));
            Invalidate();
            return;
        }
        if (trackDrag) {
            // The new origin is rounded to a whole sample and kept within 0..21600 s. Offset is
            // adjusted so that Offset + TimeOrigin stays constant, so the view stays fixed on the
            // timeline while the audio slides.
            TimeOrigin = Math.Round(Math.Max(0,
                Math.Min(21600,
                    trackDragOrigin + (double)(e.X - trackDragX)
                        / Math.Max(1, Width) * trackDragSpan))
                * 44100) / 44100;
            Offset = trackDragOffset + trackDragOrigin - TimeOrigin;
            Invalidate();
            return;
        }
        if (tailDrag) {
            // Unlike the other drags, this uses the current ViewSpan, and the seam cannot go
            // before 0.
            tailPreview = Math.Max(0, tailOrigin
                + (double)(e.X - tailX) / Math.Max(1, Width) * ViewSpan);
            Invalidate();
            return;
        }
        if (gainDrag)
        {
            gainPreview = Math.Max(-24, Math.Min(gainMaximum,
                Math.Round((gainStartY - e.Y) / 3.0 * 2) / 2));
            Invalidate();
            return;
        }
        // The hover cursor is updated only when no pan or selection drag is active, using the same
        // tests as OnMouseDown.
        if (!pan && !drag)
            Cursor = EdgeCursor(e.Location) ? Cursors.SizeWE
                : ClipGainHit(e.Location) >= 0 ? Cursors.SizeNS
                    : (ClipBodyHit(e.Location) >= 0 || ClipHit(e.Location) >= 0
                       || TrackMoveHit(e.Location) || TailHit(e.Location) ? Cursors.SizeWE
                    : GainHit(e.Location) ? Cursors.SizeNS : Cursors.IBeam);
        if (pan)
        {
            // Panning starts only after the pointer passes half the system drag size, so a still
            // middle press can still count as a tap.
            if (Math.Abs(e.X - panX) > SystemInformation.DragSize.Width / 2
                    || Math.Abs(e.Y - panY) > SystemInformation.DragSize.Height / 2)
                panMoved = true;
            if (panMoved) {
                double span = ViewSpan;
                // Dragging right moves the view earlier; the result is clamped like any other
                // scroll.
                Offset = ClampViewOffset(panOffset - (double)(e.X - panX) / Math.Max(
                    1, Width) * span);
                Invalidate();
                if (Changed != null)
                    Changed();
            }
        }

        // B follows the pointer while A stays where the press happened.
        if (drag)
        {
            Playhead = -1;
            B = TimeAt(e.X);
            Invalidate();
            if (Changed != null)
                Changed();
        }
    }
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // The wheel is ignored during a gain drag so the gain preview's view is not changed.
        if (gainDrag) return;
        base.OnMouseWheel(e);
        
        // Each 120-unit notch pans 15% of the view with Shift, or otherwise zooms by 1.3 at the
        // pointer; a 240-unit delta zooms by 1.69.
        if ((ModifierKeys & Keys.Shift) != 0)
        {
            double span = ViewSpan;
            Offset = ClampViewOffset(Offset - e.Delta / 120.0 * span * .15);
            Invalidate();
            if (Changed != null)
                Changed();
        }
        else
        {
            ZoomAtPointer(Math.Pow(1.3, e.Delta / 120.0), e.X);
        }
    }
    /// <summary>
    /// A double click on the selection's volume line opens the precise GainDialog, capped by
    /// GainLimit; its audition plays the selection with the chosen gain, and Apply commits through
    /// GainCommitted like a drag.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button != MouseButtons.Left || !GainHit(e.Location) || GainCommitted == null) return;
        double maximum = GainLimit != null ? GainLimit() : 24;
        // The selection is clamped to Duration and converted to whole samples, then doubled to
        // stay even. The end is also capped at Data.Length, because Duration may include a take
        // beyond the data.
        int start = (int)(Math.Max(0, Math.Min(Duration, Math.Min(A, B))) * 44100) * 2;
        int end = Math.Min(Data.Length, (int)(Math.Max(0, Math.Min(Duration, Math.Max(A, B))) * 44100) * 2);
        Playback player = null;
        double? chosen = null;
        try {
            // Each audition stops the previous player, copies the selection and amplifies only the
            // copy, so Data itself is unchanged until GainCommitted is handled.
            using (GainDialog dialog = new GainDialog(maximum, delegate(double db) {
                if (player != null) player.Dispose();
                byte[] part = new byte[Math.Max(0, end - start)];
                Buffer.BlockCopy(Data, start, part, 0, part.Length);
                AudioEdits.Amplify(part, 0, part.Length, db);
                player = new Playback(part);
            })) {
                if (dialog.ShowDialog(FindForm()) == DialogResult.OK) chosen = dialog.GainDb;
            }
        } finally { if (player != null) player.Dispose(); }
        // The commit happens after the dialog has closed and its player is gone.
        if (chosen != null) GainCommitted(chosen.Value);
    }

    /// <summary>
    /// At least 140 px or a third of the height, but never below Height - 35 or above 70. Height
    /// 300 gives 140 and Height 600 gives 200.
    /// </summary>
    int GainBaseY {
        get {
            return Math.Max(70, Math.Min(Height - 35,
                Math.Max(140, Height / 3)));
        }
    }
    /// <summary>
    /// A 14 px band centred on the gain baseline, spanning the visible part of the selection.
    /// </summary>
    Rectangle GainBounds()
    {
        double span = ViewSpan;
        int left = (int)Math.Max(0,
            Math.Min(Width, (Math.Min(A, B) - Offset) / span * Width));
        int right = (int)Math.Max(0,
            Math.Min(Width, (Math.Max(A, B) - Offset) / span * Width));
        return new Rectangle(left, GainBaseY - 7,
            Math.Max(0, right - left), 14);
    }
    bool GainHit(Point point)
    {
        // Needs gain editing, a selection of at least one sample and a visible width of 8 px,
        // matching what OnPaint draws.
        if (!GainEnabled || Math.Abs(B - A) * 44100 < 1)
            return false;
        Rectangle handle = GainBounds();
        return handle.Width >= 8 && GainBounds().Contains(point);
    }
    /// <summary>
    /// Escape or Ctrl+Z cancels the single active gesture in priority order and consumes the key; a
    /// tail drag responds to Escape alone. With no gesture active, keys pass on to the base
    /// handler.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys key)
    {
        if (shapeIndex >= 0 && (key == Keys.Escape || key == (Keys.Z | Keys.Control))) {
            CancelShape();
            return true;
        }
        if (clipGainIndex >= 0
            && (key == Keys.Escape || key == (Keys.Z | Keys.Control))) {
            CancelClipGain();
            return true;
        }
        if (movingClip >= 0
            && (key == Keys.Escape || key == (Keys.Z | Keys.Control))) {
            CancelClipDrag();
            return true;
        }
        if (trackDrag
            && (key == Keys.Escape || key == (Keys.Z | Keys.Control))) {
            CancelTrackDrag();
            return true;
        }
        if (tailDrag && key == Keys.Escape) {
            tailDrag = false;
            Capture = false;
            Invalidate();
            return true;
        }
        if (gainDrag && (key == Keys.Escape
            || key == (Keys.Z | Keys.Control)))
        {
            gainDrag = false;
            gainPreview = 0;
            Capture = false;
            Invalidate();
            return true;
        }
        return base.ProcessCmdKey(ref msg, key);
    }
    /// <summary>
    /// Each gesture copies its preview before its cancel method clears it, then raises its event,
    /// so handlers see an idle control. A release of another button during a gesture is ignored.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (shapeIndex >= 0) {
            if (e.Button != MouseButtons.Left) return;
            int index = shapeIndex;
            AudioClip shaped = shapePreview;
            CancelShape();
            // Raised on every left release of a shape drag, including one with no movement.
            if (ClipEdgeCommitted != null) ClipEdgeCommitted(index, shaped);
            base.OnMouseUp(e);
            return;
        }
        if (clipGainIndex >= 0) {
            if (e.Button != MouseButtons.Left) return;
            int index = clipGainIndex;
            double committed = clipGainPreview;
            CancelClipGain();
            // A change of practically zero dB is not committed.
            if (Math.Abs(committed) > .0001 && ClipGainCommitted != null)
                ClipGainCommitted(index, committed);
            base.OnMouseUp(e);
            return;
        }
        if (movingClip >= 0) {
            if (e.Button != MouseButtons.Left) return;
            int index = movingClip;
            double target = clipPreview;
            // A clip press that did not move acts as a click and sets the cursor at the pointer
            // instead of moving the clip.
            bool moved = Math.Abs(e.X - clipMouseX)
                > SystemInformation.DragSize.Width / 2;
            CancelClipDrag();
            if (!moved) {
                Playhead = -1;
                A = B = TimeAt(e.X);
            }
            if (moved && ClipMoved != null) ClipMoved(index, target);
            base.OnMouseUp(e);
            return;
        }
        if (trackDrag) {
            if (e.Button != MouseButtons.Left) return;
            double target = TimeOrigin;
            bool moved = Math.Abs(e.X - trackDragX)
                > SystemInformation.DragSize.Width / 2;
            CancelTrackDrag();
            if (moved && TrackMoved != null) TrackMoved(target);
            base.OnMouseUp(e);
            return;
        }
        if (tailDrag && e.Button == MouseButtons.Left) {
            double seconds = tailPreview;
            bool moved = Math.Abs(e.X - tailX)
                > SystemInformation.DragSize.Width / 2;
            tailDrag = false;
            Capture = false;
            Invalidate();
            if (moved && TailMoved != null) TailMoved(seconds);
            base.OnMouseUp(e);
            return;
        }
        if (gainDrag) {
            if (e.Button != MouseButtons.Left) return;
            double commit = gainPreview;
            gainDrag = false;
            gainPreview = 0;
            Capture = false;
            Cursor = Cursors.IBeam;
            Invalidate();
            if (Math.Abs(commit) > .0001 && GainCommitted != null)
                GainCommitted(commit);
            base.OnMouseUp(e);
            return;
        }
        // A tap is a middle press that never started panning, lasted at most 500 ms, stayed within
        // half the drag size and ended inside the control.
        bool middleTap = e.Button == MouseButtons.Middle && pan
            && !panMoved && middlePress.ElapsedMilliseconds <= 500
            && Math.Abs(e.X - panX)
                <= SystemInformation.DragSize.Width / 2
            && Math.Abs(e.Y - panY)
                <= SystemInformation.DragSize.Height / 2
            && ClientRectangle.Contains(e.Location);
        // Common end of pan and selection gestures, which raise no event of their own.
        middlePress.Stop();
        drag = false;
        pan = false;
        Cursor = Cursors.IBeam;
        Capture = false;
        base.OnMouseUp(e);
        if (middleTap && MiddleTap != null) {
            MiddleTap();
        }
    }
    /// <summary>
    /// Losing capture aborts every gesture without raising events. The cancel methods themselves
    /// release capture and re-enter here, but each returns early once its index is -1.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        if (!Capture) {
            CancelShape();
            CancelClipGain();
            CancelClipDrag();
            CancelTrackDrag();
            tailDrag = false;
            gainDrag = false;
            gainPreview = 0;
            Invalidate();
            pan = false;
            drag = false;
            Cursor = Cursors.IBeam;
        }
    }
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);

        // Repaints after a resize, since every layout rectangle depends on Width and Height.
        Invalidate();
    }
    /// <summary>
    /// Leaves global playback mode, clamps the playhead and recentres the view only when the
    /// playhead is off screen.
    /// </summary>
    public void ShowPlayhead(double seconds)
    {
        GlobalPlayback = false;
        Playhead = Math.Max(0, Math.Min(Duration, seconds));
        double span = ViewSpan;
        if (Playhead < Offset || Playhead > Offset + span)
            Offset = ClampViewOffset(Playhead - span / 2);
        Invalidate();
    }

    /// <summary>
    /// Raised with the clip index and its new start in seconds after a clip move that passed the
    /// drag threshold.
    /// </summary>
    public event Action<int, double> ClipMoved;
    /// <summary>
    /// Grip bars stack upwards 26 px per index from Height - 28, never above y = 50, with a minimum
    /// width of 24 px. For example, Height 300 and index 2 give y = 220.
    /// </summary>
    Rectangle ClipGrip(int i, double at)
    {
        double start = (at - Offset) / ViewSpan * Width;
        double end = (at + Clips[i].Length / 88200.0 - Offset) / ViewSpan * Width;
        if (end < 0 || start > Width) return Rectangle.Empty;
        int x = (int)Math.Max(2, Math.Min(Width - 2, start));
        return new Rectangle(x,
            Math.Max(50, Height - 28 - 26 * i),
            Math.Max(0, Math.Min(Width - 2, (int)Math.Max(start + 24, end)) - x), 24);
    }
    /// <summary>
    /// Searches from the highest index down, so the grip drawn last wins.
    /// </summary>
    int ClipHit(Point point)
    {
        if (!GainEnabled || Clips == null) return -1;
        for (int i = Clips.Length - 1; i >= 0; i--)
            if (ClipGrip(i, Clips[i].At).Contains(point)) return i;
        return -1;
    }
    void CancelClipDrag()
    {
        if (movingClip < 0) return;
        movingClip = -1;
        Capture = false;
        Cursor = Cursors.IBeam;
        Invalidate();
    }
    /// <summary>
    /// A clip being moved is drawn at its previewed position and in a brighter colour.
    /// </summary>
    void PaintClips(Graphics g)
    {
        if (Clips == null) return;
        for (int i = 0; i < Clips.Length; i++) {
            Rectangle r = ClipGrip(i, movingClip == i ? clipPreview : Clips[i].At);
            if (r.IsEmpty) continue;
            using (SolidBrush b = new SolidBrush(movingClip == i
                ? Color.FromArgb(57, 113, 136) : Color.FromArgb(38, 71, 87)))
                g.FillRectangle(b, r);
            using (Pen p = new Pen(Color.FromArgb(103, 180, 205)))
                g.DrawRectangle(p, r.X, r.Y,
                    Math.Max(0, r.Width - 1), r.Height - 1);
            TextRenderer.DrawText(g, "↔ " + (i + 1) + ". " + Clips[i].Name,
                Font, new Rectangle(r.X + 4, r.Y + 2,
                    Math.Max(0, r.Width - 8), r.Height - 4),
                Color.LightBlue,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        }
    }
    /// <summary>
    /// Bodies fill y = 50 down to just above the grip stack, at least 20 px tall and at least 6 px
    /// wide. For example, Height 400 with 3 clips gives a bottom of 288, so the height is 238.
    /// Length comes from DisplayClip, so a shape preview widens the body live.
    /// </summary>
    Rectangle ClipBody(int index, double at)
    {
        int top = Math.Max(80, Height - 34 - 26 * (Clips == null ? 0 : Clips.Length));
        double s = (at - Offset) / ViewSpan * Width;
        double e = (at + DisplayClip(index).Length / 88200.0 - Offset) / ViewSpan * Width;
        if (e < 0 || s > Width) return Rectangle.Empty;
        int x = (int)Math.Max(0, Math.Min(Width, s));
        return new Rectangle(x, 50,
            Math.Max(0, (int)Math.Min(Width, Math.Max(s + 6, e)) - x),
            Math.Max(20, top - 50));
    }
    /// <summary>
    /// With Ctrl, repeated presses cycle through overlapping bodies, starting after the selected
    /// one. For example, hits [0, 2] with clip 2 selected return 0, and with none selected they
    /// return the first hit. Without Ctrl, the selected clip wins, then the highest index.
    /// </summary>
    int ClipBodyHit(Point p)
    {
        if (!GainEnabled || Clips == null || p.Y < 50) return -1;
        if ((ModifierKeys & Keys.Control) != 0) {
            int[] hit = Enumerable.Range(0, Clips.Length).Where(
                i => ClipBody(i, Clips[i].At).Contains(p)).ToArray();
            if (hit.Length > 0)
                return hit[(Array.IndexOf(hit, selectedClip) + 1) % hit.Length];
        }
        if (selectedClip >= 0 && selectedClip < Clips.Length
                && ClipBody(selectedClip, Clips[selectedClip].At).Contains(p))
            return selectedClip;
        for (int i = Clips.Length - 1; i >= 0; i--)
            if (ClipBody(i, Clips[i].At).Contains(p)) return i;
        return -1;
    }
    /// <summary>
    /// Peak blocks per clip file, keyed by path and read once from disk; PaintClipWaves drops files
    /// that no clip references any longer.
    /// </summary>
    readonly Dictionary<string, int[]> clipPeaks = new Dictionary<string, int[]>();
    int[] ClipPeakData(AudioClip clip)
    {
        int[] peaks;
        if (clipPeaks.TryGetValue(clip.File, out peaks)) return peaks;
        // Sized from FullLength in samples, 256 per block; samples are read in 64 KB chunks and
        // each chunk's frame count advances the block index.
        peaks = new int[(clip.FullLength / 2 + 255) / 256];
        byte[] block = new byte[65536];
        using (FileStream stream = File.OpenRead(clip.File)) {
            int frame = 0, got;
            while ((got = stream.Read(block, 0, block.Length)) > 0) {
                for (int i = 0; i + 1 < got; i += 2) {
                    int sample = Math.Abs((int)BitConverter.ToInt16(block, i));
                    peaks[(frame + i / 2) / 256]
                        = Math.Max(peaks[(frame + i / 2) / 256], sample);
                }
                frame += got / 2;
            }
        }
        clipPeaks[clip.File] = peaks;
        return peaks;
    }
    void PaintClipWaves(Graphics g)
    {
        if (Clips == null) return;
        // The stale keys are copied into an array before removal because the dictionary cannot
        // change while its keys are enumerated.
        foreach (string stale in clipPeaks.Keys.Where(k
            => !Clips.Any(c => c.File == k)).ToArray())
            clipPeaks.Remove(stale);
        // Sorting puts the selected clip last so it is drawn above any clip it overlaps.
        foreach (int i in Enumerable.Range(0, Clips.Length).OrderBy(i
                => i == selectedClip ? 1 : 0)) {
            AudioClip clip = DisplayClip(i);
            double rendered = movingClip == i ? clipPreview : clip.At;
            Rectangle body = ClipBody(i, rendered);
            if (body.IsEmpty || body.Width == 0) continue;
            using (SolidBrush b = new SolidBrush(Color.FromArgb(
                movingClip == i ? 55 : 25, 70, 125, 155)))
                g.FillRectangle(b, body);
            using (Pen frame = new Pen(i == selectedClip
                    ? Color.LightSkyBlue : Color.FromArgb(62, 91, 106)))
                g.DrawRectangle(frame, body.X, body.Y,
                    Math.Max(0, body.Width - 1), body.Height);
            int[] peaks = ClipPeakData(Clips[i]);
            int middle = body.Top + body.Height / 2;
            using (Pen p = new Pen(movingClip == i ? Color.LightGreen
                    : Color.FromArgb(124, 192, 207)))
                for (int x = body.Left; x < body.Right; x++) {
                    // InBytes / 512 converts the clip's byte start into 256-sample blocks of its
                    // file, so the wave starts at the trimmed point.
                    int first = (int)Math.Max(0, Math.Min(peaks.Length,
                        (Offset + ViewSpan * x / Width - rendered) * 44100 / 256
                            + clip.InBytes / 512.0));
                    int last = (int)Math.Max(0, Math.Min(peaks.Length,
                        (Offset + ViewSpan * (x + 1) / Width - rendered) * 44100 / 256
                            + clip.InBytes / 512.0 + 1));
                    int peak = 0;
                    for (int i2 = first; i2 < last; i2++)
                        peak = Math.Max(peak, peaks[i2]);
                    // Column height combines the block peak, the ClipAudio.Envelope factor at that
                    // sample, and any clip volume and selection gain previews, capped at full
                    // height.
                    float y = (float)(Math.Max(1, body.Height / 2 - 18)
                        * Math.Min(1, peak / 32768.0
                            * ClipAudio.Envelope(clip,
                                (int)Math.Round((Offset + ViewSpan * (x + .5) / Width - rendered) * 44100))
                            * (clipGainIndex == i ? Math.Pow(10, clipGainPreview / 20) : 1)
                            * (gainDrag
                                && Offset + ViewSpan * (x + .5) / Width >= Math.Min(A, B)
                                && Offset + ViewSpan * (x + .5) / Width <= Math.Max(A, B)
                                ? Math.Pow(10, gainPreview / 20) : 1)));
                    g.DrawLine(p, x, middle - y, x, middle + y);
                }
            TextRenderer.DrawText(g, (i + 1) + ". " + Clips[i].Name,
                Font, new Rectangle(body.X + 4, body.Y + 2,
                    Math.Max(0, body.Width - 8), 22),
                Color.LightBlue,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            PaintClipVolume(g, i, body);
            PaintEdges(g, i, body);
        }
    }
    /// <summary>
    /// Raised with the clip index and a non-zero dB change when a clip volume drag is released.
    /// </summary>
    public event Action<int, double> ClipGainCommitted;
    /// <summary>
    /// A 14 px band centred 34 px below the body top, or 5 px above its bottom if the body is
    /// shorter, across the full width; bodies narrower than 8 px have none.
    /// </summary>
    Rectangle ClipGainBounds(int index)
    {
        Rectangle body = ClipBody(index, DisplayClip(index).At);
        if (body.IsEmpty || body.Width < 8) return Rectangle.Empty;
        int y = Math.Min(body.Bottom - 5, body.Top + 34);
        return new Rectangle(body.Left, y - 7, body.Width, 14);
    }
    /// <summary>
    /// The selected clip's line wins where lines overlap, then the highest index.
    /// </summary>
    int ClipGainHit(Point p)
    {
        if (!GainEnabled || Clips == null) return -1;
        if (selectedClip >= 0 && selectedClip < Clips.Length
                && ClipGainBounds(selectedClip).Contains(p))
            return selectedClip;
        for (int i = Clips.Length - 1; i >= 0; i--)
            if (ClipGainBounds(i).Contains(p)) return i;
        return -1;
    }
    void BeginClipGain(int index, int y)
    {
        selectedClip = index;
        clipGainIndex = index;
        clipGainStartY = y;
        clipGainPreview = 0;
        byte[] source = ClipAudio.Materialize(Clips[index], false);
        // The cap for this drag is computed once at press from the clip's audio through
        // AudioEdits.SafeGainDb, passing 24.
        clipGainMaximum = AudioEdits.SafeGainDb(source, 0, source.Length, 24);
        Capture = true;
        Cursor = Cursors.SizeNS;
        Invalidate();
    }
    void CancelClipGain()
    {
        if (clipGainIndex < 0) return;
        clipGainIndex = -1;
        clipGainPreview = 0;
        Capture = false;
        Cursor = Cursors.IBeam;
        Invalidate();
    }
    /// <summary>
    /// While its volume is dragged, the line moves 3 px per dB and is kept between body top + 24
    /// and bottom - 5. The caption is shown only when the handle is wider than 110 px.
    /// </summary>
    void PaintClipVolume(Graphics g, int index, Rectangle body)
    {
        Rectangle handle = ClipGainBounds(index);
        if (handle.IsEmpty) return;
        int y = handle.Top + 7;
        if (clipGainIndex == index) {
            y = Math.Max(body.Top + 24,
                Math.Min(body.Bottom - 5, y - (int)(clipGainPreview * 3)));
        }
        using (Pen pen = new Pen(Color.Khaki, 2))
            g.DrawLine(pen, handle.Left, y, handle.Right, y);
        int grip = handle.Left + handle.Width / 2;
        using (SolidBrush brush = new SolidBrush(Color.Khaki))
            g.FillEllipse(brush, grip - 4, y - 4, 8, 8);
        string text = clipGainIndex == index
            ? clipGainPreview.ToString("+0.0;−0.0;0.0") + " дБ"
            : "Громкость ↑↓";
        if (handle.Width > 110)
            TextRenderer.DrawText(g, text, Font,
                new Rectangle(handle.Left + 5, y + 4,
                    handle.Width - 10, 22), Color.Khaki,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
    }

    /// <summary>
    /// Raised on release with the clip index and the reshaped AudioClip from ClipAudio.Shape.
    /// </summary>
    public event Action<int, AudioClip> ClipEdgeCommitted;
    /// <summary>
    /// Gives the live preview for the clip being reshaped, so bodies, handles and captions follow
    /// the drag before commit.
    /// </summary>
    AudioClip DisplayClip(int index)
    {
        return shapeIndex == index ? shapePreview : Clips[index];
    }
    /// <summary>
    /// A 12×16 handle at the top of the body, at the end of the fade-in or the start of the
    /// fade-out; empty when that point is off screen.
    /// </summary>
    Rectangle FadeHandle(int index, bool end)
    {
        AudioClip clip = DisplayClip(index);
        Rectangle body = ClipBody(index, clip.At);
        double seconds = end
            ? clip.At + clip.Length / 88200.0 - clip.FadeOut
            : clip.At + clip.FadeIn;
        double x = (seconds - Offset) / ViewSpan * Width;
        if (body.IsEmpty || x < 0 || x > Width) return Rectangle.Empty;
        return new Rectangle((int)Math.Max(0, Math.Min(Width - 12, x - 6)),
            body.Top, 12, 16);
    }
    // kind: 0 fade-in, 1 fade-out, 2 left edge, 3 right edge.
    int EdgeHit(Point point, out int kind)
    {
        // Searches the selected clip first, then others from the highest index. Fade handles come
        // before edges, and an edge counts within 5 px only below the body's top 18 px, so it does
        // not clash with the caption and fade handles.
        kind = -1;
        if (!GainEnabled || Clips == null) return -1;
        foreach (int i in Enumerable.Range(0, Clips.Length).OrderByDescending(
                i => i == selectedClip ? int.MaxValue : i)) {
            if (FadeHandle(i, false).Contains(point)) {
                kind = 0;
                return i;
            }
            if (FadeHandle(i, true).Contains(point)) {
                kind = 1;
                return i;
            }
            AudioClip clip = Clips[i];
            Rectangle body = ClipBody(i, clip.At);
            if (point.Y >= body.Top + 18 && point.Y < body.Bottom) {
                double left = (clip.At - Offset) / ViewSpan * Width;
                double right = (clip.At + clip.Length / 88200.0 - Offset)
                    / ViewSpan * Width;
                if (left >= 0 && left <= Width && Math.Abs(point.X - left) <= 5) {
                    kind = 2;
                    return i;
                }
                if (right >= 0 && right <= Width && Math.Abs(point.X - right) <= 5) {
                    kind = 3;
                    return i;
                }
            }
        }
        return -1;
    }
    /// <summary>
    /// Used for the hover cursor, so edges show a resize arrow before any press.
    /// </summary>
    bool EdgeCursor(Point p)
    {
        int kind;
        return EdgeHit(p, out kind) >= 0;
    }
    /// <summary>
    /// Snapshots the clip and the view span so every move reshapes from the press state at a fixed
    /// scale.
    /// </summary>
    void BeginShape(int index, int kind, int x)
    {
        selectedClip = index;
        shapeIndex = index;
        shapeKind = kind;
        shapeMouseX = x;
        shapeSpan = ViewSpan;
        shapeOriginal = Clips[index];
        shapePreview = shapeOriginal;
        Capture = true;
        Cursor = Cursors.SizeWE;
        Invalidate();
    }
    void UpdateShape(int x)
    {
        // The pointer movement is converted to seconds. For example, Width 1000, span 10 and 50 px
        // to the right give 0.5 s; fade-in grows by it, fade-out shrinks by it, and edge kinds
        // pass the raw delta to ClipAudio.Shape.
        double delta = (double)(x - shapeMouseX) / Math.Max(1, Width) * shapeSpan;
        double committed = shapeKind == 0 ? shapeOriginal.FadeIn + delta
            : shapeKind == 1 ? shapeOriginal.FadeOut - delta : delta;
        shapePreview = ClipAudio.Shape(shapeOriginal, shapeKind, committed);
        Invalidate();
    }
    /// <summary>
    /// Drops the preview and snapshot, so the clip is drawn from Clips again.
    /// </summary>
    void CancelShape()
    {
        if (shapeIndex < 0) return;
        shapeIndex = -1;
        shapePreview = null;
        shapeOriginal = null;
        Capture = false;
        Cursor = Cursors.IBeam;
        Invalidate();
    }
    /// <summary>
    /// Draws the two handle triangles, a ramp from each bottom corner to top + 18 for non-zero
    /// fades, and the current fade or length during a shape drag.
    /// </summary>
    void PaintEdges(Graphics g, int index, Rectangle body)
    {
        AudioClip clip = DisplayClip(index);
        using (SolidBrush b = new SolidBrush(Color.LightGreen)) {
            foreach (bool end in new[] { false, true }) {
                Rectangle h = FadeHandle(index, end);
                if (!h.IsEmpty)
                    g.FillPolygon(b, end
                        ? new[] { new Point(h.Right, h.Top), new Point(h.Left, h.Top), new Point(h.Right, h.Bottom) }
                        : new[] { new Point(h.Left, h.Top), new Point(h.Right, h.Top), new Point(h.Left, h.Bottom) });
            }
        }
        using (Pen pen = new Pen(Color.LightGreen, 2)) {
            if (clip.FadeIn > 0) {
                float x = (float)Math.Max(body.Left, Math.Min(body.Right,
                    (clip.At + clip.FadeIn - Offset) / ViewSpan * Width));
                g.DrawLine(pen, body.Left, body.Bottom, x, body.Top + 18);
            }
            if (clip.FadeOut > 0) {
                float x = (float)Math.Max(body.Left, Math.Min(body.Right,
                    (clip.At + clip.Length / 88200.0 - clip.FadeOut - Offset)
                        / ViewSpan * Width));
                g.DrawLine(pen, x, body.Top + 18, body.Right, body.Bottom);
            }
        }
        if (shapeIndex == index) {
            string text = shapeKind == 0 ? "Появление: " + clip.FadeIn.ToString("0.00") + " с"
                : shapeKind == 1 ? "Затухание: " + clip.FadeOut.ToString("0.00") + " с"
                : "Длина: " + (clip.Length / 88200.0).ToString("0.00") + " с";
            TextRenderer.DrawText(g, text, Font, new Rectangle(body.Left + 5,
                body.Bottom - 24, Math.Max(0, body.Width - 10), 22), Color.LightGreen,
                TextFormatFlags.EndEllipsis);
        }
    }
}
