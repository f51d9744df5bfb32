using System.Security.Cryptography;

namespace CalviNix.Core;

/// <summary>Проверка целостности скачанных моделей (SHA-256).</summary>
public static class ModelIntegrity
{
    /// <summary>Хеш потока (стрим должен быть в начале).</summary>
    public static string ComputeSha256(Stream stream)
    {
        using SHA256 sha = SHA256.Create();
        // ComputeHash reads from the current position to the end, so a stream that was partly read
        // yields the hash of the remaining bytes only; the result is 64 lowercase hex characters.
        return ToHex(sha.ComputeHash(stream));
    }

    /// <summary>Хеш файла.</summary>
    public static string ComputeFileSha256(string path)
    {
        using FileStream fs = File.OpenRead(path);
        return ComputeSha256(fs);
    }

    /// <summary>Хеш массива байт.</summary>
    public static string ComputeSha256(byte[] bytes) => ToHex(SHA256.HashData(bytes));

    /// <summary>Сравнивает ожидаемый и фактический хеш без учёта регистра и пробелов.</summary>
    public static bool IsSha256Match(string expected, string? actual)
    {
        // An empty or whitespace expected value always counts as a match, even when actual is
        // null.
        if (string.IsNullOrWhiteSpace(expected)) return true; // нечего сверять
        // Comparison ignores case and outer whitespace only, so an uppercase or padded expected
        // hash still matches the lowercase output of ToHex.
        return string.Equals(expected.Trim(), actual?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Проверяет файл по ожидаемому SHA-256. Если ожидаемого хеша нет — считаем ок.</summary>
    public static bool VerifyFile(string path, string expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256)) return true;
        // With a known hash, a missing file fails instead of throwing from File.OpenRead.
        if (!File.Exists(path)) return false;
        return IsSha256Match(expectedSha256, ComputeFileSha256(path));
    }

    /// <summary>
    /// Перемещает скачанный .part в финальный файл ТОЛЬКО после успешной сверки SHA-256.
    /// Если хеш не совпал — удаляет .part и бросает исключение (повреждённая модель не ставится).
    /// Для моделей без известного хеша сверка пропускается.
    /// </summary>
    public static void FinalizeDownload(string partPath, string destPath, WhisperModel model)
    {
        if (model.HasExpectedSha256)
        {
            string actual = ComputeFileSha256(partPath);
            if (!IsSha256Match(model.ExpectedSha256, actual))
            {
                // A failed delete is swallowed so that the integrity exception, not an IO error,
                // reaches the caller.
                try { if (File.Exists(partPath)) File.Delete(partPath); } catch { /* ignore */ }
                throw new ModelIntegrityException(model, model.ExpectedSha256, actual);
            }
        }

        // Runs only after a match or when no hash is known; overwrite replaces an existing model
        // file.
        File.Move(partPath, destPath, overwrite: true);
    }

    private static string ToHex(byte[] bytes)
    {
        char[] c = new char[bytes.Length * 2];
        const string hex = "0123456789abcdef";
        for (int i = 0; i < bytes.Length; i++)
        {
            // High nibble first: byte 0xA7 becomes "a7".
            c[i * 2] = hex[bytes[i] >> 4];
            c[i * 2 + 1] = hex[bytes[i] & 0xF];
        }
        return new string(c);
    }
}

/// <summary>Контрольная сумма скачанной модели не совпала — файл повреждён/подменён.</summary>
public sealed class ModelIntegrityException : Exception
{
    public WhisperModel Model { get; }
    public string ExpectedSha256 { get; }
    public string ActualSha256 { get; }

    public ModelIntegrityException(WhisperModel model, string expected, string actual)
        : base($"Модель «{model.DisplayName}» скачалась повреждённой (контрольная сумма не совпала). " +
               "Файл удалён — попробуйте скачать заново.")
    {
        Model = model;
        ExpectedSha256 = expected;
        ActualSha256 = actual;
    }
}
