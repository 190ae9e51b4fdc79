// Stand-in for the bundled Windows converter ffmpeg.exe (resource AudioREC.ffmpeg.exe). Mono runs
// the copy that AudioCodec.EncoderPath writes as a managed program, and this hands its arguments,
// standard input, output and error on to Debian's ffmpeg and returns its exit code.
// Built once with `mcs -out:ffmpeg.exe ffmpeg.cs`; the build embeds that ffmpeg.exe, and
// AudioCodec.CodecHash is its SHA-256.
using System.Diagnostics;
using System.Linq;

static class Converter
{
    static int Main(string[] args)
    {
        // Each argument is quoted again; AudioCodec refuses paths that hold a quote.
        string line = string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\") + "\""));
        using (Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", line) { UseShellExecute = false }))
        {
            ffmpeg.WaitForExit();
            return ffmpeg.ExitCode;
        }
    }
}
