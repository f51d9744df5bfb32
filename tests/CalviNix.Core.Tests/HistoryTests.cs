/*
 * Tests for the dictation history store and the analytics built from its rows. The first test
 * writes rows to a file-backed store, edits and pages them, then reopens the same file to show
 * that the rows persisted. It then passes them to HistoryAnalytics.Compute and GroupByDay. The
 * second test uses a fixed clock and hand-built entries to show that only successful entries count
 * toward words, minutes and categories. The third test shows that ClientSettings and
 * KeyValueTokenStore both persist through one JSON key-value file.
 */
using CalviNix.Core;

namespace CalviNix.Core.Tests;

public class HistoryTests
{
    [Fact]
    public void StoreOnFileKeepsRowsAndFeedsInsights()
    {
        // A GUID in the file name gives every run its own database.
        var path = Path.Combine(Path.GetTempPath(), $"hist-{Guid.NewGuid():N}.db");
        var now = DateTimeOffset.Now;
        using (var store = HistoryStore.File(path))
        {
            var ok = store.Add(now, 6, DictationOutcome.Ok("привет слушай давай созвонимся завтра", new SttUsage(null, null, null, null)));
            var failed = store.Add(now.AddDays(-1), 3, DictationOutcome.Failed("сбой"), audioPath: "/tmp/a.wav");
            var task = store.Add(now.AddDays(-3), 2, "задача нужно сделать отчёт сегодня", null, null, DictationStatus.Ok);
            // Dropped dictations are stored too, which is why the count below is 4.
            var gone = store.Add(now, 1, DictationOutcome.Dropped(DictationStatus.TooShort, "коротко"));

            Assert.Equal(4, store.Count());
            store.Delete(gone);
            Assert.Null(store.Get(gone));
            var f = store.Get(failed)!;
            Assert.Equal(DictationStatus.Error, f.Status);
            Assert.Equal("/tmp/a.wav", f.AudioPath);
            // A failed entry keeps its audio path and is not classified, so its category is Other.
            Assert.Equal(TextCategory.Other, f.Category);

            // UpdateResult turns the failed row into a success: status becomes Ok, the category is
            // recomputed from the new text and the audio path is cleared.
            store.UpdateResult(failed, "идея а что если сделать тёмную тему", null, DictationStatus.Ok);
            f = store.Get(failed)!;
            Assert.Equal(DictationStatus.Ok, f.Status);
            Assert.Equal(TextCategory.Ideas, f.Category);
            Assert.Null(f.AudioPath);
            Assert.Equal(TextCategory.Messages, store.Get(ok)!.Category);

            // Ordering follows insertion rather than timestamp. Ids are ok=1, failed=2, task=3
            // (gone=4 was deleted), and the first page of 2 is task then failed even though task
            // is dated three days back. Offset 2 then yields ok.
            Assert.Equal(new[] { task, failed }, store.GetRecent(2).Select(r => r.Id));
            Assert.Equal(new[] { ok }, store.GetRecent(2, offset: 2).Select(r => r.Id));
        }

        using (var reopened = HistoryStore.File(path))
        {
            var rows = reopened.GetRecent();
            // Only the three rows left after the delete survive the reopen.
            Assert.Equal(3, rows.Count);

            var ins = HistoryAnalytics.Compute(rows, now);
            Assert.Equal(rows.Sum(r => r.WordCount), ins.TotalWords);
            // The repaired row now counts as a session, so there are three sessions on three
            // distinct days.
            Assert.Equal(3, ins.SessionCount);
            Assert.Equal(3, ins.DaysUsed);
            Assert.Equal(28, ins.Heatmap28.Count);
            // The 28-day heatmap holds every word of the three rows, all of which fall within the
            // window.
            Assert.Equal(ins.TotalWords, ins.Heatmap28.Sum(d => d.Value));
            Assert.Equal(7, ins.WeeklySparkline.Count);
            // Heatmap28[3] holds the row dated three days back, so the index counts days back from
            // now, with 0 being today.
            Assert.Equal(rows.Single(r => r.Text!.StartsWith("задача")).WordCount, ins.Heatmap28[3].Value);
            Assert.Contains(ins.TopWords, w => w.Key == "созвонимся");

            var groups = HistoryAnalytics.GroupByDay(rows, now);
            // Today and yesterday get localization keys as titles. Older days get the local date
            // in "d MMMM" form, upper-cased.
            Assert.Equal("history.group.today", groups[0].Title);
            Assert.Equal("history.group.yesterday", groups[1].Title);
            Assert.Equal(now.AddDays(-3).LocalDateTime.ToString("d MMMM").ToUpperInvariant(), groups[2].Title);

            reopened.Clear();
            Assert.Equal(0, reopened.Count());
        }
    }

