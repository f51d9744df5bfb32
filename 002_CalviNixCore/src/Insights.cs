namespace CalviNix.Core;

/// <summary>Группа записей истории за один день; Title — ключ локализации или дата.</summary>
public sealed record HistoryDayGroup(string Title, IReadOnlyList<HistoryEntry> Entries);

/// <summary>Итог <see cref="HistoryAnalytics.Compute"/>.</summary>
/// <param name="Heatmap28">28 дней от сегодня назад (день → слова).</param>
/// <param name="WeeklySparkline">7 дней от шести дней назад до сегодня.</param>
public sealed record InsightsResult(
    int TotalWords,
    double TotalMinutes,
    int WordsThisWeek,
    int WordsThisMonth,
    int SessionCount,
    int DaysUsed,
    double WordsPerMinute,
    double TimeSavedMinutes,
    IReadOnlyDictionary<TextCategory, int> CategoryBreakdown,
    IReadOnlyList<KeyValuePair<string, int>> TopWords,
    IReadOnlyList<KeyValuePair<string, int>> Heatmap28,
    IReadOnlyList<int> WeeklySparkline);
