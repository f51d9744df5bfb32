using System.Diagnostics;

namespace CalviNix.Core;

public sealed partial class DictationPipeline
{
    /// <summary>
    /// Запрос распознавания с одним повтором на транзиентной ошибке (<see cref="IsTransient"/>).
    /// При отказе инфраструктуры STT-сервера повтор идёт на основной адрес. Нетранзиентные ошибки
    /// (402 баланс и т.п.) пробрасываются как есть. RequestMs — время обеих попыток.
    /// </summary>
    private async Task<(SttResult Result, TranscriptionDiag Diag)> TranscribeWithRetryAsync(
        string endpoint, string accessToken, AudioClip clip, CancellationToken ct, bool onboardingTest)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var first = await _stt.TranscribeAsync(endpoint, accessToken, clip, ct, onboardingTest).ConfigureAwait(false);
            return (first, new TranscriptionDiag(dn(endpoint), 1, false, null!, 0, sw.ElapsedMilliseconds, clip.DurationSec));
        }
        catch (Exception ex) when (IsTransient(ex) && !ct.IsCancellationRequested)
        {
            var target = IsInfraDown(ex) && endpoint != _selector.MainBaseUrl ? _selector.MainBaseUrl : endpoint;
            var second = await _stt.TranscribeAsync(target, accessToken, clip, ct, onboardingTest).ConfigureAwait(false);
            return (second, new TranscriptionDiag(dn(target), 2, true, RetryReason(ex), 0, sw.ElapsedMilliseconds, clip.DurationSec));
        }
    }
}
