/*
 * Mixes, trims and fades clips that point into files of 16-bit samples at 44100 frames per second.
 * Render sizes one buffer to the latest clip end, streams each clip's span from its file and adds
 * it, scaled by Envelope, onto earlier clips, clamping each sum. Materialize loads one clip with
 * the same envelope, and Shape returns an edited copy.
 */
using System;
using System.IO;
using System.Linq;

static class ClipAudio {
    public static byte[] Render(AudioClip[] clips) {
        // Furthest clip end in frames: At=0.5 and Length=88200 give 22050+44100=66150 frames. The
        // result is zero when there are no clips.
        long total = clips.Select(c => (long)Math.Round(c.At * 44100) + c.Length / 2).DefaultIfEmpty(0).Max();
        // Refuses sizes near the int limit before allocating.
        if (total * 2 > int.MaxValue - 1024) throw new IOException("Дорожка слишком длинная. Сохраните главу частями.");
        byte[] bytes = new byte[checked((int)total * 2)];
        byte[] row = new byte[64 * 1024];
        foreach (AudioClip c in clips) {
            int pos = (int)Math.Round(c.At * 44100) * 2;
            using (var src = File.OpenRead(c.File)) {
                // The file must keep the clip's recorded source length, so InBytes still points at
                // the same samples.
                if (src.Length != c.FullLength) throw new IOException("Повреждён исходник звукового блока.");
                src.Position = c.InBytes;
                for (int done = 0, left = c.Length; left > 0; ) {
                    int read = src.Read(row, 0, Math.Min(row.Length, left));
                    if (read <= 0) break;
                    if ((read & 1) != 0) throw new IOException("Неполный звуковой блок.");
                    // frame runs across 64 KiB chunks, keeping the envelope continuous.
                    for (int o = 0, frame = done / 2; o < read; o += 2, frame++) {
                        int mixed = BitConverter.ToInt16(bytes, pos + o) + (int)Math.Round(BitConverter.ToInt16(row, o) * Envelope(c, frame));
                        // Overlaps clamp: 30000+10000 gives 32767, not a wrapped value.
                        short v = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, mixed));
                        bytes[pos + o] = (byte)v; bytes[pos + o + 1] = (byte)(v >> 8);
                    }
                    pos += read; left -= read; done += read;
                }
            }
        }
        return bytes;
    }
    /// <summary>
    /// Smoothstep 3t²−2t³ on t clamped to 0..1.
    /// </summary>
    static double Ramp(double t) { t = Math.Max(0, Math.Min(1, t)); return t * t * (3 - 2 * t); }
    public static double Envelope(AudioClip clip, int frame) {
        int frames = clip.Length / 2; double gain = 1;
        // FadeIn 0.5 gives a divisor of 22049, so gain is 0 at frame 0 and 1 at frame 22049; both
        // fades multiply where they overlap.
        if (clip.FadeIn > 0) gain *= Ramp(frame / Math.Max(1.0, clip.FadeIn * 44100 - 1));
        if (clip.FadeOut > 0) gain *= Ramp((frames - 1 - frame) / Math.Max(1.0, clip.FadeOut * 44100 - 1));
        return gain;
    }
    /// <summary>
    /// Throws EndOfStreamException if the file ends before Length bytes are read.
    /// </summary>
    public static byte[] Materialize(AudioClip clip, bool fades = true) {
        var bytes = new byte[clip.Length];
        using (var src = File.OpenRead(clip.File)) {
            src.Position = clip.InBytes;
            int pos = 0;
            while (pos < bytes.Length) {
                int read = src.Read(bytes, pos, bytes.Length - pos);
                if (read == 0) throw new EndOfStreamException();
                pos += read;
            }
        }
        if (fades && (clip.FadeIn > 0 || clip.FadeOut > 0)) {
            for (int o = 0, frame = 0; o < bytes.Length; o += 2, frame++) {
                short v = (short)Math.Round(BitConverter.ToInt16(bytes, o) * Envelope(clip, frame));
                bytes[o] = (byte)v; bytes[o + 1] = (byte)(v >> 8);
            }
        }
        return bytes;
    }
    public static AudioClip Shape(AudioClip clip, int kind, double seconds) {
        // Pinning SourceLength keeps FullLength fixed while InBytes and Length change.
        var r = clip.Move(clip.At); r.SourceLength = clip.FullLength;
        if (kind == 0) r.FadeIn = Math.Max(0, Math.Min(clip.Length / 88200.0, seconds));
        if (kind == 1) r.FadeOut = Math.Max(0, Math.Min(clip.Length / 88200.0, seconds));
        if (kind == 2) {
            int frames = (int)Math.Round(seconds * 44100);
            // Keeps InBytes and At non-negative, at least one frame left and At at most 21600:
            // InBytes 1000, At 0.01 and seconds −1 give frames −441, so InBytes becomes 118 and At
            // becomes 0.
            frames = Math.Max(Math.Max(-clip.InBytes / 2, -(int)Math.Round(clip.At * 44100)), Math.Min(Math.Min(clip.Length / 2 - 1, (int)Math.Round((21600 - clip.At) * 44100)), frames));
            r.InBytes += frames * 2; r.Length -= frames * 2; r.At += frames / 44100.0;
        }
        if (kind == 3) {
            long wanted = clip.Length + (long)Math.Round(seconds * 44100) * 2;
            // The new length stays between one frame and the source end.
            r.Length = (int)Math.Max(2, Math.Min(clip.FullLength - clip.InBytes, wanted));
        }
        // Fades are cut to the new Length/88200 seconds.
        r.FadeIn = Math.Min(r.FadeIn, r.Length / 88200.0);
        r.FadeOut = Math.Min(r.FadeOut, r.Length / 88200.0);
        return r;
    }
}
class AudioClip {
    public string Name, File;
    /// <summary>
    /// At is in seconds; InBytes, Length and SourceLength are in bytes; the fades are in seconds.
    /// </summary>
    public double At, FadeIn, FadeOut;
    public int InBytes, Length, SourceLength;
    /// <summary>
    /// The source file's length: SourceLength once set, else the clip spans its source to the end.
    /// </summary>
    public int FullLength { get { return SourceLength > 0 ? SourceLength : InBytes + Length; } }
    /// <summary>
    /// Shallow copy with only At replaced.
    /// </summary>
    public AudioClip Move(double at) { var r = (AudioClip)MemberwiseClone(); r.At = at; return r; }
}
