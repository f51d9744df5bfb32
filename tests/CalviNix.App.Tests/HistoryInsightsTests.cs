/*
 * Checks the history and insights pages against a history seeded before the window opens. Each
 * test writes rows through HistoryStore into a fresh data folder, then opens services on that
 * folder without signing in. It then reads the controls' item sources or clicks history rows,
 * which it finds by a Tag holding the entry id. Word totals here come from the row texts, not from
 * the numeric argument of Add, as the worked numbers below show.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using CalviNix.Core;
using CalviNix.Core.Tests;
using static CalviNix.App.Tests.AppTestKit;

namespace CalviNix.App.Tests;

[Collection("stub")]
public class HistoryInsightsTests
{
    private readonly StubServerFixture _stub;

    public HistoryInsightsTests(StubServerFixture stub) => _stub = stub;

    /// <summary>A data folder whose history holds the given rows, added through the store itself.</summary>
    private static string DataDirWith(Action<HistoryStore> fill)
    {
        var dir = NewDataDir();
        // The using disposes the store on return, so the file is closed before the app's services
        // open the same folder.
        using var store = HistoryStore.File(Path.Combine(dir, "history.db"));
        fill(store);
        return dir;
    }

    [AvaloniaFact]
    public async Task HistoryPagesByDayWithLoadMore()
    {
        var now = DateTimeOffset.Now;
        var dir = DataDirWith(h =>
        {
            h.Add(now.AddDays(-3), 5, "давняя запись про отчёт", null, null, DictationStatus.Ok);
            h.Add(now.AddDays(-1), 5, "вчерашняя запись", null, null, DictationStatus.Ok);
            h.Add(now.AddDays(-1), 5, "ещё одна вчерашняя", null, null, DictationStatus.Ok);
            // Twenty-two rows fall in the last half hour and three are older. The first page shows
            // only twenty of today's rows, newest first, so row 21 (30 − 21 = 9 minutes ago) heads
            // it.
            for (var i = 0; i < 22; i++) h.Add(now.AddMinutes(-30 + i), 5, $"запись номер {i}", null, null, DictationStatus.Ok);
        });
        var w = await OpenAsync(Services(_stub.Url, dataDir: dir));
        var groups = () => ((IEnumerable<HistoryGroupItem>)Get<ItemsControl>(w, "HistoryGroups").ItemsSource!).ToList();

        Assert.Equal(new[] { "Сегодня" }, groups().Select(g => g.Label));
        Assert.Equal(20, groups()[0].Items.Count);
        Assert.Equal("запись номер 21", groups()[0].Items[0].Title);
        Assert.True(Get<Button>(w, "LoadMoreButton").IsVisible);

        // Load more brings the remaining five rows and their groups: yesterday, and the day three
        // days back labelled with its uppercased date.
        Click(w, "LoadMoreButton");
        Assert.Equal(new[] { "Сегодня", "Вчера", now.AddDays(-3).LocalDateTime.ToString("d MMMM").ToUpperInvariant() },
            groups().Select(g => g.Label));
        Assert.Equal(25, groups().Sum(g => g.Items.Count));
        Assert.False(Get<Button>(w, "LoadMoreButton").IsVisible);
        // Counted from the texts: 22 × 3 + 2 + 3 + 4 = 75 words, leaving 2000 − 75 = 1925 to the
        // goal.
        Assert.Equal("Осталось 1925 слов до цели недели", Get<TextBlock>(w, "WeeklyGoalLabel").Text);
        Assert.Equal("75 / 2000", Get<TextBlock>(w, "WordCountLabel").Text);
        w.Close();
    }

    [AvaloniaFact]
    public async Task SelectingAFailedEntryWithAudioShowsRetryAndTheWeeklyGoalIsReached()
    {
        var audio = Path.GetTempFileName();
        long failed = 0;
        var dir = DataDirWith(h =>
        {
            // One text of 2100 words passes the 2000-word goal, so the label reports it reached
            // and the progress bar is full.
            h.Add(DateTimeOffset.Now.AddHours(-1), 600, "слово " + string.Join(" ", Enumerable.Repeat("слово", 2099)), null, null, DictationStatus.Ok);
            // The failed row gets the temp file as its audio, which is what makes retry available
            // below.
            failed = h.Add(DateTimeOffset.Now, 4, null, "Ошибка распознавания: STT [503]", null, DictationStatus.Error, audioPath: audio);
        });
        var w = await OpenAsync(Services(_stub.Url, dataDir: dir));
        Assert.Equal("Цель недели достигнута!", Get<TextBlock>(w, "WeeklyGoalLabel").Text);
        Assert.Equal(1.0, Get<ProgressBar>(w, "WeeklyProgress").Value);

        // The row button carrying the failed id is awaited before the click, not assumed to be
        // there already.
        await Until(() => w.GetVisualDescendants().OfType<Button>().Any(b => b.Tag is long id && id == failed));
        Click(w.GetVisualDescendants().OfType<Button>().First(b => b.Tag is long id && id == failed));
        Assert.True(Get<Button>(w, "RetryEntryButton").IsVisible);
        Assert.Equal("Не распознано: ошибка", Get<TextBlock>(w, "EditorTitle").Text);
        Assert.Equal("Ошибка распознавания: STT [503]", Get<TextBox>(w, "ResultText").Text);

        // With the audio file gone, selecting the same row again hides retry, so retry follows the
        // file's existence at selection time.
        File.Delete(audio);
        Click(w.GetVisualDescendants().OfType<Button>().First(b => b.Tag is long id && id == failed));
        Assert.False(Get<Button>(w, "RetryEntryButton").IsVisible);
        w.Close();
    }

    [AvaloniaFact]
    public async Task EditingTheSelectedEntrySavesItsText()
    {
        long id = 0;
        var dir = DataDirWith(h => id = h.Add(DateTimeOffset.Now, 4, "привет мир", null, null, DictationStatus.Ok));
        var svc = Services(_stub.Url, dataDir: dir);
        var w = await OpenAsync(svc);
        await Until(() => w.GetVisualDescendants().OfType<Button>().Any(b => b.Tag is long t && t == id));
        Click(w.GetVisualDescendants().OfType<Button>().First(b => b.Tag is long t && t == id));
        // The edit button toggles: the first click makes the result box writable, the second saves
        // the text and locks the box again.
        Click(w, "EditEntryButton");
        Assert.False(Get<TextBox>(w, "ResultText").IsReadOnly);
        Get<TextBox>(w, "ResultText").Text = "привет, большой мир";
        Click(w, "EditEntryButton");
        // The word count is recomputed from the new text, giving three, although Add was given 4.
        Assert.Equal(("привет, большой мир", 3), (svc.History.Get(id)!.Text, svc.History.Get(id)!.WordCount));
        Assert.True(Get<TextBox>(w, "ResultText").IsReadOnly);
        w.Close();
    }

    [AvaloniaFact]
    public async Task InsightsShowTotalsHeatmapCategoriesAndWords()
    {
        var now = DateTimeOffset.Now;
        var dir = DataDirWith(h =>
        {
            h.Add(now.AddDays(-2), 120, "нужно сделать отчёт проект проект", null, null, DictationStatus.Ok);
            h.Add(now, 60, "привет слушай проект готов", null, null, DictationStatus.Ok);
            h.Add(now, 60, null, "сбой", null, DictationStatus.Error);
        });
        var w = await OpenAsync(Services(_stub.Url, dataDir: dir));
        Click(w, "NavInsights");
        Assert.False(Get<TextBlock>(w, "InsightsEmpty").IsVisible);
        Assert.Equal("Обновлено только что", Get<TextBlock>(w, "InsightsUpdatedLabel").Text);

        var cards = ((IEnumerable<StatCardItem>)Get<ItemsControl>(w, "InsightsStatCards").ItemsSource!).ToList();
        // The first card holds the 5 + 4 = 9 words of the two successful texts; the failed row has
        // no text to count.
        Assert.Equal(new[] { "9", "3", "2" }, cards.Take(3).Select(c => c.Value));

        var heat = ((IEnumerable<HeatCellItem>)Get<ItemsControl>(w, "HeatmapGrid").ItemsSource!).ToList();
        // Twenty-eight daily cells end today: cell 0 is 27 days back with nothing, cell 27 holds
        // today's 4 words and cell 25 the day with 5.
        Assert.Equal(28, heat.Count);
        Assert.StartsWith(now.AddDays(-27).LocalDateTime.ToString("yyyy-MM-dd") + ": 0", heat[0].Tooltip);
        Assert.Equal(now.LocalDateTime.ToString("yyyy-MM-dd") + ": 4 сл.", heat[27].Tooltip);
        Assert.Equal(Color.Parse("#FFD700"), ((ISolidColorBrush)heat[25].Color).Color);

        var cats = ((IEnumerable<CategorySliceItem>)Get<ItemsControl>(w, "CategoryBars").ItemsSource!).ToList();
        // The shares match the word counts: 5 of 9 is 55.6%, shown as 56%, and 4 of 9 is 44.4%,
        // shown as 44%.
        Assert.Equal(new[] { ("Задачи", "56%"), ("Сообщения", "44%") }, cats.Select(c => (c.Label, c.PercentLabel)));

        var words = ((IEnumerable<WordTagItem>)Get<ItemsControl>(w, "WordTags").ItemsSource!).ToList();
        // проект appears three times across the texts, more than any other word, so it leads the
        // tags.
        Assert.Equal("проект", words[0].Word);
        Assert.Equal(Color.Parse("#FFB800"), ((ISolidColorBrush)words[0].Foreground).Color);
        w.Close();
    }

    [AvaloniaFact]
    public async Task InsightsWithoutDataSayTheyAreEmpty()
    {
        var w = await OpenAsync(Services(_stub.Url));
        // ButtonWithText throws when no button shows Позже, so this click also asserts that such a
        // button is shown before navigating.
        Click(ButtonWithText(w, "Позже"));
        Click(w, "NavInsights");
        Assert.True(Get<TextBlock>(w, "InsightsEmpty").IsVisible);
        Assert.Empty((IEnumerable<WordTagItem>)Get<ItemsControl>(w, "WordTags").ItemsSource!);
        w.Close();
    }
}
