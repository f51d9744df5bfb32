// Stand-in for the CalviNix STT proxy: the audio is handed on to Debian's pocketsphinx
// (sox makes it 16 kHz mono first), so the text is computed from the audio.
using System.Diagnostics;

namespace CalviNix.StubServer;

public static class Speech
{
    /// <summary>Text and duration of the audio, or null when sox cannot read it.</summary>
    public static async Task<(string Text, double Seconds)?> RecognizeAsync(byte[] audio, CancellationToken ct)
    {
        var dir = Directory.CreateTempSubdirectory("calvinix-stt-").FullName;
        try
        {
            // The real client sends M4A; the WAV microphone stand-in sends RIFF/WAVE.
            var isWav = audio.Length > 12 && audio[0] == 'R' && audio[1] == 'I' && audio[2] == 'F' && audio[3] == 'F';
            var input = Path.Combine(dir, isWav ? "in.wav" : "in.m4a");
            var pcm = Path.Combine(dir, "16k.wav");
            await File.WriteAllBytesAsync(input, audio, ct);
            var (soxCode, _) = await RunAsync("sox", new[] { input, "-r", "16000", "-c", "1", "-b", "16", pcm }, ct);
            if (soxCode != 0 || !File.Exists(pcm)) return null;
            // 16-bit mono at 16 kHz after the 44-byte header sox writes.
            var seconds = Math.Max(0, new FileInfo(pcm).Length - 44) / 32000.0;
            var (_, text) = await RunAsync("pocketsphinx_continuous", new[] { "-infile", pcm, "-logfn", "/dev/null" }, ct);
            var words = string.Join(" ", text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            return (words, seconds);
        }
        finally
        {
            try { Directory.Delete(dir, recursive: true); } catch (IOException) { }
        }
    }

    private static async Task<(int Code, string Stdout)> RunAsync(string exe, string[] args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync(ct);
        _ = p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        return (p.ExitCode, await stdout);
    }
}
