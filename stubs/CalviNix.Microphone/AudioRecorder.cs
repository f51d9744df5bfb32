// Stand-in for the microphone, which is a device this machine does not have: it "records" a WAV
// file named by a setting (CALVINIX_MIC_WAV), in real time. While recording it reports the input
// level of the part being played; on stop it yields the recorded part (silence past the file's end)
// as a WAV clip with its real duration and peak level.
using CalviNix.Core;

namespace CalviNix.App;

/// <summary>The recorder the app drives: Start, level while recording, StopAsync → clip.</summary>
public sealed class AudioRecorder : IDisposable
{
    private const int LevelIntervalMs = 50;

    private readonly string? _wavPath;
    private readonly object _lock = new();
    private Timer? _levelTimer;
    private DateTime _startedAt;
    private WavData? _source;

    /// <param name="wavPath">The WAV file that plays the part of the voice; null or missing means no microphone.</param>
    public AudioRecorder(string? wavPath) => _wavPath = wavPath;

    public bool IsRecording { get; private set; }

    /// <summary>Input level in dB (−100…0), raised every 50 ms while recording, off the UI thread.</summary>
    public event Action<float>? LevelChanged;

    public void Start()
    {
        lock (_lock)
        {
            if (IsRecording) return;
            if (string.IsNullOrEmpty(_wavPath) || !File.Exists(_wavPath))
                throw new InvalidOperationException("Микрофон не найден — подключите микрофон и попробуйте снова.");
            _source = WavData.Parse(File.ReadAllBytes(_wavPath));
            _startedAt = DateTime.UtcNow;
            IsRecording = true;
            _levelTimer = new Timer(_ => ReportLevel(), null, LevelIntervalMs, LevelIntervalMs);
        }
    }

    public Task<AudioClip> StopAsync()
    {
        lock (_lock)
        {
            if (!IsRecording || _source is null) throw new InvalidOperationException("Запись не идёт");
            IsRecording = false;
            _levelTimer?.Dispose();
            _levelTimer = null;
            var seconds = (DateTime.UtcNow - _startedAt).TotalSeconds;
            var samples = _source.Slice(0, seconds);
            return Task.FromResult(new AudioClip(_source.ToWav(samples), seconds, WavData.PeakDb(samples)));
        }
    }

    private void ReportLevel()
    {
        float db;
        lock (_lock)
        {
            if (!IsRecording || _source is null) return;
            var now = (DateTime.UtcNow - _startedAt).TotalSeconds;
            db = WavData.PeakDb(_source.Slice(Math.Max(0, now - LevelIntervalMs / 1000.0), now));
        }
        LevelChanged?.Invoke(db);
    }

    public void Dispose() => _levelTimer?.Dispose();

    /// <summary>16-bit PCM samples of a WAV file, interleaved by channel.</summary>
    private sealed class WavData
    {
        private readonly short[] _samples;

        private WavData(int rate, int channels, short[] samples)
        {
            Rate = rate;
            Channels = channels;
            _samples = samples;
        }

        public int Rate { get; }
        public int Channels { get; }

        public static WavData Parse(byte[] wav)
        {
            if (wav.Length < 12 || System.Text.Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
                throw new InvalidOperationException("Файл микрофона не WAV");
            int rate = 0, channels = 0, bits = 0;
            for (var pos = 12; pos + 8 <= wav.Length;)
            {
                var id = System.Text.Encoding.ASCII.GetString(wav, pos, 4);
                var size = BitConverter.ToInt32(wav, pos + 4);
                var body = pos + 8;
                if (id == "fmt ")
                {
                    channels = BitConverter.ToInt16(wav, body + 2);
                    rate = BitConverter.ToInt32(wav, body + 4);
                    bits = BitConverter.ToInt16(wav, body + 14);
                }
                else if (id == "data")
                {
                    if (bits != 16) throw new InvalidOperationException("Нужен WAV 16 бит PCM");
                    var count = Math.Min(size, wav.Length - body) / 2;
                    var samples = new short[count];
                    Buffer.BlockCopy(wav, body, samples, 0, count * 2);
                    return new WavData(rate, channels, samples);
                }
                pos = body + size + (size & 1);
            }
            throw new InvalidOperationException("В WAV нет данных");
        }

        /// <summary>Samples from <paramref name="fromSec"/> to <paramref name="toSec"/>; silence past the end.</summary>
        public short[] Slice(double fromSec, double toSec)
        {
            var from = (int)(fromSec * Rate) * Channels;
            var to = (int)(toSec * Rate) * Channels;
            var result = new short[Math.Max(0, to - from)];
            var available = Math.Clamp(_samples.Length - from, 0, result.Length);
            if (available > 0) Array.Copy(_samples, from, result, 0, available);
            return result;
        }

        public static float PeakDb(short[] samples)
        {
            var peak = samples.Length == 0 ? 0 : samples.Max(s => Math.Abs((int)s));
            return peak == 0 ? -100f : (float)(20 * Math.Log10(peak / 32768.0));
        }

        public byte[] ToWav(short[] samples)
        {
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            var dataBytes = samples.Length * 2;
            w.Write("RIFF"u8);
            w.Write(36 + dataBytes);
            w.Write("WAVEfmt "u8);
            w.Write(16);
            w.Write((short)1);
            w.Write((short)Channels);
            w.Write(Rate);
            w.Write(Rate * Channels * 2);
            w.Write((short)(Channels * 2));
            w.Write((short)16);
            w.Write("data"u8);
            w.Write(dataBytes);
            var bytes = new byte[dataBytes];
            Buffer.BlockCopy(samples, 0, bytes, 0, dataBytes);
            w.Write(bytes);
            w.Flush();
            return ms.ToArray();
        }
    }
}
