namespace CalviNix.Core;

/// <summary>Где идёт распознавание: облако (по умолчанию) или модель на устройстве.</summary>
public enum ModelMode
{
    Cloud,
    Local,
}

/// <summary>
/// Исход диктовки. Хранится в истории как INTEGER, поэтому значения зафиксированы:
/// Ok = 0, Error = 1, остальные следом. Success и Hallucination — другие имена тех же значений.
/// </summary>
public enum DictationStatus
{
    Ok = 0,
    Success = Ok,
    Error = 1,
    TooShort = 2,
    TooQuiet = 3,
    Suspicious = 4,
    Empty = 5,
    Hallucinated = 6,
    Hallucination = Hallucinated,
}

/// <summary>Категория текста диктовки (см. <see cref="TextCategoryInfo"/>).</summary>
public enum TextCategory
{
    Other = 0,
    Docs,
    Messages,
    Tasks,
    Emails,
    Ideas,
    Code,
    Notes,
}

/// <summary>Вид ненавязчивой подсказки; имя входит в ключи <see cref="NudgePolicy"/>.</summary>
public enum NudgeKind
{
    IdleReminder,
    LongHoldTip,
    ShortTapTip,
    NotAuthenticated,
    LowBalance,
    BalanceTooLow,
    BalanceCutoff,
    ClipboardKeptSelfWindow,
    ClipboardKeptNoFocus,
    UpdateRequired,
    UpdatePendingReady,
    RecordingTimeout,
}

/// <summary>Модификаторы комбо-хоткея; в <see cref="HotkeyBinding.Serialize"/> пишутся числом.</summary>
public enum HotkeyModifiers
{
    None = 0,
    Ctrl = 1,
    Alt = 2,
}

/// <summary>Обработка голоса перед распознаванием.</summary>
public enum VoiceProcessingMode
{
    Off,
    Auto,
    Always,
}

/// <summary>Вид исхода вставки текста (см. <see cref="InjectionResult"/>).</summary>
public enum InjectionResultKind
{
    Success,
    SkippedSelfWindow,
    NoFocusedTextField,
    SkippedDedup,
    Failed,
}

/// <summary>Почему текст оставлен в буфере обмена, а не вставлен.</summary>
public enum ClipboardKeepReason
{
    SelfWindowForeground,
    NoInputCapability,
}

/// <summary>Решение <see cref="RenewalReminderPolicy"/>.</summary>
public enum RenewalReminderAction
{
    Skip,
    Postpone,
    Show,
}
