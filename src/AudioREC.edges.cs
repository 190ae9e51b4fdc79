/*
 * Captures 16-bit mono 44100 Hz audio through WinMM into memory, and adds undo, a file-backed
 * layer and project files around that recording. NativeWaveInput makes the raw waveIn calls.
 * Recorder owns a ring of 32 unmanaged buffers, and its background Pump thread passes each
 * returned buffer's bytes to CaptureStore, which also keeps one peak per 441 samples. UndoHistory
 * writes only the region of the old track around an edit to a temporary file and splices it back
 * on Restore. ProjectFile saves the audio plus a TailLayer's raw PCM source behind a SHA-256
 * checksum and rebuilds the layer through TailSources on Load; the last two classes centre button
 * rows and colour buttons.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
/// <summary>
/// Thin wrapper over the waveIn functions of winmm.dll; every call goes through Check, so any
/// nonzero result code becomes an IOException.
/// </summary>
class NativeWaveInput : IWaveInput
{
  /// <summary>
  /// Device handle; it is zero before Open and after a successful Close, which is what Reset and
  /// Close test.
  /// </summary>
  private IntPtr handle;
  /// <summary>
  /// Native wave format block packed to 2 bytes; the fields follow the order of the format
  /// structure waveInOpen expects.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 2)]
  private struct Format
  {
    public ushort tag, channels;
    public uint rate, bytes;
    public ushort align, bits, extra;
  }
  [DllImport("winmm.dll", EntryPoint = "waveInOpen")]
  private static extern uint waveInOpen(out IntPtr h, uint device, ref Format f, IntPtr signal, IntPtr instance, uint flags);
  [DllImport("winmm.dll", EntryPoint = "waveInPrepareHeader")]
  private static extern uint waveInPrepareHeader(IntPtr h, IntPtr p, uint size);
  [DllImport("winmm.dll", EntryPoint = "waveInAddBuffer")]
  private static extern uint waveInAddBuffer(IntPtr h, IntPtr p, uint size);
  [DllImport("winmm.dll", EntryPoint = "waveInStart")]
  private static extern uint waveInStart(IntPtr h);
  [DllImport("winmm.dll", EntryPoint = "waveInReset")]
  private static extern uint waveInReset(IntPtr h);
  [DllImport("winmm.dll", EntryPoint = "waveInUnprepareHeader")]
  private static extern uint waveInUnprepareHeader(IntPtr h, IntPtr p, uint size);
  [DllImport("winmm.dll", EntryPoint = "waveInClose")]
  private static extern uint waveInClose(IntPtr h);
  /// <summary>
  /// Header size passed to every prepare, add and unprepare call; checked so a size that does not
  /// fit a uint throws instead of wrapping.
  /// </summary>
  private static uint Size
  {
    get { return checked((uint)Marshal.SizeOf(typeof(InputHeader))); }
  }
  /// <summary>
  /// The message joins the Russian action text with the numeric WinMM code, so the caller sees both
  /// the step that failed and the driver's code.
  /// </summary>
  private static void Check(uint code, string action)
  {
    if (code != 0) throw new IOException(action + " (WinMM " + code + ").");
  }
  /// <summary>
  /// Recorder passes its event handle as signal, and Pump waits on that same handle between ring
  /// scans.
  /// </summary>
  public void Open(IntPtr signal)
  {
    // PCM at 44100 samples per second, one channel, 16 bits: each sample takes align = 2 bytes, so
    // bytes per second is 44100 * 2 = 88200, as set on the next line.
    var f = new Format { tag = 1, channels = 1, rate = 44100, align = 2, bits = 16 };
    f.bytes = 88200;
    Check(waveInOpen(out handle, unchecked((uint)-1), ref f, signal, IntPtr.Zero, 0x00050000), "Не удалось открыть микрофон");
  }
  public void Prepare(IntPtr p) { Check(waveInPrepareHeader(handle, p, Size), "Подготовка аудиобуфера"); }
  public void Add(IntPtr p) { Check(waveInAddBuffer(handle, p, Size), "Возврат аудиобуфера драйверу"); }
  public void Start() { Check(waveInStart(handle), "Начало записи"); }
  /// <summary>
  /// Does nothing before Open succeeds or after Close, so Recorder.Dispose can call it after a
  /// failed Open.
  /// </summary>
  public void Reset() { if (handle != IntPtr.Zero) Check(waveInReset(handle), "Остановка микрофона"); }
  public void Unprepare(IntPtr p) { Check(waveInUnprepareHeader(handle, p, Size), "Освобождение аудиобуфера"); }
  /// <summary>
  /// A failed waveInClose throws before the handle is cleared, so the handle stays set and Close
  /// can be called again.
  /// </summary>
  public void Close()
  {
    if (handle == IntPtr.Zero) return;
    Check(waveInClose(handle), "Закрытие микрофона"); handle = IntPtr.Zero;
  }
}
/// <summary>
/// Append-only store for captured bytes. It is written from the capture thread and read from other
/// threads, so the lists and counters it shares are only touched under gate.
/// </summary>
class CaptureStore
{
  private readonly object gate = new object();
  /// <summary>
  /// Each buffer array is kept as received and never changed afterwards, so Snapshot can copy from
  /// the arrays after leaving the lock.
  /// </summary>
  private readonly List<byte[]> chunks = new List<byte[]>();
  /// <summary>
  /// One peak per finished window of 441 samples, which is 10 ms at 44100 Hz.
  /// </summary>
  private readonly List<int> peaks = new List<int>();
  private long length;
  /// <summary>
  /// The partial fields hold the peak and sample count of the window still open, so windows run on
  /// across buffer boundaries.
  /// </summary>
  private int partialPeak;
  private int partialSamples;
  public long Length
  {
    get { lock(gate) return length; }
  }
  /// <summary>
  /// Data is read as little-endian 16-bit samples, two bytes at a time. For an 8820-byte buffer
  /// with no open window: 4410 samples give exactly 10 peaks, and the carried count ends at 0.
  /// </summary>
  public void Append(byte[] data)
  {
    var local = new List<int>();
    // Peaks are computed before taking the lock, starting from the carried window; this assumes
    // Append is called from a single thread, as Pump does.
    int peak = partialPeak, count = partialSamples;
    for (int i = 0; i < data.Length; i += 2)
    {
      peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(data, i)));
      // The sample is cast to int before Math.Abs, so -32768 gives 32768 rather than an overflow.
      if (++count == 441) { local.Add(peak); peak = 0; count = 0; }
    }
    // Chunk, length, new peaks and the carried window are published in one lock, so readers never
    // see peaks for bytes that are not yet counted.
    lock (gate)
    {
      chunks.Add(data); length += data.Length; peaks.AddRange(local);
      partialPeak = peak; partialSamples = count;
    }
  }
  /// <summary>
  /// Returns one contiguous array of all captured bytes; only the chunk list is copied under the
  /// lock, and the large copy is done outside it.
  /// </summary>
  public byte[] Snapshot()
  {
    byte[][] data; long total;
    lock (gate) { data = chunks.ToArray(); total = length; }
    // The ceiling keeps the length within a single byte array; ProjectFile.Validate uses the same
    // limit.
    if (total > int.MaxValue - 1024) throw new IOException("Глава слишком велика: остановите запись и сохраните её частями.");
    var output = new byte[(int)total];
    int offset = 0;
    foreach (byte[] chunk in data) { Buffer.BlockCopy(chunk, 0, output, offset, chunk.Length); offset += chunk.Length; }
    return output;
  }
  /// <summary>
  /// Returns the finished peaks plus one extra entry for the still-open window when it holds
  /// samples, along with the byte length at the same moment.
  /// </summary>
  public int[] PeakSnapshot(out long bytes)
  {
    lock (gate)
    {
      bytes = length; int[] result = new int[peaks.Count + (partialSamples > 0 ? 1 : 0)];
      peaks.CopyTo(result); if (partialSamples > 0) result[result.Length - 1] = partialPeak; return result;
    }
  }
}
/// <summary>
/// Keeps the input device fed with a fixed ring of buffers. The constructor queues them all, Pump
/// collects and re-queues them in ring order, and Dispose stops the device, drains the ring and
/// frees the memory. Errors from the thread or from shutdown are kept in Failure instead of being
/// thrown.
/// </summary>
class Recorder : IDisposable
{
  private const int BufferCount = 32;
  /// <summary>
  /// 8820 bytes is 4410 samples, which is 100 ms at 88200 bytes per second, so 32 buffers queue 3.2
  /// seconds of audio.
  /// </summary>
  private const int BufferBytes = 8820;
  private readonly IWaveInput input;
  private readonly AutoResetEvent signal = new AutoResetEvent(false);
  private readonly object nativeGate = new object();
  private readonly CaptureStore store = new CaptureStore();
  /// <summary>
  /// Addresses of unmanaged header blocks; each header points at its own unmanaged data block of
  /// BufferBytes.
  /// </summary>
  private readonly List<IntPtr> headers = new List<IntPtr>();
  private readonly List<bool> prepared = new List<bool>();
  /// <summary>
  /// True while the driver holds that buffer; Pump clears it when it takes data out and sets it
  /// again when it re-adds the buffer.
  /// </summary>
  private readonly bool[] queued = new bool[BufferCount];
  private Thread worker;
  /// <summary>
  /// Both flags are written by Dispose and read by Pump on the other thread, which is why they are
  /// volatile.
  /// </summary>
  private volatile bool stopping, resetFailed;
  private bool disposed;
  private int next;
  private Exception failure;
  private long buffers;
  public Exception Failure { get { return failure; } }
  public long ReceivedBytes { get { return store.Length; } }
  public long ReceivedBuffers { get { return Interlocked.Read(ref buffers); } }

  public Recorder() : this(new NativeWaveInput()) { }
  /// <summary>
  /// Any failure part-way through undoes what was set up so far through Dispose, which checks
  /// prepared and the zero handle before releasing, then rethrows.
  /// </summary>
  internal Recorder(IWaveInput backend)
  {
    input = backend;
    try
    {
      input.Open(signal.SafeWaitHandle.DangerousGetHandle());
      for (int i = 0; i < BufferCount; i++)
      {
        var item = new InputHeader();
        // The data block is allocated first and its pointer stored in the header structure, which
        // is then copied into its own unmanaged block for the driver.
        item.data = Marshal.AllocHGlobal(BufferBytes); item.length = BufferBytes;
        IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(item));
        Marshal.StructureToPtr(item, p, false); headers.Add(p);
        prepared.Add(false);
        // prepared[i] is set straight after Prepare succeeds, so Dispose only unprepares headers
        // that really were prepared.
        input.Prepare(p); prepared[i] = true; input.Add(p); queued[i] = true;
      }
      // The thread is started before input.Start so that no buffer completes before anyone is
      // waiting for it.
      worker = new Thread(Pump) { IsBackground = true, Name = "AudioREC microphone capture", Priority = ThreadPriority.AboveNormal };
      worker.Start(); input.Start();
    }
    catch { Dispose(); throw; }
  }
  /// <summary>
  /// Runs on the worker thread. It wakes on the signal or after 100 ms, then walks the ring from
  /// next in order. It stops at the first buffer that is still queued but not done, so data is
  /// stored in capture order.
  /// </summary>
  private void Pump()
  {
    try
    {
      while (true)
      {
        // The timeout means a missed signal only delays a scan; it does not stall capture.
        signal.WaitOne(100);
        for (int k = 0; k < headers.Count; k++)
        {
          int index = next;
          // A buffer that is not queued normally means the ring cannot advance; during shutdown
          // such buffers are skipped so the drain can reach the buffers behind them.
          if (!queued[index])
          {
            if (stopping) { next = (next + 1) % headers.Count; continue; }
            break;
          }
          var item = (InputHeader)Marshal.PtrToStructure(headers[index], typeof(InputHeader));
          // A header whose lowest flag bit is clear is still with the driver, so this scan ends
          // here.
          if ((item.flags & 1) == 0) break;
          queued[index] = false;
          // recorded must fit the buffer and be an even number of bytes, because CaptureStore
          // reads 16-bit samples.
          if (item.recorded > item.length || item.recorded % 2 != 0) throw new IOException("Драйвер вернул повреждённый аудиобуфер.");
          var bytes = new byte[item.recorded];
          if (bytes.Length > 0) Marshal.Copy(item.data, bytes, 0, bytes.Length);
          Exception returnFailure = null;
          lock (nativeGate)
          {
            // Keep the driver ring owned until Reset has stopped it.
            if (!stopping)
            {
              try { input.Add(headers[index]); queued[index] = true; }
              catch (Exception ex) { returnFailure = ex; }
            }
          }
          // Empty buffers, such as those returned by Reset, are re-queued or released but add
          // nothing to the store or the count.
          if (bytes.Length > 0) { store.Append(bytes); Interlocked.Increment(ref buffers); }
          next = (next + 1) % headers.Count;
          // A failed re-add is thrown only after the data is stored and next has moved on, so the
          // buffer's contents are not lost. The throw ends the thread, and the error ends up in
          // Failure.
          if (returnFailure != null) throw returnFailure;
        }
        // After stopping, the loop ends once the driver holds no buffers. It also ends if Reset
        // failed, because those buffers may never come back.
        if (stopping)
        {
          bool pending = false; foreach (bool value in queued) pending |= value;
          if (!pending || resetFailed) break;
        }
      }
    }
    catch (Exception ex) { failure = ex; }
  }
  public byte[] Snapshot() { return store.Snapshot(); }
  public int[] PeakSnapshot(out long bytes) { return store.PeakSnapshot(out bytes); }
  /// <summary>
  /// Runs once. Stop, then wake and join the worker, then unprepare and free every buffer, then
  /// close. Each step records the first error in Failure instead of throwing, so later steps still
  /// run.
  /// </summary>
  public void Dispose()
  {
    if (disposed) return; disposed = true;
    // stopping is set inside nativeGate, so Pump cannot re-add a buffer between this flag and
    // Reset.
    try { lock (nativeGate) { stopping = true; input.Reset(); } } catch (Exception ex) { resetFailed = true; if (failure == null) failure = ex; }
    // Setting the signal wakes Pump at once; Join makes sure no thread reads the headers before
    // they are freed below.
    signal.Set(); if (worker != null) worker.Join();
    for (int i = 0; i < headers.Count; i++)
    {
      try { if (prepared[i]) input.Unprepare(headers[i]); } catch (Exception ex) { if (failure == null) failure = ex; }
      var item = (InputHeader)Marshal.PtrToStructure(headers[i], typeof(InputHeader));
      Marshal.FreeHGlobal(item.data); Marshal.FreeHGlobal(headers[i]);
    }
    try { input.Close(); } catch (Exception ex) { if (failure == null) failure = ex; } signal.Dispose();
  }
}
/// <summary>
/// Undo stack stored on disk. Each entry keeps only the old bytes of the patch region plus the
/// lengths needed to rebuild the previous track from the current one, so memory use does not grow
/// with track length.
/// </summary>
class UndoHistory : IDisposable
{
  internal class Entry
  {
    public TailLayer Layer;
    public string File;
    public int PatchStart, OldPatchLength, NewPatchLength, ExpectedLength, OldLength;
    public double Start, End, Offset;
  }
  private readonly List<Entry> entries = new List<Entry>();
  private readonly string directory;
  /// <summary>
  /// 2L &lt;&lt; 30 in the default constructor is 2^31 bytes, 2 GiB of patch data.
  /// </summary>
  private readonly long budget;
  private long stored;
  public int Count { get { return entries.Count; } }
  public long StoredBytes { get { return stored; } }

  /// <summary>
  /// Each instance uses its own GUID folder under local application data, so separate histories do
  /// not share files.
  /// </summary>
  public UndoHistory() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "AudioREC", "Undo", Guid.NewGuid().ToString("N")), 2L << 30) { }
  internal UndoHistory(string folder, long limit)
  {
    directory = Path.GetFullPath(folder); budget = limit;
  }
  /// <summary>
  /// Turns seconds into an even byte offset clamped to the samples present. For example, 1.5 s
  /// gives 66150 samples, which is byte 132300; a negative time gives 0.
  /// </summary>
  private static int ByteAt(double seconds, int length)
  {
    return checked((int)Math.Max(0, Math.Min(length / 2, Math.Round(seconds * 44100, MidpointRounding.AwayFromZero))) * 2);
  }
  /// <summary>
  /// The patch covers the selection widened by AudioEdits.RampSamples samples on each side, clamped
  /// to the old track. The edit is assumed to leave the bytes before the patch unchanged and to
  /// shift the bytes after it by the length change.
  /// </summary>
  public void Push(byte[] before, byte[] after, double start, double end, double offset)
  {
    int selectionStart = ByteAt(Math.Min(start, end), before.Length);
    int selectionEnd = ByteAt(Math.Max(start, end), before.Length);
    int patchStart = Math.Max(0, selectionStart - AudioEdits.RampSamples * 2), patchEnd = Math.Min(before.Length, selectionEnd + AudioEdits.RampSamples * 2);
    int oldPatch = patchEnd - patchStart;
    // Length of the replacement patch inside after. For example, before is 1000 bytes, the patch
    // is 100..300 (200 bytes) and after is 900 bytes, so delta is 200 + 900 - 1000 = 100.
    long delta = (long)oldPatch + after.Length - before.Length;
    // Rejects a patch whose new length would be negative or would run past the end of after.
    if (delta < 0 || patchStart + delta > after.Length) throw new InvalidOperationException("Некорректный участок истории отмены.");
    Directory.CreateDirectory(directory);
    string path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".undo");
    try
    {
      using(var file=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.SequentialScan))
        file.Write(before,patchStart,oldPatch);
    }
    catch{try{File.Delete(path);}catch{}throw;}
    entries.Add(new Entry {
      File = path, PatchStart = patchStart, OldPatchLength = oldPatch, NewPatchLength = checked((int)delta),
      ExpectedLength = after.Length, OldLength = before.Length, Start = start, End = end, Offset = offset
    });
    // Eviction drops the oldest entries but always keeps the newest, even if that one alone
    // exceeds the budget; there are at most 1000 entries.
    stored += oldPatch;
    while (entries.Count > 1 && (stored > budget || entries.Count > 1000)) RemoveAt(0);
  }
  /// <summary>
  /// Throws ArgumentOutOfRangeException when the history is empty.
  /// </summary>
  public Entry Peek() { return entries[entries.Count - 1]; }
  /// <summary>
  /// Rebuilds the previous track as the current head, then the saved old patch, then the current
  /// tail. With the Push example: 100 head bytes, 200 patch bytes from the file, and 900 - 100 -
  /// 100 = 700 tail bytes into old[300..1000).
  /// </summary>
  public byte[] Restore(byte[] current)
  {
    // A length mismatch means the track changed outside this history, so the splice offsets would
    // be wrong.
    Entry e = Peek(); if (current.Length != e.ExpectedLength) throw new InvalidOperationException("История отмены не соответствует текущей дорожке.");
    byte[] old = new byte[e.OldLength];
    Buffer.BlockCopy(current, 0, old, 0, e.PatchStart);
    using (FileStream file = File.OpenRead(e.File))
    {
      int at = 0;
      while (at < e.OldPatchLength) { int r = file.Read(old, e.PatchStart + at, e.OldPatchLength - at); if (r == 0) throw new EndOfStreamException("Повреждён файл истории отмены."); at += r; }
    }
    // Bytes after the new patch in the current track; the checked block throws if corrupt entry
    // values make this count or an offset overflow.
    int tailCount = e.ExpectedLength - e.PatchStart - e.NewPatchLength;
    checked { Buffer.BlockCopy(current, e.PatchStart + e.NewPatchLength, old, e.PatchStart + e.OldPatchLength, tailCount); }
    // The entry and its file are removed only after the rebuild succeeds, so a failed Restore
    // leaves the entry in place.
    RemoveAt(entries.Count - 1);
    return old;
  }
  private void RemoveAt(int index)
  {
    Entry e = entries[index]; entries.RemoveAt(index); stored -= e.OldPatchLength;
    try { File.Delete(e.File); } catch { }
  }
  /// <summary>
  /// Directory.Delete without recursion only removes the folder when it is empty; a file that could
  /// not be deleted leaves it there, quietly.
  /// </summary>
  public void Clear()
  {
    while (entries.Count > 0) RemoveAt(entries.Count - 1);
    try { if (Directory.Exists(directory)) Directory.Delete(directory); } catch { }
  }
  public void Dispose() { Clear(); }
}
/// <summary>
/// A track stored as a raw PCM file, with a section cut out: the first destination bytes are joined
/// to the bytes from SourceStart to the end.
/// </summary>
class TailLayer
{
  public string File;
  public int SourceStart;
  public int SourceLength;
  public int Destination;
  /// <summary>
  /// For example, SourceLength 1000, SourceStart 600 and destination 400 give 400 + 400 = 800
  /// bytes: file[0..400) followed by file[600..1000).
  /// </summary>
  public byte[] Render(int destination)
  {
    // destination must be even and must not pass SourceStart, so the cut never runs backwards.
    if (destination < 0 || destination > SourceStart || destination % 2 != 0) throw new ArgumentOutOfRangeException("destination");
    var data = new byte[checked(destination + SourceLength - SourceStart)];
    using (var file = System.IO.File.OpenRead(File))
    {
      Read(file, data, 0, destination);
      file.Position = SourceStart; Read(file, data, destination, SourceLength - SourceStart);
    }
    // Both fades are applied at the join so the cut does not produce a click.
    AudioEdits.FadeOut(data, destination); AudioEdits.FadeIn(data, destination);
    return data;
  }
  /// <summary>
  /// Loops because a Stream may return fewer bytes than asked; a zero read before count is reached
  /// means the file is too short.
  /// </summary>
  private static void Read(Stream stream, byte[] data, int at, int count)
  {
    while (count > 0)
    {
      int read = stream.Read(data, at, count); if (read == 0) throw new EndOfStreamException();
      at += read; count -= read;
    }
  }
}
/// <summary>
/// Owns the temporary PCM files behind layers; Dispose deletes every file it created and then tries
/// to remove its own GUID folder.
/// </summary>
class TailSources : IDisposable
{
  private readonly List<string> files = new List<string>();
  private readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AudioREC", "Layers", Guid.NewGuid().ToString("N"));
  public string Store(byte[] data)
  {
    Directory.CreateDirectory(folder);
    string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".pcm");
    using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write)) file.Write(data, 0, data.Length);
    files.Add(path); return path;
  }
  /// <summary>
  /// Copies exactly length bytes from the stream's current position. A short stream throws
  /// EndOfStreamException, and the partial file is deleted and not tracked.
  /// </summary>
  public string Store(Stream input, int length)
  {
    Directory.CreateDirectory(folder);
    string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".pcm");
    try
    {
      using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write)) {
        var buffer = new byte[65536];
        while (length > 0) {
          int count=input.Read(buffer,0,Math.Min(length,buffer.Length)); if(count==0) throw new EndOfStreamException();
          file.Write(buffer,0,count); length-=count; }
      }
      files.Add(path); return path;
    } catch { try { File.Delete(path); } catch { } throw; }
  }
  public void Dispose()
  {
    foreach (string f in files) try { File.Delete(f); } catch { }
    try { Directory.Delete(folder); } catch { }
  }
}
/// <summary>
/// Project format: ASCII magic, version, four int lengths, four doubles, an optional marker list,
/// the audio, the layer source, then a SHA-256 of everything before it. Version 1 is written when
/// there are no markers and version 2 when there are.
/// </summary>
static class ProjectFile
{
  internal class Document { public byte[] Audio; public TailLayer Layer; public double A, B, Zoom, Offset; public double[] Markers = new double[0]; }
  private const string Magic = "ARECPRJ1";
  private static void Copy(Stream from, Stream to, int count)
  {
    var buffer = new byte[65536];
    while (count > 0) {
      int read = from.Read(buffer, 0, Math.Min(count, buffer.Length));
      if (read == 0) throw new EndOfStreamException();
      to.Write(buffer, 0, read); count -= read;
    }
  }
  /// <summary>
  /// Hashes the first count bytes from the start of the stream and leaves the position just after
  /// them.
  /// </summary>
  private static byte[] Hash(Stream stream, long count)
  {
    stream.Position = 0;
    using (SHA256 hasher = SHA256.Create())
    {
      byte[] buffer = new byte[65536];
      while (count > 0) {
        int read = stream.Read(buffer, 0, checked((int)Math.Min(count, buffer.Length)));
        if (read == 0) throw new EndOfStreamException();
        hasher.TransformBlock(buffer, 0, read, buffer, 0); count -= read;
      }
      hasher.TransformFinalBlock(new byte[0], 0, 0);
      return hasher.Hash;
    }
  }
  private static bool Finite(double n)
  {
    return !double.IsNaN(n) && !double.IsInfinity(n);
  }
  /// <summary>
  /// Checks the header values that Save and Load share. Lengths are even and capped; 0 &lt;=
  /// destination &lt;= start &lt;= source; a layer's rendered length must equal the audio length; a
  /// and b lie within the audio's duration at 88200 bytes per second. For example, 882000 bytes is
  /// 10 s, so a and b must not exceed 10, and offset may be at most ±11.
  /// </summary>
  private static void Validate(int audio, int source, int start, int destination, double a, double b, double zoom, double offset)
  {
    if (audio < 0 || audio > int.MaxValue - 1024 || source < 0 || source > int.MaxValue - 1024 ||
      ((audio | source | start | destination) & 1) != 0 || start < 0 || destination < 0 ||
      destination > start || start > source || (source == 0 && (start != 0 || destination != 0)) ||
      (source > 0 && (start >= source || (long)destination + source - start != audio)) ||
      !Finite(a) || !Finite(b) || !Finite(zoom) || !Finite(offset) || a < 0 || b < 0 ||
      a > audio / 88200.0 || b > audio / 88200.0 || zoom < 1 || zoom > 4096 ||
      Math.Abs(offset) > audio / 88200.0 + 1)
      throw new InvalidDataException("Некорректные данные проекта AudioREC.");
  }
  /// <summary>
  /// Writes to a uniquely named temp file next to path, then replaces or moves it into place, so an
  /// existing project is not overwritten by a half-written file.
  /// </summary>
  public static void Save(string path, byte[] audio, TailLayer layer, double a, double b, double zoom, double offset, double[] markers = null)
  {
    markers = markers ?? new double[0];
    if (markers.Length > 1000) throw new InvalidDataException("Слишком много маркеров.");
    foreach(double marker in markers)if(!Finite(marker)||marker<0||marker>86400)throw new InvalidDataException("Некорректный маркер.");
    int source = layer == null ? 0 : layer.SourceLength;
    int start = layer == null ? 0 : layer.SourceStart;
    int destination = layer == null ? 0 : layer.Destination;
    Validate(audio.Length, source, start, destination, a, b, zoom, offset);
    string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try
    {
      using (var file = new FileStream(tmp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536))
      using (var writer = new BinaryWriter(file, Encoding.UTF8, true))
      {
        writer.Write(Encoding.ASCII.GetBytes(Magic));
        // Version 2 means a marker count and list follow the four doubles.
        writer.Write(markers.Length == 0 ? 1 : 2);
        writer.Write(audio.Length); writer.Write(source); writer.Write(start); writer.Write(destination);
        writer.Write(a); writer.Write(b); writer.Write(zoom); writer.Write(offset);
        if(markers.Length>0) { writer.Write(markers.Length); foreach(double marker in markers) writer.Write(marker); }
        writer.Write(audio);
        if (layer != null) using (var sourceFile = File.OpenRead(layer.File))
        {
          if (sourceFile.Length != source) throw new InvalidDataException("Исходник слоя повреждён.");
          Copy(sourceFile, file, source);
        }
        // Everything written so far is hashed by reading the temp file back (hence ReadWrite), and
        // the digest is appended at that same position.
        writer.Flush(); long hashed = file.Position;
        byte[] digest = Hash(file, hashed); file.Position = hashed; writer.Write(digest);
        writer.Flush(); file.Flush(true);
      }
      // The finally block deletes the temp file only if Replace or Move did not consume it.
      if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
    }
    finally { if (File.Exists(tmp)) File.Delete(tmp); }
  }
  /// <summary>
  /// Verifies the checksum over the whole file before parsing anything, then reads the header,
  /// markers and audio. The layer source is streamed straight into a file owned by sources.
  /// </summary>
  public static Document Load(string path, TailSources sources)
  {
    using (var file = File.OpenRead(path))
    using (var reader = new BinaryReader(file, Encoding.UTF8, true))
    {
      // 92 bytes: 8 magic, 4 version, 16 for four ints, 32 for four doubles and 32 for the digest.
      if (file.Length < 8 + 4 + 16 + 32 + 32) throw new InvalidDataException("Неполный файл проекта.");
      // Hash stops at Length - 32, so the ReadBytes that follows reads the stored digest.
      byte[] actual = Hash(file, file.Length - 32), expected = reader.ReadBytes(32);
      for (int i = 0; i < 32; i++) if (actual[i] != expected[i]) throw new InvalidDataException("Проект повреждён: контрольная сумма не совпадает.");
      file.Position = 0;
      if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != Magic) throw new InvalidDataException("Неизвестный формат проекта AudioREC.");
      int version = reader.ReadInt32();
      if(version!=1&&version!=2)throw new InvalidDataException("Неизвестная версия проекта AudioREC.");
      int audio = reader.ReadInt32(), source = reader.ReadInt32(), start = reader.ReadInt32(), destination = reader.ReadInt32();
      var result=new Document {A=reader.ReadDouble(),B=reader.ReadDouble(),Zoom=reader.ReadDouble(),Offset=reader.ReadDouble()};
      Validate(audio, source, start, destination, result.A, result.B, result.Zoom, result.Offset);
      if (version == 2)
      {
        int count = reader.ReadInt32();
        // The count must be in range and must also account exactly for the rest of the file, so a
        // wrong count is rejected before any markers are allocated.
        if (count < 0 || count > 1000 || file.Position + (long)count * 8 + audio + source + 32 != file.Length)
          throw new InvalidDataException("Некорректный список маркеров.");
        result.Markers = new double[count];
        for(int i=0;i<count;i++){ double value = reader.ReadDouble(); if(!Finite(value)||value<0||value>86400)throw new InvalidDataException("Некорректный маркер."); result.Markers[i]=value; }
        // Markers are sorted on load, not on save, so a loaded document always has them in
        // ascending order.
        Array.Sort(result.Markers);
      }
      // After the header and markers, the file must hold exactly the audio, the source and the
      // 32-byte digest.
      if (file.Position + audio + source + 32 != file.Length) throw new InvalidDataException("Некорректный размер проекта.");
      result.Audio = new byte[audio];
      int readTotal = 0;
      while (readTotal < audio)
      {
        int read = file.Read(result.Audio, readTotal, audio - readTotal);
        if (read == 0) throw new EndOfStreamException(); readTotal += read;
      }
      // The stream is positioned right after the audio, so the source bytes are copied from there
      // into a new TailSources file.
      if (source > 0) result.Layer = new TailLayer { File = sources.Store(file, source), SourceLength = source, SourceStart = start, Destination = destination };
      return result;
    }
  }
}
// Centers each row of visible controls.
class CenteredTransportPanel : FlowLayoutPanel
{
  /// <summary>
  /// Set while arranging children, because moving a child raises layout again; the nested call
  /// returns at once.
  /// </summary>
  private bool centering;
  protected override void OnLayout(LayoutEventArgs e)
  {
    // The flow layout is run first, then each row is shifted as a group; controls are grouped into
    // rows by their top edge minus their top margin.
    if (centering) return;
    centering = true;
    try
    {
      base.OnLayout(e);
      var rows = new Dictionary<int, List<Control>>();
      foreach (Control child in Controls)
      {
        if (!child.Visible) continue;
        int row = child.Top - child.Margin.Top;
        List<Control> items;
        if (!rows.TryGetValue(row, out items)) rows[row] = items = new List<Control>();
        items.Add(child);
      }
      foreach (List<Control> row in rows.Values)
      {
        int width = 0;
        foreach (Control child in row) width += child.Width + child.Margin.Horizontal;
        // Width 500 with two 100-pixel controls and margins of 3 on each side: total 212, so left
        // starts at 144 and the controls land at 147 and 253. A row wider than the panel starts at
        // Padding.Left.
        int left = Math.Max(Padding.Left, (ClientSize.Width - width) / 2);
        foreach (Control child in row) { child.Left = left + child.Margin.Left; left += child.Width + child.Margin.Horizontal; }
      }
    }
    finally { centering = false; }
  }
}
/// <summary>
/// Maps each ButtonTone to a fixed colour scheme; any tone without its own case gets the neutral
/// slate colours.
/// </summary>
static class AudioTheme
{
  public static void Apply(Button button, ButtonTone tone)
  {
    Color back, hover;
    Color text = Color.FromArgb(232, 238, 245);
    switch (tone)
    {
      case ButtonTone.File: back=Color.FromArgb(34,65,92); hover=Color.FromArgb(69,119,162); break;
      case ButtonTone.Edit: back=Color.FromArgb(77,59,32); hover=Color.FromArgb(144,111,60); text=Color.FromArgb(255,225,171); break;
      case ButtonTone.Record: back=Color.FromArgb(153,43,66); hover=Color.FromArgb(211,87,108); break;
      case ButtonTone.Play: back=Color.FromArgb(37,87,66); hover=Color.FromArgb(74,146,112); break;
      case ButtonTone.Stop: back=Color.FromArgb(67,52,61); hover=Color.FromArgb(137,91,112); break;
      case ButtonTone.Help: back=Color.FromArgb(66,52,91); hover=Color.FromArgb(122,98,157); break;
      default: back=Color.FromArgb(43,50,60); hover=Color.FromArgb(75,88,103); break;
    }
    // Turning off visual styles is what lets the custom BackColor show.
    button.UseVisualStyleBackColor = false;
    // The hover colour is used as the border colour; the actual hover and pressed backgrounds are
    // lighter and darker versions of the base colour.
    button.BackColor = back; button.ForeColor = text; button.FlatAppearance.BorderColor = hover;
    button.FlatAppearance.MouseOverBackColor = ControlPaint.Light(back, .18f);
    button.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(back, .12f);
  }
}
