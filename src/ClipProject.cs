/*
 * Stores and restores clip layouts inside a project zip. Save writes a format-2 metadata entry,
 * clips.bin, ending in a SHA-256 of its contents, plus one clip-track-index.arec entry per clip
 * holding its whole source file passed through ProjectFile.Save via a temporary path. Load checks
 * the hash, size and every field, restores each source with ProjectFile.Load, hands its audio to
 * sources.Store and rebuilds each track's clips. Format 1 lists carry only name and start, so a
 * clip then spans its whole source.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

static class ClipProject {
    public static void Save(ZipArchive zip, TrackState[] tracks, string temp) {
        // With no track holding clips nothing is written, so Load later finds no clips.bin.
        if (!tracks.Any(t => t.Clips != null)) return;
        using (var meta = new MemoryStream()) {
            using (var w = new BinaryWriter(meta, Encoding.UTF8, true)) {
                // The header is format 2 then the track count; Load rejects any other count.
                w.Write(2); w.Write(tracks.Length);
                for (int t = 0; t < tracks.Length; t++) {
                    var clips = tracks[t].Clips ?? new AudioClip[0]; w.Write(clips.Length);
                    for (int i = 0; i < clips.Length; i++) {
                        var c = clips[i]; w.Write(c.Name ?? "Звук"); w.Write(c.At); w.Write(c.InBytes); w.Write(c.Length); w.Write(c.FadeIn); w.Write(c.FadeOut);
                        var saved = File.ReadAllBytes(c.File);
                        // The temp path is reused for every clip and deleted after each copy.
                        ProjectFile.Save(temp, saved, null, 0, 0, 1, 0, null);
                        using (var src = File.OpenRead(temp))
                        using (var stream = zip.CreateEntry("clip-" + t + "-" + i + ".arec", CompressionLevel.NoCompression).Open()) src.CopyTo(stream);
                        File.Delete(temp);
                    }
                }
            }
            var payload = meta.ToArray();
            // The hash covers the metadata alone and is appended after it.
            using (var sha = SHA256.Create()) { byte[] hash = sha.ComputeHash(payload); meta.Write(hash, 0, hash.Length); }
            using (var entry = zip.CreateEntry("clips.bin", CompressionLevel.NoCompression).Open()) entry.Write(meta.GetBuffer(), 0, (int)meta.Length);
        }
    }
    public static void Load(ZipArchive zip, TrackState[] tracks, string temp, TailSources sources) {
        var entry = zip.GetEntry("clips.bin"); if (entry == null) return;
        // At least 40 bytes: format and track count plus the 32-byte hash; at most 1 MiB.
        if (entry.Length < 36 + 4 || entry.Length > 1048576) throw new InvalidDataException("Повреждён список блоков.");
        byte[] payload; using (var m = new MemoryStream()) { using (var s = entry.Open()) s.CopyTo(m); payload = m.ToArray(); }
        // The last 32 bytes must equal the SHA-256 of everything before them.
        using (var sha = SHA256.Create()) { var hash = sha.ComputeHash(payload, 0, payload.Length - 32); if (!hash.SequenceEqual(payload.Skip(payload.Length - 32))) throw new InvalidDataException("Повреждён список блоков."); }
        using (var r = new BinaryReader(new MemoryStream(payload, 0, payload.Length - 32), Encoding.UTF8)) {
            int format = r.ReadInt32(); if ((format != 1 && format != 2) || r.ReadInt32() != tracks.Length) throw new InvalidDataException("Неизвестный формат блоков.");
            for (int t = 0; t < tracks.Length; t++) {
                int count = r.ReadInt32(); if (count < 0 || count > 128) throw new InvalidDataException("Слишком много блоков.");
                // An empty track keeps whatever Clips it already had.
                if (count == 0) continue;
                var clips = new System.Collections.Generic.List<AudioClip>();
                for (int i = 0; i < count; i++) {
                    var name = r.ReadString(); double at = r.ReadDouble(); int inBytes = format >= 2 ? r.ReadInt32() : 0; int length = format >= 2 ? r.ReadInt32() : 0; double fadeIn = format >= 2 ? r.ReadDouble() : 0; double fadeOut = format >= 2 ? r.ReadDouble() : 0;
                    if (name.Length > 512 || double.IsNaN(at) || double.IsInfinity(at) || at < 0 || at > 21600) throw new InvalidDataException("Повреждено положение блока.");
                    var entryFile = zip.GetEntry("clip-" + t + "-" + i + ".arec"); if (entryFile == null || entryFile.Length > int.MaxValue) throw new InvalidDataException("Отсутствует исходник блока.");
                    using (var src = entryFile.Open()) using (var dst = File.Create(temp)) src.CopyTo(dst);
                    var old = ProjectFile.Load(temp, sources); File.Delete(temp);
                    // Format 1 has no span, so the clip takes the whole source from offset 0.
                    if (format == 1) length = old.Audio.Length;
                    // The span must be even-aligned, at least one frame long and inside the
                    // source; fades must be finite, non-negative and no longer than Length/88200
                    // seconds.
                    if (inBytes < 0 || length < 2 || ((inBytes | length) & 1) != 0 || (long)inBytes + length > old.Audio.Length
                        || double.IsNaN(fadeIn) || double.IsInfinity(fadeIn) || double.IsNaN(fadeOut) || double.IsInfinity(fadeOut) || fadeIn < 0 || fadeOut < 0 || fadeIn > length / 88200.0 || fadeOut > length / 88200.0) throw new InvalidDataException("Повреждены края блока.");
                    // A silent clip named like its track is dropped.
                    if (name == tracks[t].Name && !old.Audio.Any(b => b != 0)) continue;
                    var source = sources.Store(old.Audio);
                    clips.Add(new AudioClip { Name = name, At = at, Length = length, InBytes = inBytes, SourceLength = old.Audio.Length, FadeIn = fadeIn, FadeOut = fadeOut, File = source });
                }
                tracks[t].Clips = clips.ToArray();
            }
            // Every metadata byte must be consumed.
            if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Лишние данные блоков.");
        }
    }
}
