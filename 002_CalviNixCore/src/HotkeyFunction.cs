using System.Runtime.InteropServices;

namespace CalviNix.Core
{
    /// <summary>
    /// Действие, привязанное к хоткею диктовки.
    /// </summary>
    public enum HotkeyFunction
    {
        /// <summary>Зажал — говоришь, отпустил — текст уходит в активное поле.</summary>
        PushToTalk = 0,

        /// <summary>
        /// Одно нажатие начинает запись, следующее — останавливает, без удержания.
        /// </summary>
        Toggle = 1,
    }

    /// <summary>
    /// Нажатие/отпускание клавиши-хоткея.
    /// </summary>
    public enum HotkeyEvent
    {
        /// <summary>
        /// Press and release are separate events so PushToTalk can start on press and stop on
        /// release. Toggle reacts to presses, since each press starts or stops recording.
        /// </summary>
        TriggerDown,
        /// <summary>
        /// For PushToTalk, this is the key's only stop signal. Without it, a held recording would
        /// not end from the key.
        /// </summary>
        TriggerUp,
    }

    /// <summary>
    /// Что должен сделать слой записи в ответ на событие хоткея.
    /// </summary>
    public enum HotkeyEffect
    {
        /// <summary>Ничего не делать.</summary>
        None,

        /// <summary>Начать запись.</summary>
        StartRecording,

        /// <summary>Второй тап: запись продолжается без удержания.</summary>
        ConfirmSticky,

        /// <summary>Остановить запись и обработать её.</summary>
        FinishRecording,

        /// <summary>Отменить запись без обработки (одиночный короткий тап).</summary>
        CancelRecording,
    }

    /// <summary>Результат обработки хоткея: что сделать слою записи и что делать с таймером двойного нажатия.</summary>
    /// <param name="Effect">Что должен сделать слой записи (<see cref="CalviNix.Core.HotkeyEffect"/>).</param>
    /// <param name="ArmDoubleTapTimer">Завести таймер ожидания второго нажатия.</param>
    /// <param name="CancelDoubleTapTimer">Отменить таймер ожидания второго нажатия.</param>
    [StructLayout(LayoutKind.Auto)]
    public readonly record struct HotkeyResult(
        HotkeyEffect Effect,
        bool ArmDoubleTapTimer = false,
        bool CancelDoubleTapTimer = false)
    {
        /// <summary>Ничего не делать, таймеры не трогать.</summary>
        public static readonly HotkeyResult Nothing = new(HotkeyEffect.None, ArmDoubleTapTimer: false, CancelDoubleTapTimer: false);
    }
}
