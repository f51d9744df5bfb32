namespace CalviNix.Core;

/// <summary>
/// Решения про АВТОУСТАНОВКУ обновлений — отдельно от самих проверок (<see cref="IUpdateChecker"/>):
/// чеккер только сообщает «есть новая версия», а то, в какой момент её можно ставить (или спросить
/// пользователя), решается здесь — чтобы поведение было тестируемым как чистая логика.
/// Запуск установщика закрывает запущенное приложение, поэтому ставить молча посреди
/// записи/обработки — потеря данных.
/// </summary>
public static class UpdatePolicy
{
    /// <summary>
    /// Ставить скачанное обновление МОЛЧА (без вопроса) — только когда оно найдено, диктовка не
    /// занята и пользователь НЕ просил спрашивать (<paramref name="askBefore"/> = false).
    /// </summary>
    public static bool ShouldAutoInstall(bool pending, bool busy, bool askBefore)
        => pending && !busy && !askBefore;

    /// <summary>
    /// Проверка обновления при первом запуске, ДО онбординга: только без токена, до онбординга,
    /// при установленном апдейтере и только один раз за запуск
    /// (<paramref name="alreadyAttempted"/> = false).
    /// </summary>
    public static bool ShouldUpdateBeforeOnboarding(
        bool hasToken,
        bool isOnboarded,
        bool updaterInstalled,
        bool alreadyAttempted)
        => !hasToken && !isOnboarded && updaterInstalled && !alreadyAttempted;

    /// <summary>«Есть новая версия» — показать баннер обновления.</summary>
    public static bool ShouldShowUpdateBanner(bool hasPending) => hasPending;

    /// <summary>
    /// Подпись баннера: при известной версии (<paramref name="pendingVersion"/>) — «Доступна новая
    /// версия 2.3.0», иначе общее «Доступна новая версия».
    /// </summary>
    public static string UpdateBannerTitle(string? pendingVersion)
        => string.IsNullOrWhiteSpace(pendingVersion) ? "Доступна новая версия" : "Доступна новая версия " + pendingVersion;
}
