/*
 * Sends a recorded M4A clip as inline base64 inside a chat-completions JSON request to a proxy,
 * and returns the first choice's text with optional usage figures. TranscribeAsync builds the body
 * through BuildRequestJson, which reads the system prompt anew on every call and sizes max_tokens
 * from the clip duration. It then picks the endpoint and auth header and applies a duration-based
 * timeout linked to the caller's token. Failure statuses become SttException or
 * SttBalanceException; success bodies go to ParseResponse. The nested private classes fix the JSON
 * wire shape, and one shared JsonOpts instance serves both writing and reading.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalviNix.Core;

/// <summary>Ошибка STT: HTTP-статус или -1 при ошибке разбора ответа.</summary>
public class SttException : Exception
{
    /// <summary>
    /// Holds the HTTP status, or -1 when ParseResponse cannot decode the body or finds no content.
    /// </summary>
    public int StatusCode { get; }
    public SttException(int statusCode, string message) : base($"STT [{statusCode}]: {message}") =>
        StatusCode = statusCode;
}

/// <summary>402 balance / quota: trial исчерпан и т.п. — текст для пользователя.</summary>
public sealed class SttBalanceException : SttException
{
    public string ErrorCode { get; }
    public string UserMessage { get; }
    /// <summary>
    /// Copied from daily_reset_at in the 402 body; null when the body lacks it.
    /// </summary>
    public long? DailyResetAt { get; }
    /// <summary>
    /// The user message is also passed to the base class, so Message reads "STT [402]: " followed
    /// by that text.
    /// </summary>
    public SttBalanceException(string errorCode, string userMessage, long? dailyResetAt) : base(402, userMessage)
    {
        ErrorCode = errorCode;
        UserMessage = userMessage;
        DailyResetAt = dailyResetAt;
    }
}

/// <summary>
/// HTTP-клиент STT через прокси. Аудио inline base64 M4A в chat/completions через preset:fast-audio
/// с Bearer-токеном; при anonymousDeviceId!=null — запрос на onboarding-эндпоинт с X-Device-Id вместо токена.
/// </summary>
public sealed class SttClient
{
    /// <summary>Пресет аудио-модели на сервере.</summary>
    public const string AudioModelPreset = "preset:fast-audio";

    /// <summary>Формат отправляемого аудио: M4A.</summary>
    public const string AudioFormat = "m4a";

    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(22);

    private readonly HttpClient _http;
    /// <summary>
    /// Invoked on every BuildRequestJson call; the string constructor wraps its fixed value in a
    /// lambda so both constructors share this one path.
    /// </summary>
    private readonly Func<string?> _promptProvider;

    /// <summary>
    /// Empty or whitespace-only prompts collapse to null, which makes BuildRequestJson omit the
    /// system message entirely.
    /// </summary>
    private string? SystemPrompt
    {
        get
        {
            string? p = _promptProvider();
            return string.IsNullOrWhiteSpace(p) ? null : p;
        }
    }

    /// <param name="systemPrompt">Кастомный system prompt или null/пусто → дефолтный промпт сервера.
    /// Значение даётся раз в конструкторе; для смены в рантайме используй перегрузку с провайдером.</param>
    public SttClient(HttpClient http, string? systemPrompt = null)
    {
        _http = http;
        _promptProvider = () => systemPrompt;
    }

    /// <summary>То же, но кастомный system prompt читается через провайдер при каждом запросе — так можно менять в рантайме без пересоздания клиента.</summary>
    public SttClient(HttpClient http, Func<string?> promptProvider)
    {
        _http = http;
        _promptProvider = promptProvider;
    }

    /// <summary>Адаптивный max_tokens от длительности записи.</summary>
    public static int ComputeMaxTokens(double? audioDurationSec)
    {
        // Null, zero or negative durations get the 4096 floor. Otherwise the budget is 600 tokens
        // per minute plus 2048, rounded up and clamped to [4096, 65536]. For example, 120 s gives
        // 3248, which is raised to 4096; 600 s gives 8048; the ceiling is reached at about 6349 s.
        if (audioDurationSec is null or <= 0.0) return 4096;
        int proposed = (int)Math.Ceiling(audioDurationSec.Value / 60.0 * 600.0 + 2048.0);
        return Math.Min(65536, Math.Max(4096, proposed));
    }

    public string BuildRequestJson(string base64Audio, double? durationSec)
    {
        // Message order is the optional system message first, then one user message carrying the
        // instruction text and the audio part.
        var messages = new List<Message>();
        string? prompt = SystemPrompt;
        if (prompt != null)
            messages.Add(new Message { Role = "system", Content = new object[] { new TextContent { Text = prompt } } });
        messages.Add(new Message
        {
            Role = "user",
            Content = new object[]
            {
                new TextContent { Text = "Транскрибируй и почисти эту голосовую диктовку." },
                new AudioContent { InputAudio = new AudioPayload { Data = base64Audio, Format = AudioFormat } },
            },
        });
        // Usage.Include asks the server to return usage figures, which ParseResponse turns into
        // SttUsage.
        var request = new ChatRequest
        {
            Model = AudioModelPreset,
            Messages = messages.ToArray(),
            Temperature = 0.2,
            Usage = new UsageRequest { Include = true },
            MaxTokens = ComputeMaxTokens(durationSec),
        };
        return JsonSerializer.Serialize(request, JsonOpts);
    }

    /// <summary>POST запроса транскрипции через прокси.</summary>
    public async Task<SttResult> TranscribeAsync(string baseUrl, string? accessToken, AudioClip clip,
                                                 CancellationToken ct = default,
                                                 bool onboardingTest = false,
                                                 string? anonymousDeviceId = null)
    {
        string base64 = Convert.ToBase64String(clip.M4aData);
        string body = BuildRequestJson(base64, clip.DurationSec);
        // A non-null anonymousDeviceId switches to the onboarding endpoint and the X-Device-Id
        // header; accessToken is only read when it is null.
        string path = anonymousDeviceId is null ? "/api/openrouter/v1/chat/completions" : "/api/onboarding/test-transcribe";
        using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + path);
        req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
        if (anonymousDeviceId is null)
        {
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken!);
        }
        else
            req.Headers.Add("X-Device-Id", anonymousDeviceId);
        // Sent only for positive durations, formatted with the invariant culture so the separator
        // is always a dot, e.g. 7.5 becomes "7.50".
        if (clip.DurationSec > 0) req.Headers.Add("X-Audio-Duration-Sec", clip.DurationSec.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        // The onboarding-test flag is added only on the token-authenticated path and is ignored
        // for anonymous requests.
        if (onboardingTest && anonymousDeviceId is null) req.Headers.Add("X-Onboarding-Test", "1");
        // Either the caller's token or the duration-based timeout cancels the request; the same
        // linked token also covers reading the body.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeouts.TranscribeTimeout(clip.DurationSec));
        // With ResponseHeadersRead the call returns after the headers arrive, so the body read
        // below is still bounded by the timeout.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
        string json = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            // For 402, a body that deserializes becomes SttBalanceException, with a fallback text
            // when user_message is absent. An unparseable body falls through to the generic
            // exception.
            if (resp.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
            {
                var b = TryParseBalanceError(json);
                if (b is not null)
                    throw new SttBalanceException(b.error, b.user_message ?? "Недостаточно токенов для запроса.", b.daily_reset_at);
            }
            // Non-success bodies are cut to 500 characters before going into the exception
            // message.
            throw new SttException((int)resp.StatusCode, Truncate(json, 500));
        }
        return ParseResponse(json);
    }

    /// <summary>
    /// With no naming policy, these lowercase underscore parameter names are what match the JSON
    /// keys.
    /// </summary>
    private sealed record BalanceError402(string? error, double? balance, long? daily_reset_at, string? user_message);

    /// <summary>
    /// Every exception is swallowed into null, so a non-JSON 402 body still ends in the generic
    /// SttException.
    /// </summary>
    private static BalanceError402? TryParseBalanceError(string json)
    {
        try { return JsonSerializer.Deserialize<BalanceError402>(json, JsonOpts); }
        catch { return null; }
    }

    public static SttResult ParseResponse(string json)
    {
        ChatResponse? decoded;
        // Only JsonException is mapped to status -1; other exceptions propagate unchanged.
        try { decoded = JsonSerializer.Deserialize<ChatResponse>(json, JsonOpts); }
        catch (JsonException e) { throw new SttException(-1, "decode failed: " + e.Message); }
        Choice[]? choices = decoded?.Choices;
        // Missing choices, a missing message or empty content all lead to the same -1 "empty
        // content" error.
        string? content = choices is { Length: > 0 } ? choices[0].Message?.Content : null;
        if (string.IsNullOrEmpty(content)) throw new SttException(-1, "empty content");
        SttUsage? usage = null;
        // decoded cannot be null here, because non-empty content was found inside it.
        UsageInfo? u = decoded!.Usage;
        if (u is not null)
        {
            usage = new SttUsage(u.CostTokens, u.CostUsd, u.PromptTokens, u.CompletionTokens);
        }
        return new SttResult(content!, usage);
    }

    private static string Truncate(string s, int max) => s.Length > max ? s.Substring(0, max) : s;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private sealed class ChatRequest
    {
        [JsonPropertyName("model")] public string Model { get; set; } = "";
        [JsonPropertyName("messages")] public Message[] Messages { get; set; } = Array.Empty<Message>();
        [JsonPropertyName("temperature")] public double? Temperature { get; set; }
        [JsonPropertyName("usage")] public UsageRequest? Usage { get; set; }
        [JsonPropertyName("max_tokens")] public int? MaxTokens { get; set; }
    }

    private sealed class Message
    {
        [JsonPropertyName("role")] public string Role { get; set; } = "";
        /// <summary>
        /// Declared as object[] so the serializer writes each element by its runtime type,
        /// TextContent or AudioContent.
        /// </summary>
        [JsonPropertyName("content")] public object[] Content { get; set; } = Array.Empty<object>();
    }

    private sealed class TextContent
    {
        /// <summary>
        /// Getter-only constant written as the part's "type" discriminator.
        /// </summary>
        [JsonPropertyName("type")] public string Type => "text";
        [JsonPropertyName("text")] public string Text { get; set; } = "";
    }

    private sealed class AudioContent
    {
        [JsonPropertyName("type")] public string Type => "input_audio";
        [JsonPropertyName("input_audio")] public AudioPayload InputAudio { get; set; } = new();
    }

    private sealed class AudioPayload
    {
        [JsonPropertyName("data")] public string Data { get; set; } = "";
        [JsonPropertyName("format")] public string Format { get; set; } = "";
    }

    private sealed class UsageRequest
    {
        [JsonPropertyName("include")] public bool Include { get; set; }
    }

    /// <summary>
    /// Only choices and usage are bound; other response fields are ignored during deserialization.
    /// </summary>
    private sealed class ChatResponse
    {
        [JsonPropertyName("choices")] public Choice[]? Choices { get; set; }
        [JsonPropertyName("usage")] public UsageInfo? Usage { get; set; }
    }

    private sealed class Choice
    {
        [JsonPropertyName("message")] public Msg? Message { get; set; }
    }

    private sealed class Msg
    {
        [JsonPropertyName("content")] public string? Content { get; set; }
    }

    private sealed class UsageInfo
    {
        [JsonPropertyName("prompt_tokens")] public int? PromptTokens { get; set; }
        [JsonPropertyName("completion_tokens")] public int? CompletionTokens { get; set; }
        [JsonPropertyName("cost")] public double? Cost { get; set; }
        [JsonPropertyName("cost_tokens")] public double? CostTokens { get; set; }
        [JsonPropertyName("cost_usd")] public double? CostUsd { get; set; }
    }
}
