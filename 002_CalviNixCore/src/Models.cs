namespace CalviNix.Core
{
    /// <summary>
    /// Сервер стриминга, назначенный бэкендом.
    /// </summary>
    /// <param name="Id">Короткий id сервера.</param>
    /// <param name="Url">Адрес стриминга этого сервера.</param>
    /// <param name="Region">Регион сервера.</param>
    public sealed record StubBackend(string Id, string Url, string Region);

    /// <summary>
    /// Результат попытки вставить распознанный текст в активное поле — успех,
    /// пропуск (фокус на своём окне — <see cref="CalviNix.Core.ClipboardKeepReason.SelfWindowForeground"/>,
    /// нет поля ввода — <see cref="CalviNix.Core.ClipboardKeepReason.NoInputCapability"/>, повтор) или ошибка.
    /// </summary>
    /// <param name="Kind">Вид исхода вставки.</param>
    /// <param name="ForegroundApp">Приложение на переднем плане — для диагностических событий.</param>
    /// <param name="ClipboardKeepReason">
    /// Почему буфер обмена не трогали — у <see cref="InjectionResultKind.SkippedSelfWindow"/> и
    /// <see cref="InjectionResultKind.NoFocusedTextField"/>; иначе <c>null</c>.
    /// </param>
    /// <param name="DedupSecondsSinceLast">
    /// Только для <see cref="InjectionResultKind.SkippedDedup"/> — сколько секунд прошло
    /// с прошлой вставки.
    /// </param>
    /// <param name="Error">Только для <see cref="InjectionResultKind.Failed"/> — текстовое описание ошибки.</param>
    public sealed record InjectionResult(
        InjectionResultKind Kind,
        string ForegroundApp,
        ClipboardKeepReason? ClipboardKeepReason = null,
        int? DedupSecondsSinceLast = null,
        string? Error = null)
    {
        /// <summary>
        /// Success leaves ClipboardKeepReason, DedupSecondsSinceLast and Error all null.
        /// </summary>
        public static InjectionResult Success(string foregroundApp)
            => new(InjectionResultKind.Success, foregroundApp);

        /// <summary>
        /// Only this kind and NoFocusedTextField set ClipboardKeepReason. The reason differs: the
        /// app's own window is in front, not a missing field.
        /// </summary>
        public static InjectionResult SkippedSelfWindow(string foregroundApp)
            => new(InjectionResultKind.SkippedSelfWindow, foregroundApp,
                ClipboardKeepReason: CalviNix.Core.ClipboardKeepReason.SelfWindowForeground);

        /// <summary>
        /// ForegroundApp is null here despite its non-nullable type. Readers must check Kind before
        /// using it.
        /// </summary>
        public static InjectionResult SkippedDedup(int secondsSinceLast)
            => new(InjectionResultKind.SkippedDedup, ForegroundApp: null!, DedupSecondsSinceLast: secondsSinceLast);

        /// <summary>
        /// The error comes first, unlike the record's own order where ForegroundApp precedes Error.
        /// Swapping the arguments still compiles, since both are strings.
        /// </summary>
        public static InjectionResult Failed(string error, string foregroundApp)
            => new(InjectionResultKind.Failed, foregroundApp, Error: error);

        /// <summary>
        /// This reports NoInputCapability, which distinguishes "no text field" from the self-window
        /// skip in diagnostics.
        /// </summary>
        public static InjectionResult NoFocusedTextField(string foregroundApp)
            => new(InjectionResultKind.NoFocusedTextField, foregroundApp,
                ClipboardKeepReason: CalviNix.Core.ClipboardKeepReason.NoInputCapability);

        /// <summary>
        /// Стабильное имя исхода для поля <c>result</c> события диагностики.
        /// </summary>
        public string EventResultName => Kind switch
        {
            InjectionResultKind.Success => "success",
            InjectionResultKind.SkippedSelfWindow => "skipped_self_window",
            InjectionResultKind.NoFocusedTextField => "no_focused_text_field",
            InjectionResultKind.SkippedDedup => "skipped_dedup",
            InjectionResultKind.Failed => "failed",
            _ => "unknown",
        };
    }
}
