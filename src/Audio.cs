/*
 * Supports recording and editing audiobook chapters: an about dialog, an embedded ffmpeg
 * converter, playback, remembered dialog folders, track state, room effects and a mixer. The
 * converter decodes any supported file to 16-bit mono PCM and encodes such PCM to nine export
 * formats. All audio moves as little-endian 16-bit mono bytes at 44100 frames per second, so 88200
 * bytes make one second. Import, export and mixing run on a BackgroundWorker behind a modal window
 * that refuses to close until the work ends, and worker errors are rethrown on the UI thread. The
 * mixer turns TrackState snapshots into one PCM buffer, running each track through a hall and a
 * reverb RoomProcessor and then applying gain and a soft limiter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using NAudio.Wave;

/// <summary>
/// Modal about box; the constructor is private, so it is shown only through ShowAbout, which
/// disposes it after it closes.
/// </summary>
internal class AboutAudioREC : DarkWindow {
    private AboutAudioREC() {
        Text = "О программе — AudioREC";
        Size = new Size(540, 330);
        MinimumSize = Size;
        StartPosition = FormStartPosition.CenterParent;
        // Five rows: title, subtitle, author line, the link in the stretching percent row, and the
        // close button in a 42-pixel row at the bottom.
        TableLayoutPanel layout = new TableLayoutPanel {
            Dock = DockStyle.Fill, Padding = new Padding(24, 15, 24, 18), ColumnCount = 1, RowCount = 5
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        Controls.Add(layout);
        layout.BringToFront();
        layout.Controls.Add(new Label {
            Text = "AudioREC 3.7", Font = new Font("Segoe UI", 21, FontStyle.Bold),
            ForeColor = Color.FromArgb(116, 183, 240), Dock = DockStyle.Fill
        }, 0, 0);
        layout.Controls.Add(new Label {
            Text = "Запись и монтаж аудиокниг", AutoSize = true, ForeColor = Color.Silver,
            Padding = new Padding(0, 5, 0, 0)
        }, 0, 1);
        layout.Controls.Add(new Label {
            Text = "Автор: Петров Иван", AutoSize = true, Font = new Font("Segoe UI", 12)
        }, 0, 2);
        LinkLabel link = new LinkLabel {
            Text = "recorder-site.example", AutoSize = true, LinkColor = Color.FromArgb(119, 191, 251),
            ActiveLinkColor = Color.White, VisitedLinkColor = Color.FromArgb(181, 157, 234),
            Margin = new Padding(0, 4, 0, 0)
        };
        // Opens the site through the shell; a failure is reported in a dark prompt instead of
        // escaping the event handler.
        link.LinkClicked += delegate {
            try {
                Process.Start(new ProcessStartInfo("https://recorder-site.example") { UseShellExecute = true });
                link.LinkVisited = true;
            } catch (Exception error) {
                DarkPrompt.Ask(this, "Не удалось открыть сайт: " + error.Message, false);
            }
        };
        layout.Controls.Add(link, 0, 3);
        DarkButton close = new DarkButton {
            Text = "Закрыть", Width = 120, Height = 36, FlatStyle = FlatStyle.Flat,
            Anchor = AnchorStyles.Right, DialogResult = DialogResult.OK
        };
        AudioTheme.Apply(close, ButtonTone.Help);
        layout.Controls.Add(close, 0, 4);
        // Being both the accept and the cancel button, it lets Enter and Escape each close the
        // dialog.
        AcceptButton = close;
        CancelButton = close;
    }
    public static void ShowAbout(IWin32Window owner) {
        using (AboutAudioREC dialog = new AboutAudioREC()) dialog.ShowDialog(owner);
    }
}

static class AudioCodec {
    /// <summary>
    /// Expected SHA-256 of the extracted converter, in the uppercase dash-free hex that Digest
    /// returns; its first 16 characters also name the cache folder, so a different binary gets its
    /// own folder.
    /// </summary>
    private const string CodecHash = "73492F07AFABC3A01DF79A2F9C878E8286F55296907B8A2EAABAD85087A0D880";
    /// <summary>
    /// Export formats; Names holds their labels at the same indices, and each entry has a matching
    /// case in EncodingFor.
    /// </summary>
    public static readonly string[] Extensions = {
        ".wav", ".mp3", ".m4a", ".aac", ".flac", ".ogg", ".opus", ".wma", ".aiff"
    };
    public static readonly string[] Names = {
        "WAV — без потерь, PCM 16 бит", "MP3 — 192 кбит/с", "M4A — AAC, 192 кбит/с",
        "AAC — 192 кбит/с", "FLAC — без потерь", "OGG Vorbis — качество 6",
        "Opus — 128 кбит/с", "WMA — 128 кбит/с", "AIFF — без потерь, PCM 16 бит"
    };

    /// <summary>
    /// Import also accepts .aif, .mp4 and .m4b, which are not export targets; the extension is
    /// lowered first, so matching ignores case.
    /// </summary>
    public static bool CanImport(string path) {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        return Array.IndexOf(Extensions, extension) >= 0 || extension == ".aif" ||
               extension == ".mp4" || extension == ".m4b";
    }

    private static string Digest(string path) {
        using (SHA256 hash = SHA256.Create()) using (FileStream stream = File.OpenRead(path)) {
            return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
        }
    }

    /// <summary>
    /// Returns the path of a converter whose hash matches, extracting it only when the cached copy
    /// is missing or differs. Digest runs on every call, so each Start rereads the whole
    /// executable.
    /// </summary>
    public static string EncoderPath() {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AudioREC", "Codecs", CodecHash.Substring(0, 16));
        Directory.CreateDirectory(folder);
        string final = Path.Combine(folder, "ffmpeg.exe");
        if (File.Exists(final) && Digest(final) == CodecHash) return final;
        // Extraction goes to a uniquely named temp file and moves into place only after its hash
        // checks out, so a partial or corrupt copy never sits under the final name, even with two
        // extractions at once.
        string temp = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (Stream input = typeof(AudioCodec).Assembly.GetManifestResourceStream("AudioREC.ffmpeg.exe")) {
                if (input == null) throw new IOException("В этой сборке отсутствуют аудиокодеки.");
                using (FileStream output = File.Create(temp)) input.CopyTo(output);
            }
            if (Digest(temp) != CodecHash) throw new IOException("Повреждён встроенный аудиоконвертер.");
            // File.Replace needs an existing destination, hence the two branches.
            if (File.Exists(final)) File.Replace(temp, final, null); else File.Move(temp, final);
            // License notices are copied beside the executable when the assembly carries them;
            // missing ones are skipped.
            string[] notices = { "FFmpeg-GPLv3.txt", "FFmpeg-NOTICE.txt" };
            foreach (string notice in notices) using (Stream input = typeof(AudioCodec).Assembly
                .GetManifestResourceStream("AudioREC." + notice)) {
                if (input != null) using (FileStream output = File.Create(Path.Combine(folder, notice))) input.CopyTo(output);
            }
            return final;
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Arguments are built as one string, so a path containing a double quote would break out of
    /// its quoting; such paths are rejected.
    /// </summary>
    private static string Quote(string value) {
        if (value.IndexOf('"') >= 0) throw new ArgumentException("Недопустимый символ в пути.");
        return "\"" + value + "\"";
    }

    /// <summary>
    /// Starts the converter with quiet logging, redirecting stdin or stdout only as requested;
    /// stderr is always read asynchronously into errors, which Success puts into its exception.
    /// </summary>
    private static Process Start(string arguments, bool input, bool output, StringBuilder errors) {
        Process process = new Process {
            StartInfo = new ProcessStartInfo(EncoderPath(), "-hide_banner -loglevel error -nostdin " + arguments) {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = input, RedirectStandardOutput = output, RedirectStandardError = true
            }
        };
        process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) {
            // The handler runs on a pool thread, so appends are locked; the length is checked
            // before appending, which keeps the text to roughly 8 KiB.
            if (e.Data != null) lock (errors) if (errors.Length < 8192) errors.AppendLine(e.Data);
        };
        process.Start();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Call only after the caller is done with the redirected streams; a nonzero exit code becomes
    /// an IOException carrying the collected stderr.
    /// </summary>
    private static void Success(Process process, StringBuilder errors) {
        process.WaitForExit();
        if (process.ExitCode != 0) throw new IOException("Не удалось преобразовать аудио. " + errors.ToString());
    }

    /// <summary>
    /// Converts the first audio stream of any container to raw 44.1 kHz mono s16le. Output is
    /// spooled to a temp file while ffmpeg runs, then read back whole; progress is reported once,
    /// at 100.
    /// </summary>
    public static byte[] Decode(string path, Action<int> progress) {
        string directory = Path.Combine(Path.GetTempPath(), "AudioREC-import");
        Directory.CreateDirectory(directory);
        string rawPath = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".pcm");
        StringBuilder errors = new StringBuilder();
        try {
            using (Process process = Start("-i " + Quote(Path.GetFullPath(path)) +
                " -map 0:a:0 -vn -ar 44100 -ac 1 -f s16le pipe:1", false, true, errors)) {
                try {
                    using (FileStream output = File.Create(rawPath)) {
                        byte[] buffer = new byte[65536];
                        long total = 0;
                        int count;
                        while ((count = process.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0) {
                            total = checked(total + count);
                            // Caps the decoded size just below int.MaxValue so the file can be
                            // read back as one byte array; longer audio fails here.
                            if (total > 2146435071L) throw new IOException("Запись слишком велика для одной главы.");
                            output.Write(buffer, 0, count);
                        }
                    }
                    // Reached after stdout hits end of stream, so waiting for exit cannot block on
                    // a full pipe.
                    Success(process, errors);
                } catch {
                    // On any failure the converter is killed and awaited before the exception
                    // propagates, so the process is gone before the finally deletes the temp file.
                    if (!process.HasExited) process.Kill();
                    process.WaitForExit();
                    throw;
                }
            }
            byte[] raw = File.ReadAllBytes(rawPath);
            // An odd byte count would leave half a sample.
            if (raw.Length % 2 != 0) throw new InvalidDataException("Неполный аудиопоток.");
            if (progress != null) progress(100);
            return raw;
        } finally { if (File.Exists(rawPath)) File.Delete(rawPath); }
    }

    /// <summary>
    /// Codec and container arguments for each export extension; Opus is resampled to 48000 Hz, the
    /// others keep 44100. Unknown extensions throw before any work starts.
    /// </summary>
    private static string EncodingFor(string extension) {
        switch (extension) {
            case ".wav": return "-c:a pcm_s16le -f wav";
            case ".mp3": return "-c:a libmp3lame -b:a 192k -f mp3";
            case ".m4a": return "-c:a aac -b:a 192k -movflags +faststart -f ipod";
            case ".aac": return "-c:a aac -b:a 192k -f adts";
            case ".flac": return "-c:a flac -compression_level 5 -f flac";
            case ".ogg": return "-c:a libvorbis -q:a 6 -f ogg";
            case ".opus": return "-c:a libopus -b:a 128k -ar 48000 -f opus";
            case ".wma": return "-c:a wmav2 -b:a 128k -f asf";
            case ".aiff": return "-c:a pcm_s16be -f aiff";
            default: throw new ArgumentException("Выберите формат из списка экспорта.");
        }
    }

    /// <summary>
    /// Encodes PCM into the format chosen by the path's extension. The converter writes to a temp
    /// file beside the target, which replaces the target only after the exit code, a nonempty
    /// result and a flush to disk all check out, so an existing file is never left half written.
    /// </summary>
    public static void Export(string path, byte[] audio, Action<int> progress) {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        string encoding = EncodingFor(extension);
        // Rejects empty audio and odd lengths, which are not whole 16-bit samples; an unsupported
        // extension has already thrown ArgumentException above.
        if (audio == null || audio.Length == 0 || audio.Length % 2 != 0)
            throw new IOException("Нет звука для экспорта. Сначала запишите или откройте аудио.");
        string output = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        StringBuilder errors = new StringBuilder();
        try {
            using (Process process = Start("-y -f s16le -ar 44100 -ac 1 -i pipe:0 -vn -map_metadata -1 " +
                encoding + " " + Quote(Path.GetFullPath(output)), true, false, errors)) {
                try {
                    Exception inputError = null;
                    try {
                        int lastPercent = -1;
                        // Disposing this stream closes stdin, the end-of-input signal the
                        // converter needs before it can finish; Success must come after it.
                        using (Stream input = process.StandardInput.BaseStream) {
                            int offset = 0;
                            while (offset < audio.Length) {
                                int count = Math.Min(65536, audio.Length - offset);
                                input.Write(audio, offset, count);
                                offset = checked(offset + count);
                                // Scales to 0–99 so 100 is sent only once the file is in place;
                                // e.g. the first 65536-byte chunk of 1,000,000 bytes gives 65536 ×
                                // 99 / 1,000,000 = 6. The multiply is done in long to avoid int
                                // overflow.
                                int percent = checked((int)(offset * 99L / audio.Length));
                                if (percent != lastPercent) {
                                    lastPercent = percent;
                                    if (progress != null) progress(percent);
                                }
                            }
                        }
                    } catch (IOException error) { inputError = error; }
                    Success(process, errors);
                    if (inputError != null) throw inputError;
                } catch {
                    if (!process.HasExited) process.Kill();
                    process.WaitForExit();
                    throw;
                }
            }
            if (!File.Exists(output) || new FileInfo(output).Length == 0)
                throw new IOException("Конвертер не создал аудиофайл.");
            // Flush(true) forces the encoded bytes to disk before the replace below.
            using (FileStream finished = new FileStream(output, FileMode.Open, FileAccess.Write))
                finished.Flush(true);
            if (File.Exists(path)) File.Replace(output, path, null); else File.Move(output, path);
            if (progress != null) progress(100);
        } finally { if (File.Exists(output)) File.Delete(output); }
    }

    public static void ExportWithDialog(Form owner, string path, byte[] audio) {
        WithProgress(owner, "Экспорт", path, delegate(Action<int> progress) { Export(path, audio, progress); });
    }

    /// <summary>
    /// Runs the work on a worker thread behind a progress window that can't be closed meanwhile;
    /// its error is rethrown on the caller's thread.
    /// </summary>
    public static void WithProgress(IWin32Window owner, string action, string path, Action<Action<int>> work) {
        // Set on the worker thread and read only after ShowDialog returns, when the worker has
        // completed.
        Exception error = null;
        using (DarkWindow dialog = new DarkWindow())
        using (BackgroundWorker worker = new BackgroundWorker()) {
            dialog.Text = action + " аудио — AudioREC";
            dialog.Size = new Size(580, 215);
            dialog.MinimumSize = dialog.Size;
            dialog.StartPosition = FormStartPosition.CenterParent;
            Label label = new Label {
                Dock = DockStyle.Fill, Padding = new Padding(24),
                Text = action + " аудио…\n" + Path.GetFileName(path)
            };
            dialog.Controls.Add(label);
            label.BringToFront();
            worker.WorkerReportsProgress = true;
            bool done = false;
            // Blocks closing until RunWorkerCompleted sets done, so the window cannot go away
            // while work is still running.
            dialog.FormClosing += delegate(object sender, FormClosingEventArgs e) {
                if (!done) e.Cancel = true;
            };
            worker.DoWork += delegate {
                // Errors are caught here rather than through RunWorkerCompleted's Error, so the
                // original exception object is rethrown after the dialog is disposed.
                try { work(worker.ReportProgress); } catch (Exception exportError) { error = exportError; }
            };
            // BackgroundWorker raises this on the UI thread, so the label can be updated directly.
            worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e) {
                label.Text = action + ": " + e.ProgressPercentage + " %\n" + Path.GetFileName(path);
            };
            worker.RunWorkerCompleted += delegate { done = true; dialog.Close(); };
            // Starting only after the dialog is shown means a fast job cannot call Close before
            // ShowDialog has opened the window.
            dialog.Shown += delegate { worker.RunWorkerAsync(); };
            dialog.ShowDialog(owner);
        }
        if (error != null) throw error;
    }
}

static class AudioImport {
    /// <summary>
    /// The file's audio as 44.1 kHz 16-bit mono PCM, decoded by the converter.
    /// </summary>
    public static byte[] Load(string path, Action<int> progress) {
        return AudioCodec.Decode(path, progress);
    }

    /// <summary>
    /// Returns the decoded PCM or propagates the decoder's exception; audio is assigned on the
    /// worker and read after the modal dialog returns.
    /// </summary>
    public static byte[] ChooseAndLoad(IWin32Window owner, string path) {
        byte[] audio = null;
        AudioCodec.WithProgress(owner, "Импорт", path, delegate(Action<int> progress) { audio = Load(path, progress); });
        return audio;
    }
}

/// <summary>
/// Plays 44.1 kHz 16-bit mono PCM from the moment it is made until it ends or is disposed.
/// </summary>
class Playback : IDisposable {
    private readonly WaveOutEvent output = new WaveOutEvent();
    public readonly double Duration;
    public Playback(byte[] pcm) {
        // 44100 frames × 2 bytes = 88200 bytes per second; e.g. 882000 bytes last 10 s.
        Duration = pcm.Length / 88200.0;
        output.Init(new RawSourceWaveStream(new MemoryStream(pcm), new WaveFormat(44100, 16, 1)));
        output.Play();
    }
    public bool Finished { get { return output.PlaybackState == PlaybackState.Stopped; } }
    /// <summary>
    /// GetPosition counts bytes played; the seconds are clamped so they never exceed Duration.
    /// </summary>
    public double Seconds { get { return Math.Min(Duration, output.GetPosition() / 88200.0); } }
    public void Dispose() { output.Dispose(); }
}

/// <summary>
/// Remembers the last folder used by each of three dialog modes and up to six recent folders,
/// stored as Base64 UTF-8 lines after a version header.
/// </summary>
class RecentFolders {
    private readonly string settingsFile;
    private readonly Dictionary<string, string> last = new Dictionary<string, string>();
    private readonly List<string> recent = new List<string>();
    public RecentFolders() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AudioREC", "file-dialog-folders.txt")) { }

    internal RecentFolders(string path) { settingsFile = path; Load(); }

    /// <summary>
    /// Normalizes to a full path without a trailing separator, except a bare root such as C:\, and
    /// returns null for blank, malformed or missing folders instead of throwing.
    /// </summary>
    private static string Existing(string path) {
        try {
            if (string.IsNullOrWhiteSpace(path)) return null;
            string fullPath = Path.GetFullPath(path);
            string root = Path.GetPathRoot(fullPath);
            if (fullPath.Length > root.Length) fullPath = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return Directory.Exists(fullPath) ? fullPath : null;
        } catch { return null; }
    }

    private static string Decode(string value) {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
        catch { return null; }
    }

    private void Load() {
        try {
            // Missing, oversized (over 64 KiB) or wrongly headed files are ignored, leaving empty
            // lists; any read or parse error is swallowed the same way.
            if (!File.Exists(settingsFile) || new FileInfo(settingsFile).Length > 65536) return;
            string[] lines = File.ReadAllLines(settingsFile, Encoding.UTF8);
            if (lines.Length < 4 || lines[0] != "AudioREC folders 1") return;
            for (int i = 0; i < modes.Length; i++) {
                string folder = Existing(Decode(lines[i + 1]));
                if (folder != null) last[modes[i]] = folder;
            }
            // Recent entries are deduplicated ignoring case, cut at six, and folders that no
            // longer exist are dropped.
            for (int i = 4; i < lines.Length && recent.Count < 6; i++) {
                string folder = Existing(Decode(lines[i]));
                if (folder != null && !recent.Exists(delegate(string p) {
                    return string.Equals(p, folder, StringComparison.OrdinalIgnoreCase);
                })) recent.Add(folder);
            }
        } catch { }
    }

    public string[] Items {
        get {
            // Rechecks on every read, so folders deleted since loading are hidden without changing
            // the stored list.
            return recent.FindAll(delegate(string p) { return Existing(p) != null; }).ToArray();
        }
    }

    /// <summary>
    /// Picks in order: the mode's last folder, the newest recent folder, the directory of a rooted
    /// suggestedFile, the fallback, and finally the current directory.
    /// </summary>
    public string Initial(string mode, string suggestedFile, string fallback) {
        string folder;
        if (last.TryGetValue(mode, out folder)) {
            folder = Existing(folder);
            if (folder != null) return folder;
        }
        string[] items = Items;
        if (items.Length > 0) return items[0];
        try {
            if (!string.IsNullOrEmpty(suggestedFile) && Path.IsPathRooted(suggestedFile)) {
                folder = Existing(Path.GetDirectoryName(suggestedFile));
                if (folder != null) return folder;
            }
        } catch { }
        return Existing(fallback) ?? Environment.CurrentDirectory;
    }

    /// <summary>
    /// Unknown modes and nonexistent folders are ignored. The folder moves to the front of the
    /// recent list, replacing any case-insensitive duplicate and any vanished entries, and the list
    /// is cut to six.
    /// </summary>
    public void Remember(string mode, string folder) {
        string path = Existing(folder);
        if (path == null || Array.IndexOf(modes, mode) < 0) return;
        last[mode] = path;
        recent.RemoveAll(delegate(string p) {
            return string.Equals(p, path, StringComparison.OrdinalIgnoreCase) || Existing(p) == null;
        });
        recent.Insert(0, path);
        if (recent.Count > 6) recent.RemoveRange(6, recent.Count - 6);
        // Writes a temp file and then swaps it in, so an interrupted write leaves the old settings
        // intact; failures are silently dropped.
        string temp = settingsFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
            List<string> lines = new List<string> { "AudioREC folders 1" };
            foreach (string name in modes) {
                string value;
                lines.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(last.TryGetValue(name, out value) ? value : "")));
            }
            foreach (string item in recent) lines.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(item)));
            File.WriteAllLines(temp, lines.ToArray(), Encoding.UTF8);
            if (File.Exists(settingsFile)) File.Replace(temp, settingsFile, null); else File.Move(temp, settingsFile);
        } catch { }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
    }

    /// <summary>
    /// Their order fixes the line positions used by Load and Remember.
    /// </summary>
    private static readonly string[] modes = { "open", "export", "project" };
}

class RoomSettings {
    public double Wet, Decay = 1.5;
    public RoomSettings Clone() {
        return new RoomSettings { Wet = Wet, Decay = Decay };
    }
    /// <summary>
    /// Extra seconds of ring-out after the dry audio; e.g. Decay 1.5 gives 1.5 × 1.5 + 0.1 = 2.35
    /// s, and it is zero while Wet is not positive.
    /// </summary>
    public double Tail { get { return Wet <= 0 ? 0 : Decay * 1.5 + 0.1; } }
}

/// <summary>
/// Snapshot of one track as the mixer sees it; Audio is 44.1 kHz 16-bit mono PCM and Start, in
/// seconds, places it on the timeline.
/// </summary>
class TrackState {
    public string Name = "Дорожка";
    public byte[] Audio = new byte[0];
    public double[] Markers = new double[0];
    public RoomSettings Hall = new RoomSettings { Decay = 2.4 }, Reverb = new RoomSettings { Decay = 1.2 };
    public AudioClip[] Clips;
    public TailLayer Layer;
    public double A, B;
    public double Start, GainDb;
    public bool Muted;
    /// <summary>
    /// Includes both effect tails, so a track with reverb keeps sounding after its audio ends.
    /// </summary>
    public double Duration { get { return Audio.Length / 88200.0 + Hall.Tail + Reverb.Tail; } }
    /// <summary>
    /// True when nothing in a mix would change the track's samples, which lets Render return Audio
    /// itself.
    /// </summary>
    public bool Plain { get {
        return Start == 0 && GainDb == 0 && !Muted && Hall.Wet == 0 && Reverb.Wet == 0;
    } }
}

/// <summary>
/// Editor-side counterpart of TrackState, holding the track's mix settings together with the
/// controls of its card; the room defaults match TrackState's.
/// </summary>
class EditorTrack {
    public Wave Wave;
    public UndoHistory History;
    public string Name;
    public AudioClip[] Clips;
    public TailLayer Layer;
    public double Start, GainDb;
    public bool Muted;
    public RoomSettings Hall = new RoomSettings { Decay = 2.4 }, Reverb = new RoomSettings { Decay = 1.2 };
    public Panel Card, Header;
    public TextBox NameBox;
    public NumericUpDown StartBox, GainBox;
    public CheckBox MuteBox;
    public Label Effects;
    public Button Remove;
}

/// <summary>
/// One step of the session undo: either a non-audio change undone by Action, or an audio edit of
/// Track whose history top is Entry, with what the edit replaced.
/// </summary>
class SessionUndoStep {
    public EditorTrack Track;
    public UndoHistory.Entry Entry;
    public AudioClip[] ClipsBefore;
    public Action Action;
    public RoomSettings HallBefore, ReverbBefore;
    public double? StartBefore;
}

class RoomProcessor {
    /// <summary>
    /// Feedback comb with a one-pole low-pass in its loop: each call returns the sample written
    /// Buffer.Length calls ago and feeds back a damped copy, so high frequencies die away faster
    /// than low ones.
    /// </summary>
    private class Comb {
        public double[] Buffer;
        public int Index;
        public double Feedback, Low;
        public double Run(double input) {
            double value = Buffer[Index];
            Low = value * 0.65 + Low * 0.35;
            Buffer[Index] = input + Low * Feedback;
            if (++Index == Buffer.Length) Index = 0;
            return value;
        }
    }

    /// <summary>
    /// All-pass with gain 0.5 that diffuses the comb echoes while keeping a flat magnitude
    /// response.
    /// </summary>
    private class AllPass {
        private readonly double[] buffer;
        private int index;
        public AllPass(int size) { buffer = new double[size]; }
        public double Run(double input) {
            double value = buffer[index];
            double result = value - input * 0.5;
            buffer[index] = input + value * 0.5;
            if (++index == buffer.Length) index = 0;
            return result;
        }
    }

    private readonly Comb[] combs;
    private readonly AllPass first, second;
    private readonly double wet;

    /// <summary>
    /// Builds four parallel combs and two all-passes in series; a hall stretches every delay by
    /// 1.8. Feedback makes an echo lose 60 dB over Decay seconds before damping: the 0.0297 s comb
    /// rounds to 1310 samples, and Decay 1.5 gives 0.001^(1310/44100/1.5) ≈ 0.872. The all-pass
    /// sizes are truncated, giving 220 and 74 samples at spread 1.
    /// </summary>
    public RoomProcessor(RoomSettings settings, bool hall) {
        wet = settings.Wet;
        double spread = hall ? 1.8 : 1;
        double[] delays = { 0.0297, 0.0371, 0.0411, 0.0437 };
        combs = new Comb[delays.Length];
        for (int i = 0; i < combs.Length; i++) {
            int delay = checked((int)Math.Round(delays[i] * spread * 44100));
            combs[i] = new Comb {
                Buffer = new double[delay],
                Feedback = Math.Pow(0.001, delay / 44100.0 / settings.Decay)
            };
        }
        first = new AllPass(checked((int)(0.005 * spread * 44100)));
        second = new AllPass(checked((int)(0.0017 * spread * 44100)));
    }

    /// <summary>
    /// Returns the dry input untouched when wet is not positive, so a disabled effect keeps samples
    /// exact. Otherwise the comb sum is scaled by 0.25, diffused and mixed; e.g. wet 0.3 keeps 70 %
    /// dry and adds 30 % reverberant signal.
    /// </summary>
    public double Run(double input) {
        if (wet <= 0) return input;
        double sum = 0;
        foreach (Comb comb in combs) sum += comb.Run(input);
        sum = second.Run(first.Run(sum * 0.25));
        return input * (1 - wet) + sum * wet;
    }
}

static class SelectionRoomEffect {
    /// <summary>
    /// Returns a modified copy and leaves source untouched; start and end are byte offsets, and
    /// frames outside them are copied unchanged. The effect fades in over the first and out over
    /// the last up to 220 frames (about 5 ms), and the reverb tail is cut at end.
    /// </summary>
    public static byte[] Apply(byte[] source, int start, int end, RoomSettings settings, bool hall) {
        byte[] result = (byte[])source.Clone();
        RoomProcessor processor = new RoomProcessor(settings, hall);
        int frames = checked(end - start) / 2;
        int fade = Math.Min(220, frames / 2);
        for (int i = 0; i < frames; i++) {
            int index = checked(start + i * 2);
            short input = BitConverter.ToInt16(source, index);
            double processed = processor.Run(input);
            // Crossfade weight: with 1000 frames fade is 220, so frame 110 gets half the effect
            // and frames 220 to 779 all of it; with fewer than two frames fade is 0 and the audio
            // stays dry.
            double amount = fade == 0 ? 0 :
                Math.Min(1, Math.Min(i / (double)fade, (frames - 1 - i) / (double)fade));
            short output = checked((short)Math.Round(Math.Max(short.MinValue, Math.Min(short.MaxValue,
                input + (processed - input) * amount))));
            // Writes the sample back little-endian, low byte first.
            result[index] = (byte)output;
            result[checked(index + 1)] = (byte)(output >> 8);
        }
        return result;
    }
}

static class TrackMixer {
    /// <summary>
    /// End time in seconds of the last track with audio, tails included; audibleOnly skips muted
    /// tracks.
    /// </summary>
    public static double Duration(TrackState[] tracks, bool audibleOnly) {
        double end = 0;
        foreach (TrackState track in tracks) if (track.Audio.Length > 0 &&
            (!audibleOnly || !track.Muted)) end = Math.Max(end, track.Start + track.Duration);
        return end;
    }
    /// <summary>
    /// Soft limiter: samples up to ±30000 pass unchanged, and above that they approach 32767
    /// exponentially; e.g. 32767 becomes about 31749, and 40000 becomes about 32692.
    /// </summary>
    private static double Limit(double sample) {
        double magnitude = Math.Abs(sample);
        const double knee = 30000, ceiling = 32767, range = ceiling - knee;
        return magnitude <= knee ? sample : Math.Sign(sample) *
            (knee + range * (1 - Math.Exp(-(magnitude - knee) / range)));
    }
    /// <summary>
    /// Mixes the tracks between start and end seconds; a negative or too-large end means the end of
    /// the mix. When every track is muted the length still comes from all tracks, so the result is
    /// silence of full length, not empty.
    /// </summary>
    public static byte[] Render(TrackState[] tracks, double start = 0, double end = -1) {
        double duration = Duration(tracks, true);
        if (duration <= 0) duration = Duration(tracks, false);
        if (end < 0 || end > duration) end = duration;
        start = Math.Max(0, start);
        if (end <= start) return new byte[0];
        long firstFrame = checked((long)Math.Round(start * 44100));
        // Rounding to six decimals first keeps floating-point noise from adding a frame, e.g. a
        // product a hair above 441000 would otherwise ceil to 441001.
        long lastFrame = checked((long)Math.Ceiling(Math.Round(end * 44100, 6)));
        if (checked((lastFrame - firstFrame) * 2) > int.MaxValue - 1024)
            throw new IOException("Сведение слишком длинное для одного файла. Сохраните главу частями.");
        // A lone plain track rendered whole needs no mixing, so its own Audio array is returned.
        if (tracks.Length == 1 && tracks[0].Plain && firstFrame == 0 &&
            lastFrame == tracks[0].Audio.Length / 2) return tracks[0].Audio;
        byte[] output = new byte[checked((int)(lastFrame - firstFrame) * 2)];
        RoomProcessor[] halls = new RoomProcessor[tracks.Length];
        RoomProcessor[] reverbs = new RoomProcessor[tracks.Length];
        double[] gains = new double[tracks.Length];
        long[] starts = new long[tracks.Length];
        double tail = 0;
        for (int i = 0; i < tracks.Length; i++) {
            halls[i] = new RoomProcessor(tracks[i].Hall, true);
            reverbs[i] = new RoomProcessor(tracks[i].Reverb, false);
            // Decibels to linear gain: −6 dB gives 10^(−0.3) ≈ 0.501.
            gains[i] = Math.Pow(10, tracks[i].GainDb / 20);
            starts[i] = checked((long)Math.Round(tracks[i].Start * 44100));
            tail = Math.Max(tail, tracks[i].Hall.Tail + tracks[i].Reverb.Tail);
        }
        // Processing starts up to the longest tail before firstFrame so reverb buffers already
        // hold echoes of earlier audio; these warm-up frames are computed but not written.
        long state = Math.Max(0, checked(firstFrame - (long)Math.Ceiling(tail * 44100)));
        for (long frame = state; frame < lastFrame; frame++) {
            double sum = 0;
            for (int i = 0; i < tracks.Length; i++) {
                TrackState track = tracks[i];
                long sourceFrame = checked(frame - starts[i]);
                // Muted tracks are skipped, not processed. Frames past a track's audio but within
                // its tail feed zeros so the effects can ring out.
                if (track.Muted || sourceFrame < 0 ||
                    sourceFrame > checked((long)Math.Ceiling(track.Duration * 44100))) continue;
                int sample = sourceFrame >= track.Audio.Length / 2 ? 0 :
                    (short)(track.Audio[(int)sourceFrame * 2] | (track.Audio[(int)sourceFrame * 2 + 1] << 8));
                double processed = sample;
                processed = halls[i].Run(processed);
                processed = reverbs[i].Run(processed);
                sum += processed * gains[i];
            }
            if (frame >= firstFrame) {
                // The mix is limited, then clamped to the short range so the checked cast cannot
                // overflow, and rounded.
                short sample = checked((short)Math.Round(Math.Max(short.MinValue, Math.Min(short.MaxValue, Limit(sum)))));
                int index = checked((int)(frame - firstFrame) * 2);
                output[index] = (byte)sample;
                output[checked(index + 1)] = (byte)(sample >> 8);
            }
        }
        return output;
    }
    /// <summary>
    /// Same modal pattern as WithProgress without percentages: the window refuses to close until
    /// Render finishes on the worker, and any exception from Render is rethrown here.
    /// </summary>
    public static byte[] RenderWithDialog(Form owner, TrackState[] tracks, double start = 0, double end = -1) {
        byte[] result = null;
        Exception error = null;
        using (DarkWindow form = new DarkWindow()) {
            form.Text = "Сведение дорожек — AudioREC";
            form.Size = new Size(540, 180);
            form.MinimumSize = form.Size;
            form.StartPosition = FormStartPosition.CenterParent;
            Label label = new Label { Text = "Сводим дорожки и эффекты…", Dock = DockStyle.Fill,
                Padding = new Padding(24) };
            form.Controls.Add(label);
            label.BringToFront();
            using (BackgroundWorker worker = new BackgroundWorker()) {
                bool done = false;
                form.FormClosing += delegate(object sender, FormClosingEventArgs e) {
                    if (!done) e.Cancel = true;
                };
                worker.DoWork += delegate {
                    try { result = Render(tracks, start, end); } catch (Exception renderError) { error = renderError; }
                };
                worker.RunWorkerCompleted += delegate { done = true; form.Close(); };
                form.Shown += delegate { worker.RunWorkerAsync(); };
                form.ShowDialog(owner);
            }
        }
        if (error != null) throw error;
        return result;
    }
}
