namespace CalviNix.Core;

using System.Globalization;
using System.Text;

/// <summary>
/// Аналитика истории диктовки (портирование Swift HistoryAnalytics.swift, v0.6.0): минуты, которые
/// CalviNix сэкономил (время печати минус надиктовывания), цели недели, еженедельный ритм, топ-слов,
/// категории, активные дни и нейтральная группировка по дням. Чистые функции, без сети/БД/UI —
/// тестируются изолированно, работают на всех платформах.
/// </summary>
public static class HistoryAnalytics
{
    /// <summary>Недельная цель по словам (WordsThisWeek = rolling 7 дней).</summary>
    public const int WordGoal = 2000;
    /// <summary>Скорость печати пользователя (слов/мин) — константа исследования-отчёта (40 wpm).</summary>
    private const double TypingWpm = 40.0;
    /// <summary>Скорость диктовки (слов/мин) — константа исследования-отчёта (140 wpm).</summary>
    private const double SpeakingWpm = 140.0;
    /// <summary>Минимальная длина слова, считающегося «существенным» для топ-слов (отсекает предлоги/союзы).</summary>
    private const int MinSignificantWordLen = 5;
    /// <summary>
    /// Topped out at 15 after sorting by descending count; ties go to ordinal word order, so the
    /// cut is deterministic.
    /// </summary>
    private const int TopWordsCount = 15;

    /// <summary>Минуты, сэкономленные на <paramref name="words"/> словах: время набора минус время диктовки.</summary>
    public static double TimeSavedMinutes(int words) =>
        words / TypingWpm - words / SpeakingWpm;

    /// <summary>Прогресс к недельной цели 0…1 (clamp сверху).</summary>
    public static double WordGoalProgress(int wordsThisWeek) => Math.Min(1.0, wordsThisWeek / (double)WordGoal);

    /// <summary>Ключ дня в ЛОКАЛЬНОМ времени (yyyy-MM-dd, инвариантная культура) — стабильный ключ
    /// для группировки и словарей, независимо от форматирования UI.</summary>
    private static string DayKey(DateTimeOffset d) => d.LocalDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Аналитика из записей истории. <paramref name="now"/> — параметр для тестируемости.
    /// Учитываются только успешные записи (<c>DictationStatus.Success</c>, Text != null).</summary>
    /// <param name="entries">Записи истории (порт getAll() из HistoryStore).</param>
    /// <param name="now">Текущий момент (параметр для тестов; в проде — DateTimeOffset.Now).</param>
    public static InsightsResult Compute(IReadOnlyList<HistoryEntry> entries, DateTimeOffset now)
    {
        // Only successful entries with non-empty text count; failed or empty entries contribute to
        // no total, day, category or word count.
        List<HistoryEntry> ok = entries.Where(e => e.Status == DictationStatus.Success
            && !string.IsNullOrEmpty(e.Text)).ToList();

        // Rolling windows from the exact moment, not calendar boundaries: an entry exactly 7 days
        // old still counts, and one a second older does not.
        DateTimeOffset weekAgo = now.AddDays(-7);
        DateTimeOffset monthAgo = now.AddDays(-30);

        // Sums are int; word counts come from stored rows, so a huge history could overflow total
        // and thisWeek.
        int total = 0, thisWeek = 0, thisMonth = 0;
        double seconds = 0;
        Dictionary<TextCategory, int> byCategory = new();
        Dictionary<string, int> byDay = new();
        HashSet<string> activeDays = new();
        Dictionary<string, int> wordFreq = new(StringComparer.Ordinal);

        foreach (HistoryEntry e in ok)
        {
            int words = e.WordCount;
            total += words;
            seconds += e.DurationSec;
            // The week and month windows are inclusive (>=), and the same rule is used by
            // WordsThisWeek so the goal bar matches this figure.
            if (e.CreatedAt >= weekAgo) thisWeek += words;
            if (e.CreatedAt >= monthAgo) thisMonth += words;
            // GetValueOrDefault returns 0 for a new key, so the first entry of a category or day
            // starts its sum from zero.
            byCategory[e.Category] = byCategory.GetValueOrDefault(e.Category) + words;
            // Day keys use local time, so an entry's day depends on the machine's time zone, not
            // on the UTC offset it was stored with.
            string day = DayKey(e.CreatedAt);
            byDay[day] = byDay.GetValueOrDefault(day) + words;
            activeDays.Add(day);

            foreach (string w in Filtered(SignificantWords(e.Text!)))
                wordFreq[w] = wordFreq.GetValueOrDefault(w) + 1;
        }

        // Average rate is words per minute of recorded audio; with zero total duration it is 0
        // rather than a division by zero.
        double minutes = seconds / 60.0;
        double rate = minutes > 0 ? total / minutes : 0;

        // топ-15 по убыванию частоты, ничьи — по слову (детерминированный порядок).
        List<KeyValuePair<string, int>> topWords = wordFreq
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Take(TopWordsCount)
            .ToList();

        // цельные 28 календарных дней подряд от сегодня назад, пустые дни = 0.
        List<KeyValuePair<string, int>> days28 = new(28);
        // back = 0 is today, so days28 runs from newest to oldest; days without dictation appear
        // with 0 so the list is always 28 long.
        for (int back = 0; back < 28; back++)
        {
            // AddDays on the instant then converting to local time can skip or repeat a calendar
            // day across a daylight-saving change.
            string day = DayKey(now.AddDays(-back));
            days28.Add(new KeyValuePair<string, int>(day, byDay.GetValueOrDefault(day)));
        }

        // Unlike days28, weeklyBars runs oldest to newest: index 0 is six days ago, index 6 is
        // today.
        List<int> weeklyBars = new(7);
        for (int back = 6; back >= 0; back--)
            weeklyBars.Add(byDay.GetValueOrDefault(DayKey(now.AddDays(-back))));

        return new InsightsResult(
            total, minutes, thisWeek, thisMonth, ok.Count, activeDays.Count, rate,
            TimeSavedMinutes(total), byCategory, topWords, days28, weeklyBars);
    }

