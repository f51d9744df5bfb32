/*
 * Runs one dictation clip through a fixed sequence: cheap checks on duration and peak level, then
 * recognition in the cloud or on the device, then checks on the returned text. Every outcome comes
 * back as a DictationOutcome value rather than an exception. RunAsync picks RunCloudAsync or
 * RunLocalAsync by mode, and each returns the text together with timing diagnostics. The cloud
 * path either sends a tokenless onboarding request to the main address or picks an endpoint and
 * delegates to TranscribeWithRetryAsync. The static helpers classify exceptions for retry
 * decisions and reporting.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CalviNix.Core;

/// <summary>
/// DictationPipeline: предварительные проверки TooShort/TooQuiet (без сети) → распознавание
/// (облако или локальная модель) → пост-проверки Empty/Hallucinated.
/// На SttBalanceException — неуспешный результат с сообщением о балансе/дневном лимите.
/// </summary>
public sealed partial class DictationPipeline : IDictationPipeline
{
    private readonly SttClient _stt;
    private readonly BackendSelector _selector;
    private readonly ITokenStore _tokens;
    /// <summary>
    /// Optional on-device recognizer; when it is null, the local path fails with a recognition
    /// error instead of throwing a null reference.
    /// </summary>
    private readonly ILocalRecognizer? _local;

    public DictationPipeline(SttClient stt, BackendSelector selector, ITokenStore tokens, ILocalRecognizer? local = null)
    {
        _stt = stt;
        _selector = selector;
        _tokens = tokens;
        _local = local;
    }

    /// <param name="onboardingTest">Пробный прогон без токена: запрос на основной адрес с device-ключом.</param>
    /// <param name="skipPreflight">Пропустить предварительные проверки записи.</param>
    public async Task<DictationOutcome> RunAsync(
        AudioClip clip, ModelMode mode = ModelMode.Cloud, CancellationToken ct = default, bool onboardingTest = false,
        bool skipPreflight = false)
    {
        // skipPreflight lets callers force recognition on clips that would otherwise be dropped as
        // too short or too quiet.
        if (!skipPreflight)
        {
            // Предварительные проверки без сети: слишком короткая/тихая запись → no-op с причиной
            var pre = AntiHallucination.Preflight(clip.DurationSec, clip.PeakDb);
            if (pre != DictationStatus.Ok)
                return DictationOutcome.Dropped(pre, AntiHallucination.DropMessage(pre, clip.DurationSec));
        }

        SttResult result;
        TranscriptionDiag diag;
        // Catch order matters here: the specific handlers map to flagged outcomes, and the final
        // Exception handler turns anything left into a generic failure, so callers never see a
        // throw.
        try
        {
            // cloud (HTTP) ИЛИ local (модель на устройстве)
            (result, diag) = mode == ModelMode.Local
                ? await RunLocalAsync(clip, ct).ConfigureAwait(false)
                : await RunCloudAsync(clip, ct, onboardingTest).ConfigureAwait(false);
        }
        catch (SttBalanceException ex)
        {
            // The daily-limit flag is set only on an exact match of the error code string; any
            // other balance error still fails, but with the flag false.
            return DictationOutcome.Failed(ex.UserMessage) with
            {
                Status = DictationStatus.Error,
                IsDailyLimit = ex.ErrorCode == "daily_limit_reached",
            };
        }
        catch (LocalModelUnsupportedException ex)
        {
            return DictationOutcome.Failed(ex.Message) with { LocalUnsupported = true };
        }
        catch (SttException ex)
        {
            return DictationOutcome.Failed("Ошибка распознавания: " + ex.Message);
        }
        catch (OperationCanceledException)
        {
            // Any cancellation, including one requested through ct, lands here and is reported
            // with the timeout message.
            return DictationOutcome.Failed("Распознавание прервано по таймауту");
        }
        catch (Exception ex)
        {
            return DictationOutcome.Failed("Сбой: " + ex.Message);
        }

        // Пустой результат: тихий no-op
        if (string.IsNullOrWhiteSpace(result.Text))
            return DictationOutcome.Dropped(DictationStatus.Empty, AntiHallucination.DropMessage(DictationStatus.Empty, clip.DurationSec)) with { Diag = diag };

        // Галлюцинации на тихом аудио: не контент — тихий no-op
        if (AntiHallucination.IsHallucination(result.Text, clip.DurationSec))
            return DictationOutcome.Dropped(DictationStatus.Hallucinated, AntiHallucination.DropMessage(DictationStatus.Hallucinated, clip.DurationSec, result.Text)) with { Diag = diag };

        // Text reaching this point is non-blank and has passed the hallucination check;
        // diagnostics are attached only to outcomes that got past recognition.
        return DictationOutcome.Ok(result.Text, result.Usage) with { Diag = diag };
    }

    /// <summary>Облачный путь: пробный прогон без токена идёт на основной адрес с device-ключом;
    /// иначе выбирается STT-эндпоинт и выполняется запрос с повтором; время выбора пишется в SelectMs.</summary>
    private async Task<(SttResult Result, TranscriptionDiag Diag)> RunCloudAsync(
        AudioClip clip, CancellationToken ct, bool onboardingTest = false)
    {
        var token = _tokens.GetToken();
        // The onboarding shortcut applies only when no token is stored; an onboarding run with a
        // token takes the normal endpoint path below.
        if (onboardingTest && string.IsNullOrEmpty(token))
        {
            var device = _tokens.GetOrCreateDeviceId();
            var swOnb = Stopwatch.StartNew();
            // Sends no token and uses the device id as the credential, always against the main
            // base URL without endpoint selection or retry.
            var result = await _stt.TranscribeAsync(_selector.MainBaseUrl, null, clip, ct, true, device).ConfigureAwait(false);
            swOnb.Stop();
            var diag0 = new TranscriptionDiag("main", 1, false, null, 0, swOnb.ElapsedMilliseconds, clip.DurationSec);
            return (result, diag0);
        }
        // Without a token, a normal cloud run fails as HTTP 401, which RunAsync reports through
        // its SttException handler.
        if (string.IsNullOrEmpty(token)) throw new SttException(401, "Не авторизован");
        // This stopwatch times only endpoint selection; transcription time comes from the retry
        // helper's own diagnostics, and SelectMs is patched in afterwards.
        var sw = Stopwatch.StartNew();
        var endpoint = await _selector.ChooseSttEndpointAsync(ct).ConfigureAwait(false);
        sw.Stop();
        var (r, d0) = await TranscribeWithRetryAsync(endpoint, token, clip, ct, onboardingTest).ConfigureAwait(false);
        return (r, d0 with { SelectMs = sw.ElapsedMilliseconds });
    }

    /// <summary>Local: распознавание моделью на устройстве. Диагностику собираем сами: режим "local",
    /// повтора нет, TranscribeMs по Stopwatch. CPU без поддержки локальной модели —
    /// бросаем LocalModelUnsupportedException.</summary>
    private async Task<(SttResult Result, TranscriptionDiag Diag)> RunLocalAsync(AudioClip clip, CancellationToken ct)
    {
        // The CPU check runs before the readiness check, so an unsupported device gets the
        // LocalUnsupported outcome even when no model is downloaded.
        if (!CpuFeatures.SupportsLocalModel)
            throw new LocalModelUnsupportedException(
                "Локальная модель не поддерживается вашим устройством. Переключил на облачную — следующая диктовка пойдёт через облако.");
        // Status -1 makes this surface as an ordinary recognition error in RunAsync.
        if (_local == null || !_local.IsReady)
            throw new SttException(-1, "Локальная модель не готова — скачайте её в настройках");
        var sw = Stopwatch.StartNew();
        var text = await _local.TranscribeAsync(clip, ct).ConfigureAwait(false);
        sw.Stop();
        var diag = new TranscriptionDiag("local", 1, false, null, 0, sw.ElapsedMilliseconds, clip.DurationSec);
        // Local recognition yields text only, so usage is null.
        return (new SttResult(text, null), diag);
    }

    /// <summary>
    /// Maps an exception to a short reason label; status checks come first, so a 503 SttException
    /// gives http_5xx. An SttException with status -1 matches none of the status cases and, not
    /// being a cancellation or HttpRequestException, ends as other. TaskCanceledException derives
    /// from OperationCanceledException, so both give timeout.
    /// </summary>
    private static string RetryReason(Exception ex)
    {
        var httpEx = ex as SttException;
        return httpEx is not null && httpEx.StatusCode == 403 ? "http_403"
            : httpEx is not null && httpEx.StatusCode == 429 ? "http_429"
            : httpEx is not null && httpEx.StatusCode >= 500 ? "http_5xx"
            : ex is TaskCanceledException or OperationCanceledException ? "timeout"
            : ex is HttpRequestException ? "network"
            : "other";
    }

    /// <summary>Транзиентные ошибки STT-запроса, из-за которых имеет смысл один повтор.</summary>
    private static bool IsTransient(Exception ex) => ex switch
    {
        SttException s => s.StatusCode >= 500 || s.StatusCode == -1 || s.StatusCode == 403 || s.StatusCode == 429,
        HttpRequestException => true,
        TaskCanceledException => true,
        OperationCanceledException => true,
        _ => false,
    };

    /// <summary>Отказ инфраструктуры: HTTP ≥ 500, -1 (сеть/таймаут) или сетевые исключения.</summary>
    private static bool IsInfraDown(Exception ex) => ex switch
    {
        SttException s => s.StatusCode >= 500 || s.StatusCode == -1,
        HttpRequestException => true,
        TaskCanceledException => true,
        OperationCanceledException => true,
        _ => false,
    };

    /// <summary>
    /// Labels a URL main only on exact string equality with the selector's main base URL; every
    /// other URL is labelled stt.
    /// </summary>
    private string dn(string url) => url == _selector.MainBaseUrl ? "main" : "stt";
}
