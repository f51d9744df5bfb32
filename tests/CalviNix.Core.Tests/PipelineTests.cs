/*
 * Runs the dictation pipeline with no reachable backend, covering three paths: preflight rejects
 * short or quiet clips, the cloud path fails for lack of a token, and the local path depends on
 * CPU support and a ready recognizer. Every test builds its pipeline through Offline, which shares
 * one HttpClient and starts from an empty in-memory token store.
 */
using CalviNix.Core;

namespace CalviNix.Core.Tests;

public class PipelineTests
{
    /// <summary>
    /// The token store starts empty, so the cloud path has no access token to send.
    /// </summary>
    private static DictationPipeline Offline(ILocalRecognizer? local = null)
    {
        var http = new HttpClient();
        // Port 9 on loopback: nothing listens, so a request that escaped preflight would fail.
        return new DictationPipeline(new SttClient(http), new BackendSelector(http, "http://127.0.0.1:9"),
            new KeyValueTokenStore(new InMemoryKeyValueStore()), local);
    }

    [Fact]
    public async Task PreflightDropsShortAndQuietClipsWithoutNetwork()
    {
        var p = Offline();
        // A half-second clip is expected to stop as TooShort, and that outcome is not retryable.
        var shortClip = await p.RunAsync(new AudioClip(new byte[10], 0.5, -10));
        Assert.Equal(DictationStatus.TooShort, shortClip.Status);
        Assert.False(DictationOutcome.IsRetryable(shortClip));
        // Three seconds passes the length check, but a level of -50 is expected to fail as
        // TooQuiet with the microphone hint.
        var quiet = await p.RunAsync(new AudioClip(new byte[10], 3, -50));
        Assert.Equal((DictationStatus.TooQuiet, "Не слышим тебя. Проверь микрофон в настройках или говори громче."),
            (quiet.Status, quiet.ErrorMessage));
    }

    [Fact]
    public async Task CloudWithoutTokenFailsAsRetryableError()
    {
        // This clip clears preflight, so the failure comes from the server's 401, and it counts as
        // retryable.
        var o = await Offline().RunAsync(new AudioClip(new byte[10], 3, -10));
        Assert.Equal(DictationStatus.Error, o.Status);
        Assert.StartsWith("Ошибка распознавания: STT [401]", o.ErrorMessage);
        Assert.True(DictationOutcome.IsRetryable(o));
    }

    private sealed class FakeLocal : ILocalRecognizer
    {
        public bool IsReady { get; init; }
        public Task<string> TranscribeAsync(AudioClip clip, CancellationToken ct) => Task.FromResult("локальный текст из модели");
    }

    [Fact]
    public async Task LocalPathNeedsCpuSupportAndAReadyModel()
    {
        var clip = new AudioClip(new byte[10], 3, -10);
        // A random file name in the temp directory, so the Whisper recognizer finds no model file.
        var missing = Path.Combine(Path.GetTempPath(), $"none-{Guid.NewGuid():N}.bin");
        var notReady = await Offline(new WhisperLocalRecognizer(missing)).RunAsync(clip, ModelMode.Local);
        var ready = await Offline(new FakeLocal { IsReady = true }).RunAsync(clip, ModelMode.Local);
        // On a CPU without local support, both runs report LocalUnsupported whether or not the
        // recognizer is ready.
        if (CpuFeatures.SupportsLocalModel)
        {
            Assert.Equal("Ошибка распознавания: STT [-1]: Локальная модель не готова — скачайте её в настройках", notReady.ErrorMessage);
            Assert.False(notReady.LocalUnsupported);
            Assert.Equal((DictationStatus.Ok, "локальный текст из модели", "local"), (ready.Status, ready.Text, ready.Diag!.Backend));
        }
        else
        {
            Assert.True(notReady.LocalUnsupported);
            Assert.True(ready.LocalUnsupported);
        }
    }
}
