using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using Whisper.net;

namespace CalviNix.Core;

/// <summary>Файл модели Whisper для локального распознавания: откуда качать и чем сверять.</summary>
/// <param name="DisplayName">Имя для UI и сообщений об ошибках.</param>
/// <param name="FileName">Имя файла модели на диске.</param>
/// <param name="Url">Адрес скачивания.</param>
/// <param name="ExpectedSha256">Ожидаемый SHA-256; пусто — сверка пропускается.</param>
public sealed record WhisperModel(string DisplayName, string FileName, string Url, string ExpectedSha256)
{
    /// <summary>Многоязычная модель base (≈141 МБ) из репозитория whisper.cpp.</summary>
    public static readonly WhisperModel Base = new("Whisper Base", "ggml-base.bin",
        "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base.bin",
        "60ed5bc3dd14eea856493d334349b405782ddcaf0028d4b5df4088345fba2efe");

    public bool HasExpectedSha256 => !string.IsNullOrWhiteSpace(ExpectedSha256);
}

/// <summary>Возможности процессора для локальной модели.</summary>
public static class CpuFeatures
{
    /// <summary>
    /// whisper.cpp нужны векторные инструкции: AVX2 на x86/x64, NEON (AdvSimd) на Arm64.
    /// </summary>
    public static bool SupportsLocalModel { get; } = RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.X64 or Architecture.X86 => Avx2.IsSupported,
        Architecture.Arm64 => AdvSimd.Arm64.IsSupported,
        _ => false,
    };
}

/// <summary>Локальная модель не поддерживается этим устройством; сообщение показывается как есть.</summary>
public sealed class LocalModelUnsupportedException : Exception
{
    public LocalModelUnsupportedException(string message) : base(message)
    {
    }
}

/// <summary>
/// Распознавание на устройстве через Whisper.net. Готово, только когда файл модели лежит на месте;
/// модель загружается при первом распознавании и держится до Dispose.
/// </summary>
public sealed class WhisperLocalRecognizer : ILocalRecognizer, IDisposable
{
    private readonly string _modelPath;
    private WhisperFactory? _factory;

    public WhisperLocalRecognizer(string modelPath) => _modelPath = modelPath;

    public bool IsReady => File.Exists(_modelPath);

    /// <summary>Клип — 16 кГц WAV; сегменты склеиваются через пробел.</summary>
    public async Task<string> TranscribeAsync(AudioClip clip, CancellationToken ct)
    {
        _factory ??= WhisperFactory.FromPath(_modelPath);
        await using var processor = _factory.CreateBuilder().WithLanguage("auto").Build();
        using var wave = new MemoryStream(clip.M4aData);
        var parts = new List<string>();
        await foreach (var segment in processor.ProcessAsync(wave, ct).ConfigureAwait(false))
            parts.Add(segment.Text.Trim());
        return string.Join(" ", parts.Where(p => p.Length > 0));
    }

    public void Dispose() => _factory?.Dispose();
}