    /// <summary>Группы по дням (порт groupedByDay). Ключи: "history.group.today" /
    /// "history.group.yesterday" | дата через CurrentCulture, upper ("d MMMM")
    /// — UI локализует первые два (порт `Key(string)` в SettingsView). Внутри группы — CreatedAt
    /// по убыванию; группы — по дате по убыванию. Пустой вход → пустой список.</summary>
    /// <param name="entries">Записи истории (порт getAll()).</param>
    /// <param name="now">Текущий момент (параметр для тестов; в проде — DateTimeOffset.Now).</param>
    public static IReadOnlyList<HistoryDayGroup> GroupByDay(IReadOnlyList<HistoryEntry> entries, DateTimeOffset now)
    {
        // Today and yesterday are local calendar dates, matching the local-date grouping key
        // below.
        DateTime today = now.LocalDateTime.Date;
        DateTime yesterday = today.AddDays(-1);

        List<HistoryDayGroup> groups = new();
        // All entries are grouped here, whatever their status; no success filter is applied,
        // unlike Compute.
        foreach (IGrouping<DateTime, HistoryEntry> g in entries.GroupBy(e => e.CreatedAt.LocalDateTime.Date))
        {
            string title;
            // These two titles are localization keys, not display text; every other group gets a
            // culture-formatted date in upper case.
            if (g.Key == today) title = "history.group.today";
            else if (g.Key == yesterday) title = "history.group.yesterday";
            else title = g.Key.ToString("d MMMM", CultureInfo.CurrentCulture).ToUpperInvariant();

            // Each group is non-empty by construction, so Entries[0] below is always its newest
            // entry.
            List<HistoryEntry> sorted = g.OrderByDescending(e => e.CreatedAt).ToList();
            groups.Add(new HistoryDayGroup(title, sorted));
        }

        // Ordering groups by their newest entry equals ordering by date, since every entry in a
        // group shares one local date.
        return groups.OrderByDescending(g => g.Entries[0].CreatedAt).ToList();
    }

    /// <summary>Слова успешных записей за последние 7 дней (вход для <see cref="WordGoalProgress"/>).</summary>
    /// <param name="entries">Записи истории.</param>
    /// <param name="now">Текущий момент (параметр для тестов; в проде — DateTimeOffset.Now).</param>
    public static int WordsThisWeek(IReadOnlyList<HistoryEntry> entries, DateTimeOffset now)
    {
        DateTimeOffset weekAgo = now.AddDays(-7);
        return entries.Where(e => e.Status == DictationStatus.Success && e.CreatedAt >= weekAgo)
            .Sum(e => e.WordCount);
    }

    /// <summary>Существенные слова: текст в нижнем регистре, разбиение по не-буквам, пустые куски отбрасываются.</summary>
    private static IEnumerable<string> SignificantWords(string text)
    {
        // Lowercasing before splitting makes "Word" and "word" count as one entry in the frequency
        // table.
        string lowered = text.ToLowerInvariant();
        StringBuilder sb = new();
        foreach (char c in lowered)
        {
            // Any non-letter, including digits, apostrophes and hyphens, ends a word, so "e-mail"
            // yields "e" and "mail".
            if (char.IsLetter(c)) sb.Append(c);
            else if (sb.Length > 0) yield return Flush(sb);
        }
        // Emits the trailing word when the text does not end with a separator.
        if (sb.Length > 0) yield return Flush(sb);
    }

    /// <summary>Фильтр топ-слов (порт filtered): длина ≥ 5 + стоп-слова (рус./англ., минимальный фиксированный список).</summary>
    private static IEnumerable<string> Filtered(IEnumerable<string> words) =>
        words.Where(w => w.Length >= MinSignificantWordLen && !StopWords.Contains(w));

    /// <summary>Минимальный фиксированный список стоп-слов (рус./англ.) — союзы, местоимения,
    /// усилители.</summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "который", "которые", "которая", "которое", "поэтому", "потому", "просто", "очень", "сейчас", "только", "также", "будет", "должен", "нужно", "можно", "могут", "чтобы", "когда", "после", "перед",
        "every", "where", "their", "there", "would", "could", "should", "about", "which", "while"
    };

    /// <summary>Переносит накопленный буфер в результат и очищает его (хелпер для <see cref="SignificantWords"/>).</summary>
    internal static string Flush(StringBuilder b)
    {
        // The buffer is cleared after copying so the next word starts empty; the returned string
        // is independent of the builder.
        string s = b.ToString();
        b.Clear();
        return s;
    }
}
