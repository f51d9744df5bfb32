/*
 * Builds the fixed notification text for each NudgeKind as a record of emoji, title, body and
 * hotkey. Only the three usage-tip kinds put the caller's hotkey into their body and Hotkey field.
 * Every other kind ignores the hotkey argument.
 */
namespace CalviNix.Core;

public sealed record NudgeContent(
    NudgeKind Kind,
    string Emoji,
    string Title,
    string Body,
    string Hotkey)
{
    /// <summary>
    /// With the default empty hotkey, the tip bodies leave a gap, for example "Нажми  и начни
    /// диктовать". Any kind without its own arm falls to the last arm, which returns a generic
    /// title with an empty body instead of throwing.
    /// </summary>
    public static NudgeContent For(NudgeKind kind, string hotkey = "") => kind switch
    {
        NudgeKind.IdleReminder => new(kind, "✨",
            "Не забывай про голос",
            $"Нажми {hotkey} и начни диктовать",
            hotkey),

        NudgeKind.LongHoldTip => new(kind, "👆",
            "Попробуй двойной тап",
            $"Зажимать {hotkey} долго неудобно — попробуй двойной тап",
            hotkey),

        NudgeKind.ShortTapTip => new(kind, "👆",
            "Удерживай чуть дольше",
            $"Один тап не запустит запись. Зажми {hotkey} или сделай двойной тап",
            hotkey),

        NudgeKind.NotAuthenticated => new(kind, "🔑",
            "Войди в аккаунт",
            "Микрофон уже работает — осталось войти. Открыли окно входа",
            ""),

        NudgeKind.LowBalance => new(kind, "⚠\uFE0F",
            "Баланс заканчивается",
            "Скоро потребуется подписка — оформи в разделе «Подписка»",
            ""),

        NudgeKind.BalanceTooLow => new(kind, "⛔",
            "Распознавание недоступно",
            "Оформи подписку, чтобы продолжить диктовать",
            ""),

        NudgeKind.BalanceCutoff => new(kind, "⏹",
            "Запись остановлена",
            "Лимит исчерпан — запись прервана автоматически",
            ""),

        NudgeKind.ClipboardKeptSelfWindow => new(kind, "📋",
            "Текст в буфере",
            "Перейди в нужное окно и нажми Ctrl+V — текст сохранён в буфере обмена",
            ""),

        NudgeKind.ClipboardKeptNoFocus => new(kind, "📋",
            "Текст в буфере",
            "Нет активного поля ввода. Вставь Ctrl+V где нужно",
            ""),

        NudgeKind.UpdateRequired => new(kind, "⬆\uFE0F",
            "Пора обновить CalviNix",
            "Твоя версия больше не поддерживается. Скачай новую с download.example или через Настройки → Проверить обновления.",
            ""),

        NudgeKind.UpdatePendingReady => new(kind, "⬆\uFE0F",
            "Готово обновление CalviNix",
            "Зайди в Настройки → Обновления → «Установить и перезапустить». Или сними галку «Спрашивать перед установкой».",
            ""),

        _ => new(kind, "✨", "ЖужжимИИ", "", ""),
    };
}
