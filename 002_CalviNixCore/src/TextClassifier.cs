namespace CalviNix.Core;

/// <summary>
/// Порт <c>AdaptiveConversationAnalyzer.classifyText</c> (только эвристика). Правило: короткий
/// текст → Notes, длинный монолог без маркеров → Docs.
/// </summary>
public static class TextClassifier
{
    /// <summary>
    /// Order matters: the first marker group that matches wins, so a polite email that mentions
    /// "коммит" is classified as Code.
    /// </summary>
    public static TextCategory Classify(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return TextCategory.Other;
        }

        // Texts under 3 words return Notes before any marker check, so "hi thanks" is never
        // Messages.
        var words = AntiHallucination.CountWords(text);

        // очень короткое (<3 слов) — всегда Notes
        if (words < TextCategoryInfo.MinWordsForClassification)
        {
            return TextCategory.Notes;
        }

        var lower = text.ToLowerInvariant();

        // код: признаки кода/синтаксиса
        if (HasAny(lower, "function ", "def ", "class ", "import ", "const ", "return ",
            "=>", "git ", "npm ", "</", "{}", "();", "бэкенд", "функци", " код ",
            "коммит", "деплой", "массив", "переменн"))
        {
            return TextCategory.Code;
        }

        // письмо: приветствие/подпись, формальный тон
        if (HasAny(lower, "уважаем", "здравствуйте", "с уважением", "добрый день",
            "коллеги", "dear ", "regards", "best,", "hello team", "sincerely"))
        {
            return TextCategory.Emails;
        }

        // задачи: todo / чек-лист / список действий
        if (HasAny(lower, "todo", "нужно сделать", "надо сделать", "сделать:",
            "задач", "чек-лист", "- [ ]", "пункт ", "во-первых", "1.", "2.", "следует "))
        {
            return TextCategory.Tasks;
        }

        // идеи: what if / а что если / придумал / концепция
        if (HasAny(lower, "идея", "а что если", "давай попроб", "придумал",
            "концепци", "brainstorm", "what if", "можно было бы"))
        {
            return TextCategory.Ideas;
        }

        // документ/описание: длинный текст (≥60 слов) с маркерами описания
        if (words >= 60 && HasAny(lower,
            "описани", "документ", "спецификаци", "архитектур", "система ",
            "модуль", "интерфейс", "specification", "overview"))
        {
            return TextCategory.Docs;
        }

        // короткие сообщения (≤25 слов, разговорный стиль)
        if (words <= 25 && HasAny(lower,
            "привет", "слушай", "ок,", "договорились", "спасибо", "пока", "hi ", "hey ", "ok,", "thanks"))
        {
            return TextCategory.Messages;
        }

        // Texts of 20 words or fewer with no markers are Notes; from 21 to 79 words they are
        // Other, and from 80 up they are Docs.
        if (words <= 20)
        {
            return TextCategory.Notes;
        }

        // длинный монолог без маркеров → Docs
        return words >= 80 ? TextCategory.Docs : TextCategory.Other;
    }

    private static bool HasAny(string haystack, params string[] needles)
    {
        foreach (var n in needles)
        {
            if (haystack.Contains(n, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }
}