    [Fact]
    public void InsightsCountOnlySuccessfulEntriesInTheirWindows()
    {
        // A fixed UTC time makes the week and month windows deterministic.
        var now = new DateTimeOffset(2026, 5, 20, 12, 0, 0, TimeSpan.Zero);
        var entries = new[]
        {
            new HistoryEntry(1, now.AddDays(-2), 60, "один два три", null!, null!, DictationStatus.Ok, TextCategory.Notes, 3),
            new HistoryEntry(2, now.AddDays(-10), 60, "четыре пять", null!, null!, DictationStatus.Ok, TextCategory.Code, 2),
            new HistoryEntry(3, now, 60, null!, "ошибка", null!, DictationStatus.Error, TextCategory.Other, 0),
        };
        var ins = HistoryAnalytics.Compute(entries, now);
        // Words count only the Ok entries: 3 + 2 = 5. The Error entry has no words.
        Assert.Equal(5, ins.TotalWords);
        // The entry two days back is inside this week, while the one ten days back is only inside
        // this month.
        Assert.Equal(3, ins.WordsThisWeek);
        Assert.Equal(5, ins.WordsThisMonth);
        // Durations are in seconds: the two Ok entries give 120 s, or 2.0 minutes. The Error
        // entry's 60 s would have made it 3.0.
        Assert.Equal(2.0, ins.TotalMinutes);
        Assert.Equal(new Dictionary<TextCategory, int> { [TextCategory.Notes] = 3, [TextCategory.Code] = 2 }, ins.CategoryBreakdown);
        Assert.Equal(3, HistoryAnalytics.WordsThisWeek(entries, now));
        Assert.Equal(1.0, HistoryAnalytics.WordGoalProgress(2500));
    }

    [Fact]
    public void SettingsPersistInTheFileStore()
    {
        var path = Path.Combine(Path.GetTempPath(), $"kv-{Guid.NewGuid():N}.json");
        var settings = new ClientSettings(new FileKeyValueStore(path));
        Assert.Equal(HotkeyBinding.Default, settings.Hotkey);
        Assert.True(settings.ShowIdleHud);
        settings.Hotkey = HotkeyBinding.CtrlSpace;
        settings.ModelMode = ModelMode.Local;
        settings.QuitOnClose = true;
        settings.CustomPromptEnabled = true;
        // A whitespace-only custom prompt counts as unset: CustomPromptIfSet reads null and the
        // effective prompt falls back to the default one.
        settings.CustomPrompt = "  ";

        var again = new ClientSettings(new FileKeyValueStore(path));
        Assert.Equal(HotkeyBinding.CtrlSpace, again.Hotkey);
        Assert.Equal(ModelMode.Local, again.ModelMode);
        Assert.True(again.QuitOnClose);
        Assert.Null(again.CustomPromptIfSet);
        Assert.StartsWith("Расшифруй речь", again.EffectiveSystemPrompt);

        // The token store shares the settings file, and the device id it creates stays the same
        // across fresh instances.
        var tokens = new KeyValueTokenStore(new FileKeyValueStore(path));
        var device = tokens.GetOrCreateDeviceId();
        tokens.SaveToken("t1");
        var reread = new KeyValueTokenStore(new FileKeyValueStore(path));
        Assert.Equal(device, reread.GetOrCreateDeviceId());
        Assert.Equal("t1", reread.GetToken());
        reread.ClearToken();
        Assert.Null(new KeyValueTokenStore(new FileKeyValueStore(path)).GetToken());
    }
}
