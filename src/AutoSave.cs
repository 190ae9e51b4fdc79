/*
 * Writes a finished recording to a new WAV file without touching the original. NewPath picks a
 * unique name in a desktop folder. Write streams a 44-byte mono 16-bit 44.1 kHz header and the
 * spliced sample bytes into a temporary file, then moves that file onto the target.
 */
using System;
using System.IO;
using System.Text;

/// <summary>Сохранение готового результата в отдельный WAV, не перезаписывая исходник.</summary>
internal static class AutoSave
{
    public static string DirectoryPath
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AudioREC — автосохранение"); }
    }

    /// <summary>
    /// Timestamps only resolve to seconds and can repeat, so eight hex characters of a fresh GUID
    /// keep saves made in the same second distinct.
    /// </summary>
    public static string NewPath() { return Path.Combine(DirectoryPath, "Запись " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + " " + Guid.NewGuid().ToString("N").Substring(0, 8) + ".wav"); }

    /// <summary>Потоково сливает исходник и готовый дубль в целевой WAV без обёртывания в памяти.</summary>
    public static void Write(string target, byte[] source, byte[] take, bool replacing, int start, int end)
    {
        if (source == null) throw new ArgumentNullException("source");
        if (take == null) take = new byte[0];
        // Without replacing, the range collapses to the source end and the take is appended: a
        // 10-byte source and a 6-byte take give 16 data bytes.
        if (!replacing) { start = source.Length; end = start; }
        // Both bounds and the take length must be even, since every sample is two bytes.
        if (start < 0 || end < start || end > source.Length || ((start | end | take.Length) & 1) != 0)
            throw new ArgumentException("Некорректные границы автосохранения.");
        long dataSize = source.Length - (long)(end - start) + take.Length;
        if (dataSize > int.MaxValue - 44) throw new IOException("Глава слишком велика для автосохранения WAV.");
        string folder = Path.GetDirectoryName(target);
        Directory.CreateDirectory(folder);
        string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.SequentialScan))
            using (var bw = new BinaryWriter(stream))
            {
                bw.Write(Encoding.ASCII.GetBytes("RIFF")); bw.Write((int)(36 + dataSize)); bw.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                bw.Write(16); bw.Write((short)1); bw.Write((short)1); bw.Write(44100); bw.Write(88200);
                bw.Write((short)2); bw.Write((short)16); bw.Write(Encoding.ASCII.GetBytes("data")); bw.Write((int)dataSize);
                bw.Write(source, 0, start); bw.Write(take); bw.Write(source, end, source.Length - end);
                bw.Flush(); stream.Flush(true);
            }
            // If writing fails before this swap, an existing target is left as it was, and the
            // finally removes the leftover temporary file.
            if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
