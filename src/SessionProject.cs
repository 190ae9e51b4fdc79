using System;
using System.IO;
using System.IO.Compression;
using System.Text;

/// <summary>
/// What an .arec project holds: the tracks, the active one and the shared view.
/// </summary>
class SessionDocument {
    public TrackState[] Tracks;
    public int Active;
    public double Zoom = 1, Offset;
}

/// <summary>
/// An .arec project is a zip archive: session.bin with the session's settings, track-T.arec with
/// each track's audio, tail layer, selection and markers in ProjectFile's form, and the clips that
/// ClipProject keeps.
/// </summary>
static class SessionProject {
    const string Magic = "ARECSES1";

    public static void Save(string path, TrackState[] tracks, int active, double zoom, double offset) {
        // Written beside the target and swapped in only when complete, as ProjectFile.Save does.
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp", part = tmp + ".part";
        try {
            using (var file = new FileStream(tmp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536)) {
                using (var zip = new ZipArchive(file, ZipArchiveMode.Create, true)) {
                    using (var w = new BinaryWriter(zip.CreateEntry("session.bin").Open(), Encoding.UTF8)) {
                        w.Write(Encoding.ASCII.GetBytes(Magic)); w.Write(tracks.Length);
                        foreach (TrackState t in tracks) {
                            w.Write(t.Name); w.Write(t.Start); w.Write(t.GainDb); w.Write(t.Muted);
                            w.Write(t.Hall.Wet); w.Write(t.Hall.Decay); w.Write(t.Reverb.Wet); w.Write(t.Reverb.Decay);
                        }
                        w.Write(active); w.Write(zoom); w.Write(offset);
                    }
                    // The view is kept above, so each track is stored with zoom 1 and offset 0 and
                    // a global offset past a short track's end never fails ProjectFile's checks.
                    for (int i = 0; i < tracks.Length; i++) {
                        ProjectFile.Save(part, tracks[i].Audio, tracks[i].Layer, tracks[i].A, tracks[i].B, 1, 0, tracks[i].Markers);
                        using (var src = File.OpenRead(part))
                        using (var stream = zip.CreateEntry("track-" + i + ".arec", CompressionLevel.NoCompression).Open()) src.CopyTo(stream);
                        File.Delete(part);
                    }
                    ClipProject.Save(zip, tracks, part);
                }
                file.Flush(true);
            }
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); if (File.Exists(part)) File.Delete(part); }
    }

    static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }

    static RoomSettings Room(BinaryReader r) {
        var room = new RoomSettings { Wet = r.ReadDouble(), Decay = r.ReadDouble() };
        if (!(room.Wet >= 0 && room.Wet <= 1 && room.Decay >= RoomDialog.MinimumDecay && room.Decay <= RoomDialog.MaximumDecay))
            throw new InvalidDataException("Некорректные эффекты в проекте AudioREC.");
        return room;
    }

    public static SessionDocument Load(string path, TailSources sources) {
        string part = Path.Combine(Path.GetTempPath(), "AudioREC-" + Guid.NewGuid().ToString("N") + ".arec");
        try {
            using (var file = File.OpenRead(path))
            using (var zip = new ZipArchive(file, ZipArchiveMode.Read)) {
                var entry = zip.GetEntry("session.bin");
                if (entry == null || entry.Length > 1048576) throw new InvalidDataException("Неизвестный формат проекта AudioREC.");
                var document = new SessionDocument();
                using (var m = new MemoryStream()) {
                    using (var s = entry.Open()) s.CopyTo(m);
                    m.Position = 0;
                    using (var r = new BinaryReader(m, Encoding.UTF8)) {
                        int count;
                        if (Encoding.ASCII.GetString(r.ReadBytes(8)) != Magic || (count = r.ReadInt32()) < 1 || count > 16)
                            throw new InvalidDataException("Неизвестный формат проекта AudioREC.");
                        document.Tracks = new TrackState[count];
                        for (int i = 0; i < count; i++) {
                            // Start and gain keep to the ranges of the track card's fields.
                            var t = new TrackState { Name = r.ReadString(), Start = r.ReadDouble(), GainDb = r.ReadDouble(), Muted = r.ReadBoolean() };
                            if (t.Name.Length > 128 || !(t.Start >= 0 && t.Start <= 21600) || !(t.GainDb >= -60 && t.GainDb <= 12))
                                throw new InvalidDataException("Некорректные данные проекта AudioREC.");
                            t.Hall = Room(r); t.Reverb = Room(r);
                            document.Tracks[i] = t;
                        }
                        document.Active = r.ReadInt32(); document.Zoom = r.ReadDouble(); document.Offset = r.ReadDouble();
                        if (document.Active < 0 || document.Active >= count || !(document.Zoom >= 1 && document.Zoom <= 4096)
                            || !Finite(document.Offset) || m.Position != m.Length)
                            throw new InvalidDataException("Некорректные данные проекта AudioREC.");
                    }
                }
                for (int i = 0; i < document.Tracks.Length; i++) {
                    var stored = zip.GetEntry("track-" + i + ".arec");
                    if (stored == null) throw new InvalidDataException("В проекте AudioREC нет дорожки " + (i + 1) + ".");
                    using (var src = stored.Open()) using (var dst = File.Create(part)) src.CopyTo(dst);
                    ProjectFile.Document track = ProjectFile.Load(part, sources); File.Delete(part);
                    TrackState t = document.Tracks[i];
                    t.Audio = track.Audio; t.Layer = track.Layer; t.A = track.A; t.B = track.B; t.Markers = track.Markers;
                }
                // The names are set above, since ClipProject compares clip names with them.
                ClipProject.Load(zip, document.Tracks, part, sources);
                return document;
            }
        }
        catch (EndOfStreamException) { throw new InvalidDataException("Проект AudioREC повреждён: файл обрывается."); }
        catch (InvalidDataException error) when (error.Source == "System.IO.Compression") {
            // ZipArchive's own messages are not Russian; the project's own checks already are.
            throw new InvalidDataException("Проект AudioREC повреждён или имеет чужой формат.");
        }
        finally { if (File.Exists(part)) File.Delete(part); }
    }
}
