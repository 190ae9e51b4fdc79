using System;

/// <summary>
/// Edits of 16-bit little-endian mono PCM at 44.1 kHz; byte offsets are even. Every fade and edge
/// ramp stays within 220 samples (440 bytes, 5 ms) of the edit's boundaries, because UndoHistory
/// stores only the selection widened by 440 bytes on each side.
/// </summary>
static class AudioEdits
{
    public const int RampSamples = 220;

    static short Sample(byte[] data, int at) { return BitConverter.ToInt16(data, at); }

    static void Put(byte[] data, int at, double value)
    {
        short v = (short)Math.Round(Math.Max(short.MinValue, Math.Min(short.MaxValue, value)));
        data[at] = (byte)v; data[at + 1] = (byte)(v >> 8);
    }

    /// <summary>
    /// Source before start, then take, then source from end, faded out and in at both seams.
    /// </summary>
    public static byte[] ReplaceSection(byte[] source, int start, int end, byte[] take)
    {
        if (start < 0 || end < start || end > source.Length || ((start | end | take.Length) & 1) != 0)
            throw new ArgumentException("Некорректные границы замены.");
        byte[] result = new byte[checked(source.Length - (end - start) + take.Length)];
        Buffer.BlockCopy(source, 0, result, 0, start);
        Buffer.BlockCopy(take, 0, result, start, take.Length);
        Buffer.BlockCopy(source, end, result, start + take.Length, source.Length - end);
        FadeOut(result, start); FadeIn(result, start);
        FadeOut(result, start + take.Length); FadeIn(result, start + take.Length);
        return result;
    }

    /// <summary>
    /// The samples just before at ramp down to silence; the one right before at becomes 0.
    /// </summary>
    public static void FadeOut(byte[] data, int at)
    {
        at = Math.Max(0, Math.Min(data.Length, at)) & ~1;
        int samples = Math.Min(RampSamples, at / 2);
        for (int i = 1; i <= samples; i++) Put(data, at - i * 2, Sample(data, at - i * 2) * (i - 1.0) / samples);
    }

    /// <summary>
    /// The samples from at ramp up from silence; the one at at becomes 0.
    /// </summary>
    public static void FadeIn(byte[] data, int at)
    {
        at = Math.Max(0, Math.Min(data.Length, at)) & ~1;
        int samples = Math.Min(RampSamples, (data.Length - at) / 2);
        for (int i = 0; i < samples; i++) Put(data, at + i * 2, Sample(data, at + i * 2) * (double)i / samples);
    }

    /// <summary>
    /// The requested gain, lowered so that the peak of data[start, end) stays inside the 16-bit
    /// range; cuts pass unchanged, and 0 comes back when there is no headroom.
    /// </summary>
    public static double SafeGainDb(byte[] data, int start, int end, double requested)
    {
        if (requested <= 0) return requested;
        int peak = 0;
        for (int i = Math.Max(0, start); i < end && i + 1 < data.Length; i += 2)
            peak = Math.Max(peak, Math.Abs((int)Sample(data, i)));
        if (peak == 0) return requested;
        // Rounded down to 0.01 dB, so the boosted peak never passes 32767.
        double headroom = Math.Floor(20 * Math.Log10(32767.0 / peak) * 100) / 100;
        return Math.Max(0, Math.Min(requested, headroom));
    }

    /// <summary>
    /// Scales data[start, end) by the gain in place; the gain ramps in and out over up to 220
    /// samples inside the range, so its edges do not click.
    /// </summary>
    public static void Amplify(byte[] data, int start, int end, double db)
    {
        double factor = Math.Pow(10, db / 20);
        int frames = (end - start) / 2, ramp = Math.Min(RampSamples, frames / 2);
        for (int i = 0; i < frames; i++)
        {
            double amount = ramp == 0 ? 1 : Math.Min(1, Math.Min(i / (double)ramp, (frames - 1 - i) / (double)ramp));
            Put(data, start + i * 2, Sample(data, start + i * 2) * (1 + (factor - 1) * amount));
        }
    }
}
