/*
 * Maps each TextCategory to a stable string id, an emoji, an avatar colour in hex and a
 * localization key built from the id, e.g. Tasks gives "category.tasks". Each mapping is a switch
 * expression whose fallback arm covers Other and any unlisted enum value.
 */
namespace CalviNix.Core;

/// <summary>
/// Порт <c>TextCategory</c> (Android): категории текста с эмодзи и цветом аватара.
/// </summary>
public static class TextCategoryInfo
{
    /// <summary>Ниже этого числа слов — текст короткий (Notes).</summary>
    public const int MinWordsForClassification = 3;

    /// <summary>
    /// Id and FromId round-trip the seven named categories; matching in FromId is exact and
    /// case-sensitive, so null, "Docs" or an unknown id all give Other, and Other itself maps back
    /// to "other".
    /// </summary>
    public static string Id(this TextCategory c) => c switch
    {
        TextCategory.Docs => "docs",
        TextCategory.Messages => "messages",
        TextCategory.Tasks => "tasks",
        TextCategory.Emails => "emails",
        TextCategory.Ideas => "ideas",
        TextCategory.Code => "code",
        TextCategory.Notes => "notes",
        _ => "other",
    };

    public static TextCategory FromId(string? id) => id switch
    {
        "docs" => TextCategory.Docs,
        "messages" => TextCategory.Messages,
        "tasks" => TextCategory.Tasks,
        "emails" => TextCategory.Emails,
        "ideas" => TextCategory.Ideas,
        "code" => TextCategory.Code,
        "notes" => TextCategory.Notes,
        _ => TextCategory.Other,
    };

    /// <summary>Эмодзи категории (Android CATEGORY_EMOJI).</summary>
    public static string Emoji(this TextCategory c) => c switch
    {
        TextCategory.Docs => "📄",
        TextCategory.Messages => "💬",
        TextCategory.Tasks => "✅",
        TextCategory.Emails => "✉️",
        TextCategory.Ideas => "💡",
        TextCategory.Code => "🧩",
        TextCategory.Notes => "📝",
        _ => "🗂",
    };

    /// <summary>Цвет аватара категории (как Android colorBgFor).</summary>
    public static string ColorHex(this TextCategory c) => c switch
    {
        TextCategory.Docs => "#4CD964",
        TextCategory.Messages => "#3B82F6",
        TextCategory.Tasks => "#FF9500",
        TextCategory.Emails => "#FF6FA5",
        TextCategory.Ideas => "#A855F7",
        TextCategory.Code => "#22D3EE",
        TextCategory.Notes => "#FFD700",
        _ => "#8A8A8E",
    };

    /// <summary>Ключ локализованного имени (category.*).</summary>
    public static string LocKey(this TextCategory c) => "category." + c.Id();
}
