/*
 * Handles the main window's dictation and account screens: retrying a failed transcription from
 * its saved audio, starting, stopping and discarding a recording with a 15-minute auto-stop timer,
 * paging the history list, and rendering the stats cards, insights heatmap and subscription plan
 * cards. The recording and retry paths share the _busy and _retrying flags and the recorder's
 * IsRecording state, so only one capture or retry runs at a time. Results flow from the pipeline
 * into the history store and back into the UI through RefreshHistory. The confirm overlay keeps
 * its OK and cancel callbacks in fields between ShowConfirm and the button handlers, and plan
 * rendering caches the last item list so an unchanged list is not rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CalviNix.App.Controls;
using CalviNix.Core;
using CalviNix.Core.Localization;
using QRCoder;

namespace CalviNix.App;

#pragma warning disable CS8618
public partial class MainWindow : Window
{
    // ---- Motion / history detail -----------------------------------------
    private async Task RetryFromHistory(long entryId)
    {
        // Refuses to run while another retry, a processing run or a live recording is in progress,
        // since each of them also drives the pipeline and the status label.
        if (_retrying || _busy || _svc.Recorder.IsRecording) return;
        var entry = _svc.History.Get(entryId);
        if (entry is null) return;
        // Retry needs the saved audio file; when the path is empty or the file is gone, the entry
        // stays as it is and only the status, the HUD and an analytics event report the abort.
        if (string.IsNullOrEmpty(entry.AudioPath) || !File.Exists(entry.AudioPath))
        {
            StatusLabel.Text = "Аудио недоступно — повтор невозможен";
            _hud?.ShowMessage("Повтор невозможен", "Аудио уже удалено. Продиктуй заново.");
            _svc.Analytics.Track("retry_aborted", new Dictionary<string, object> { ["reason"] = "no_audio" });
            return;
        }

        // The flag and the disabled button are set before the try, so every exit below, including
        // the early return after a failed read, passes through the finally block that clears them.
        _retrying = true;
        RetryEntryButton.IsEnabled = false;
        StatusLabel.Text = "Распознаю ещё раз…";
        _svc.Analytics.Track("retry_clicked", new Dictionary<string, object> { ["duration_sec"] = Math.Round(entry.DurationSec, 2) });
        try
        {
            byte[] audio;
            // A failed read is reported apart from pipeline failures, so analytics can tell
            // "read_failed" from "no_audio".
            try { audio = await File.ReadAllBytesAsync(entry.AudioPath); }
            catch
            {
                StatusLabel.Text = "Аудио недоступно — повтор невозможен";
                _hud?.ShowMessage("Повтор невозможен", "Не удалось прочитать сохранённое аудио.");
                _svc.Analytics.Track("retry_aborted", new Dictionary<string, object> { ["reason"] = "read_failed" });
                return;
            }

            // We don't persist the original peak; avg level 0.0 = "quiet" on the
            // heuristic side, but backends care about timing + sample content.
            var clip = new AudioClip(audio, entry.DurationSec, 0.0f);
            var mode = _svc.Settings.ModelMode;
            // Uses the model mode currently in settings and passes no cancellation token, so this
            // run cannot be cancelled from here.
            var outcome = await _svc.Pipeline.RunAsync(clip, mode, CancellationToken.None);

            _svc.Analytics.Track("retry_result",
                new Dictionary<string, object> { ["status"] = outcome.Status.ToString(), ["ok"] = outcome.IsOk, ["backend"] = outcome.Diag?.Backend });

            // Success needs both an Ok outcome and non-empty text; an Ok outcome with empty text
            // goes to the error branch.
            if (outcome.IsOk && !string.IsNullOrEmpty(outcome.Text))
            {
                var newWords = AntiHallucination.CountWords(outcome.Text);
                // The history row is rewritten in place with the new text and word count, and the
                // audio is then deleted because a successful entry no longer needs a retry.
                _svc.History.UpdateResult(entry.Id, outcome.Text, null, DictationStatus.Ok, newWords);
                TryDeleteFile(entry.AudioPath);

                await InjectResultAsync(outcome.Text);
                HideEditorPlaceholder();
                ResultText.Text = outcome.Text;
                EditorTitle.Text = "Распознанный текст";
                RetryEntryButton.IsVisible = false;
                // The edit button appears only if this same entry is still selected after the
                // awaits above.
                EditEntryButton.IsVisible = _selectedEntryId == entry.Id;
                StatusLabel.Text = "Готово!";
            }
            else
            {
                // Retryable failures keep the audio path on the entry so it can be retried again
                // later; for any other failure the file is deleted and the path is stored as null.
                var retry = DictationOutcome.IsRetryable(outcome) ? entry.AudioPath : null;
                if (retry is null) TryDeleteFile(entry.AudioPath);
                _svc.History.UpdateResult(entry.Id, null, outcome.ErrorMessage ?? "Повтор не удался", DictationStatus.Error, 0, retry);
                var msg = outcome.ErrorMessage ?? "Повтор не удался";
                StatusLabel.Text = msg;
                var (hudTitle, hudBody) = FormatDropForHud(outcome.Status, msg);
                _hud?.ShowMessage(hudTitle, hudBody);
            }

            // Reloads history from the first page so the rewritten entry shows its new status.
            RefreshHistory();
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Сбой повтора: " + ex.Message;
            _hud?.ShowMessage("Сбой повтора", "Попробуй ещё раз или продиктуй заново.");
            // Exceptions from the pipeline or from injection land here without a history update,
            // so the entry keeps its previous state and its audio.
            _svc.Analytics.ReportError("transcription_retry", ClassifyError(ex), ex.Message);
        }
        finally
        {
            _retrying = false;
            RetryEntryButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Best-effort delete: empty or missing paths are skipped and any IO error is swallowed, so
    /// cleanup never aborts the caller.
    /// </summary>
    private static void TryDeleteFile(string? path)
    {
        try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Throws away the current recording without transcribing it, and does nothing when no
    /// recording is running.
    /// </summary>
    private async Task DiscardAsync()
    {
        if (!_svc.Recorder.IsRecording) return;
        // The auto-stop timer is disarmed first so its tick cannot start StopAndProcessAsync on a
        // recording that was just discarded.
        DisarmMaxRecordingTimer();
        _hud?.HideRecording();
        // Stop errors are ignored so the button and the label still return to idle.
        try { await _svc.Recorder.StopAsync(); } catch { /* ignore */ }
        MicButton.SetState(MicState.Idle);
        StatusLabel.Text = "Отменено (короткий тап)";
    }

    private void ArmMaxRecordingTimer()
    {
        // Any earlier timer is stopped before a new one replaces it; 900 seconds is the 15-minute
        // limit quoted in the nudge text below.
        _maxRecTimer?.Stop();
        _maxRecTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(900) };
        _maxRecTimer.Tick += OnMaxRecordingReached;
        _maxRecTimer.Start();
    }

    private void DisarmMaxRecordingTimer()
    {
        // Can be called repeatedly: after the first call the field is null and later calls return
        // at once.
        if (_maxRecTimer is null) return;
        _maxRecTimer.Stop();
        _maxRecTimer.Tick -= OnMaxRecordingReached;
        _maxRecTimer = null;
    }

    private void OnMaxRecordingReached(object? sender, EventArgs e)
    {
        // Disarming first makes the timer one-shot; the recording check covers a capture that
        // already stopped before the tick was handled.
        DisarmMaxRecordingTimer();
        if (!_svc.Recorder.IsRecording) return;

        _svc.Analytics.Track("record_max_duration_stopped", new Dictionary<string, object>
        {
            ["limit_sec"] = MaxRecordingSec,
        });
        ShowNudge(new NudgeContent(NudgeKind.RecordingTimeout, "⏱\uFE0F", "Запись остановлена",
            "Достигнут максимум 15 минут — запись остановлена автоматически.", ""), null);
        // Fire-and-forget: on timeout the audio is stopped and transcribed with text injection
        // like a normal stop, not discarded.
        _ = StopAndProcessAsync(injectText: true);
    }

    // ---- Recording toggle -------------------------------------------------
    private void ToggleRecord()
    {
        // While a previous recording is still being processed, taps are ignored instead of
        // starting a second capture.
        if (_busy) return;
        if (!_svc.Recorder.IsRecording) StartCapture(); else _ = StopAndProcessAsync(injectText: true);
    }

    /// <summary>Tray menu «Начать/остановить запись» — dispatcher-safe.</summary>
    public void ToggleRecordingFromTray()
    {
        // Post queues the toggle on the UI thread and returns at once, so the toggle runs after
        // this method has returned.
        Dispatcher.UIThread.Post(ToggleRecord);
    }

    public bool IsRecordingNow => _svc.Recorder.IsRecording;

    // ---- History --------------------------------------------------------
    private void OnRefreshHistory(object? s, RoutedEventArgs e) => RefreshHistory();

    private void RefreshHistory()
    {
        // Resetting the counter to zero makes the next render request exactly one page.
        _historyLoaded = 0;
        RenderHistoryPage(reset: true);
    }

    private void OnLoadMoreHistory(object? s, RoutedEventArgs e)
    {
        RenderHistoryPage(reset: false);
    }

    /// <summary>
    /// Each call widens the window by one page and re-reads every row from the newest, rebuilding
    /// the whole grouped list instead of appending; two "load more" clicks after a reset fetch
    /// three pages' worth of rows in a single GetRecent call.
    /// </summary>
    private void RenderHistoryPage(bool reset)
    {
        var now = DateTimeOffset.UtcNow;
        _historyLoaded += HistoryPageSize;
        var page = _svc.History.GetRecent(_historyLoaded);
        var groups = HistoryAnalytics.GroupByDay(page, now);
        HistoryGroups.ItemsSource = groups.Select(g => new HistoryGroupItem(
            GroupTitle(g.Title),
            g.Entries.Select(ToHistoryItem).ToList())).ToList();
        HistoryEmpty.IsVisible = page.Count == 0;
        // When the store returns as many rows as were requested there may be more, so the button
        // stays; a shorter result means the end of history was reached.
        LoadMoreButton.IsVisible = page.Count >= _historyLoaded;
        // Paging only extends the list; the stats strip and the weekly goal are recomputed only on
        // a reset.
        if (!reset) return;

        // The stats strip uses the latest 1000 rows of history.
        var fullPage = _svc.History.GetRecent(1000);
        var ins = HistoryAnalytics.Compute(fullPage, now);
        StatCards.ItemsSource = BuildStatCards(ins);

        var wordsWeek = HistoryAnalytics.WordsThisWeek(fullPage, now);
        WeeklyProgress.Value = HistoryAnalytics.WordGoalProgress(wordsWeek);
        // The weekly goal is 2000 words: with 1500 words this week the label says 500 remain, and
        // from 2000 upward it reports the goal as reached.
        WeeklyGoalLabel.Text = wordsWeek >= 2000
            ? "Цель недели достигнута!"
            : $"Осталось {2000 - wordsWeek} слов до цели недели";
        WordCountLabel.Text = $"{wordsWeek} / 2000";
    }

    /// <summary>
    /// Keys other than the today and yesterday ones are shown unchanged as the group title.
    /// </summary>
    private static string GroupTitle(string key) => key switch
    {
        "history.group.today" => "Сегодня",
        "history.group.yesterday" => "Вчера",
        _ => key,
    };

    private static HistoryItem ToHistoryItem(HistoryEntry e)
    {
        // An entry with no text shows its error message instead, and a dash when both are null.
        var text = e.Text ?? e.ErrorMessage ?? "—";
        // Collapse an embedded newline to a space — single-line item label.
        var safe = text.Replace('\n', ' ').Trim();
        var preview = safe;
        // The word-count label stays empty for entries with zero words.
        var wc = e.WordCount > 0 ? $"{e.WordCount} сл." : "";
        // The final flag passed to HistoryItem below is true for every status other than Ok.
        var id = e.Id;
        var icon = CategoryIcons.For(e.Category);
        var iconBrush = CategoryIcons.Brush(e.Category);
        var iconBg = CategoryIcons.Bg(e.Category);
        // The item keeps the unmodified text next to the single-line preview.
        return new HistoryItem(id, icon, iconBrush, iconBg,
            preview, e.CreatedAt.LocalDateTime.ToString("HH:mm"), wc, text, e.Status != DictationStatus.Ok);
    }

    // ---- Insights -------------------------------------------------------
    private static string FormatMinutes(double minutes) =>
        minutes >= LongHoldTipThresholdSec ? $"{minutes / LongHoldTipThresholdSec:0.0} ч" : $"{minutes:0} мин";

    private static Geometry StatIcon(string key) =>
        (Geometry)Application.Current!.FindResource(key)!;

    /// <summary>
    /// Returns the solid colour for the icon and the same colour at 18% opacity for the tile behind
    /// it.
    /// </summary>
    private static (IBrush Icon, IBrush IconBg) StatColor(string hex) => (
        (IBrush)BrushFromHex.Of(hex),
        new SolidColorBrush(Color.Parse(hex), 0.18));

    /// <summary>
    /// Builds four cards from one insights result and is shared by the history stats strip and the
    /// insights page; only the words card gets a sparkline, taken from the weekly series, and the
    /// other three get empty series.
    /// </summary>
    private IReadOnlyList<StatCardItem> BuildStatCards(InsightsResult ins)
    {
        var (wIcon, wBg) = StatColor("#FFB800");
        var (mIcon, mBg) = StatColor("#3B82F6");
        var (dIcon, dBg) = StatColor("#FF9500");
        var (sIcon, sBg) = StatColor("#4CD964");
        return new[]
        {
            new StatCardItem(StatIcon("StatWords"), wIcon, wBg, "Слов всего", ins.TotalWords.ToString("N0"), "распознано голосом",
                ins.WeeklySparkline.Select(v => (double)v).ToList()),
            new StatCardItem(StatIcon("StatClock"), mIcon, mBg, "Минут наговорено", ins.TotalMinutes.ToString("0"), "вместо печати", new List<double>()),
            new StatCardItem(StatIcon("StatCalendar"), dIcon, dBg, "Дней с приложением", ins.DaysUsed.ToString(), "", new List<double>()),
            new StatCardItem(StatIcon("StatBolt"), sIcon, sBg, "Сэкономлено", FormatMinutes(ins.TimeSavedMinutes), "времени на печати", new List<double>()),
        };
    }

    private void OnRefreshInsights(object? sender, RoutedEventArgs e)
    {
        _svc.Analytics.Track("insights_refreshed", new Dictionary<string, object>());
        LoadInsights();
    }

    private void UpdateInsightsAge()
    {
        // Before the first LoadInsights there is no timestamp, so the label is cleared.
        if (!(_insightsGeneratedAt is { } t))
        {
            InsightsUpdatedLabel.Text = "";
            return;
        }
        // Age is floored to whole minutes: 45 seconds reads as just updated, 59 minutes as
        // minutes, and 125 minutes as 125 / 60 = 2 hours by integer division.
        var ageMin = (int)Math.Floor((DateTimeOffset.UtcNow - t).TotalMinutes);
        InsightsUpdatedLabel.Text = ageMin <= 0
            ? "Обновлено только что"
            : ageMin < 60
                ? $"Обновлено {ageMin} мин назад"
                : $"Обновлено {ageMin / 60} ч назад";
    }

    private void LoadInsights()
    {
        var page = _svc.History.GetRecent(1000);
        var ins = HistoryAnalytics.Compute(page, DateTimeOffset.UtcNow);
        _insightsGeneratedAt = DateTimeOffset.UtcNow;
        UpdateInsightsAge();
        // The one-minute timer is created only on the first load; it keeps refreshing the age
        // label from the timestamp that each later load overwrites.
        if (_insightsAgeTimer is null)
        {
            _insightsAgeTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _insightsAgeTimer.Tick += (_, _) => UpdateInsightsAge();
            _insightsAgeTimer.Start();
        }

        // The empty-state panel depends on total words only, while the cards, heatmap and bars
        // below are filled in either way.
        var hasData = ins.TotalWords > 0;
        InsightsEmpty.IsVisible = !hasData;

        // headline stats
        InsightsStatCards.ItemsSource = BuildStatCards(ins);

        // heatmap
        var maxDay = ins.Heatmap28.Count > 0 ? Math.Max(1, ins.Heatmap28.Max(kv => kv.Value)) : 1;
        // Each day's colour comes from its count divided by the busiest day, with the divisor at
        // least 1 so an empty or all-zero map never divides by zero; a 400-word day against a
        // 1000-word maximum gives 0.4, which HeatColor puts in its middle band.
        HeatmapGrid.ItemsSource = ins.Heatmap28
            .Reverse()
            .Select(kv => new HeatCellItem(
                BrushFromHex.Of(HeatColor((double)kv.Value / maxDay)),
                $"{kv.Key}: {kv.Value} сл."))
            .ToList();

        // category breakdown bars
        var totalCat = Math.Max(1, ins.CategoryBreakdown.Values.Sum());
        // Percentages and bar fractions share the sum of all categories as their base, floored at
        // 1; counts of 3 and 1 give 75% and 25%, sorted largest first.
        CategoryBars.ItemsSource = ins.CategoryBreakdown
            .OrderByDescending(kv => kv.Value)
            .Select(kv => new CategorySliceItem(
                CategoryIcons.For(kv.Key),
                CategoryIcons.Brush(kv.Key),
                Loc.T(TextCategoryInfo.LocKey(kv.Key)),
                $"{kv.Value * 100.0 / totalCat:0}%",
                (double)kv.Value / totalCat))
            .ToList();

        // top words
        WordTags.ItemsSource = ins.TopWords.Select((kv, i) => WordTagItem.Make(kv.Key, i < 3)).ToList();
    }

    /// <summary>
    /// Intensities up to 0.001 count as an empty day, and the rest fall into three bands split at
    /// 0.34 and 0.67.
    /// </summary>
    private static string HeatColor(double intensity) =>
        intensity <= 0.001 ? "#161320" :
        intensity < 0.34 ? "#553A2E00" :
        intensity < 0.67 ? "#99B07F00" : "#FFD700";

    /// <summary>
    /// Any status not listed here is labelled as an error.
    /// </summary>
    private static string StatusText(DictationStatus s) => s switch
    {
        DictationStatus.Ok => "ок",
        DictationStatus.TooShort => "коротко",
        DictationStatus.TooQuiet => "тихо",
        DictationStatus.Suspicious => "подозрительно",
        DictationStatus.Hallucination => "галлюцинация",
        DictationStatus.Empty => "пусто",
        _ => "ошибка",
    };

    private static string FormatLongDate(DateTime dt) => dt.ToString("d MMMM yyyy 'г.'", RuCulture);

    /// <summary>Time left until local midnight.</summary>
    private static string ResetLabelToMidnight(DateTimeOffset nowUtc)
    {
        // Works in local time so the countdown ends at the local midnight; minutes are rounded up
        // and kept at least 1.
        var localNow = nowUtc.ToLocalTime().DateTime;
        var localMidnight = localNow.Date.AddDays(1);
        // At 23:10:30 local time 49.5 minutes remain, which rounds up to 50 and uses the minutes
        // format; 150 minutes would show as 2 hours by integer division.
        var minutes = (int)Math.Max(1, Math.Ceiling((localMidnight - localNow).TotalMinutes));
        return minutes >= 60
            ? Loc.F("subscription.progress.reset_hours_format", minutes / 60)
            : Loc.F("subscription.progress.reset_minutes_format", minutes);
    }

    /// <summary>Time left until the given moment.</summary>
    private static string ResetLabelToDate(DateTimeOffset target, DateTimeOffset nowUtc)
    {
        var hours = (target - nowUtc).TotalHours;
        // A target at or before now gives an empty label rather than a zero or negative count.
        if (hours <= 0) return "";
        // 30 hours left shows as 1 day and 0.5 hours as 1 hour, since both branches truncate and
        // then clamp to at least 1.
        if (hours >= 24) return Loc.F("subscription.progress.reset_days_format", Math.Max(1, (int)(hours / 24)));
        return Loc.F("subscription.progress.reset_hours_format", Math.Max(1, (int)hours));
    }

    /// <summary>
    /// Rebuild the plan cards from the catalogue, each with its promo-adjusted
    /// price and the crossed-out full price next to it.
    /// </summary>
    private void RenderPlans()
    {
        // Shared brushes, created once per render.
        var accent = (IBrush)BrushFromHex.Of("#FFB800");
        var white30 = new SolidColorBrush(Colors.White, 0.30);
        var orangePrice = new SolidColorBrush(Color.Parse("#FFBF33"));
        var whitePrice = new SolidColorBrush(Colors.White);
        var items = CalviNix.Core.SubscriptionCatalog.All.Select(p =>
        {
            // Each plan gets its own effective discount from the promo percentage, and the card
            // price, the weekly equivalent and the buy button all apply that same discount.
            var effDiscount = CalviNix.Core.SubscriptionCatalog.EffectiveDiscountForPlan(_promoPercent, p.Id);
            var selected = p.Id == _selectedPlanId;
            var discounted = CalviNix.Core.SubscriptionCatalog.DiscountedRub(p.PriceRub, effDiscount);
            var crossed = CalviNix.Core.SubscriptionCatalog.CrossedOutForCard(p, discounted);
            var weeklyEquiv = CalviNix.Core.SubscriptionCatalog.DiscountedRub(
                CalviNix.Core.SubscriptionCatalog.PricePerWeekRub(p), effDiscount);
            var discBadge = CalviNix.Core.SubscriptionCatalog.DiscountVsWeekly(p, discounted);
            // The crossed-out price is shown only when the catalogue returns one for this card.
            var crossText = crossed is { } c ? CalviNix.Core.SubscriptionCatalog.Rub(c) : "";
            return new PlanItem(
                p.Id,
                p.Title,
                discBadge > 0 ? $"−{discBadge}%" : "",
                crossText,
                CalviNix.Core.SubscriptionCatalog.Rub(discounted),
                CalviNix.Core.SubscriptionCatalog.Rub(weeklyEquiv) + "/нед",
                p.Badge ?? "",
                selected,
                SelectedCardBrush: selected ? new SolidColorBrush(Color.Parse("#FFB800"), 0.10) : new SolidColorBrush(Colors.White, 0.04),
                SelectedBorderBrush: selected ? new SolidColorBrush(Color.Parse("#FFB800"), 0.5) : new SolidColorBrush(Colors.White, 0.10),
                CheckBrush: selected ? accent : white30,
                PriceBrush: effDiscount > 0 ? orangePrice : whitePrice);
        }).ToList();

        // Skip the rebuild when none of the compared fields changed.
        if (_lastRenderedPlans is null || !PlanItemsEqual(_lastRenderedPlans, items))
        {
            // The comparison leaves out the brush fields, which are new objects on every render; a
            // change of selection still triggers a rebuild through the Selected field.
            _lastRenderedPlans = items;
            PlansList.ItemsSource = items;
        }
        // The buy button and the legal note are refreshed even when the list itself is left in
        // place.
        UpdateBuyButtonLabel();
        UpdatePersonalOfferLegalNote();
    }

    private static bool PlanItemsEqual(IReadOnlyList<PlanItem> a, IReadOnlyList<PlanItem> b)
    {
        // Items are compared pairwise by position, so the same plans in a different order count as
        // a change.
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
        {
            var x = a[i];
            var y = b[i];
            if (x.Id != y.Id || x.Title != y.Title || x.Discount != y.Discount
                || x.CrossedOut != y.CrossedOut || x.Price != y.Price
                || x.PerWeek != y.PerWeek || x.Badge != y.Badge
                || x.Selected != y.Selected) return false;
        }
        return true;
    }

    private void OnSelectPlan(object? sender, RoutedEventArgs e)
    {
        // The clicked control's Tag carries the plan id; clicks from controls without a string Tag
        // are ignored.
        if (sender is not Control c || c.Tag is not string planId) return;
        _selectedPlanId = planId;
        RenderPlans();
    }

    /// <summary>
    /// Unknown keys fall back to the sparkles icon.
    /// </summary>
    internal static Geometry BenefitIcon(string key) => (Geometry)Application.Current!.FindResource(key switch
    {
        "bolt" => "BenBolt",
        "devices" => "BenDevices",
        "offline" => "BenOffline",
        "lock" => "BenLock",
        "noads" => "BenNoAds",
        "support" => "BenSupport",
        _ => "BenSparkles",
    })!;

    private void UpdateBuyButtonLabel()
    {
        // An unknown selected id falls back to the catalogue default, priced with the same
        // discount rule as the cards so the button matches its card.
        var plan = CalviNix.Core.SubscriptionCatalog.ById(_selectedPlanId) ?? CalviNix.Core.SubscriptionCatalog.Default;
        var eff = CalviNix.Core.SubscriptionCatalog.EffectiveDiscountForPlan(_promoPercent, plan.Id);
        var price = CalviNix.Core.SubscriptionCatalog.DiscountedRub(plan.PriceRub, eff);
        BuyButtonLabel.Text = Loc.F("premium.button.buy_format", CalviNix.Core.SubscriptionCatalog.Rub(price));
    }

    // ---- Confirm dialog -------------------------------------------------
    private void ShowConfirm(string title, string message, string okText, string cancelText, Action onOk, Action? onCancel = null)
    {
        ConfirmTitle.Text = title;
        ConfirmMessage.Text = message;
        ConfirmOkBtn.Content = okText;
        ConfirmCancelBtn.Content = cancelText;
        // Only one dialog's callbacks are held at a time; calling ShowConfirm again replaces the
        // previous pair.
        _confirmAction = onOk;
        _confirmCancelAction = onCancel;
        ConfirmOverlay.IsVisible = true;
    }

    private void OnConfirmCancel(object? sender, RoutedEventArgs e)
    {
        // Both fields are cleared before the callback runs, so a callback that opens another
        // confirm keeps the callbacks it just installed.
        ConfirmOverlay.IsVisible = false;
        _confirmAction = null;
        var onCancel = _confirmCancelAction;
        _confirmCancelAction = null;
        onCancel?.Invoke();
    }

    private void OnConfirmOk(object? sender, RoutedEventArgs e)
    {
        ConfirmOverlay.IsVisible = false;
        _confirmCancelAction = null;
        // Same order as the cancel handler: copy the callback, clear both fields, then invoke.
        var action = _confirmAction;
        _confirmAction = null;
        action?.Invoke();
    }

    // ---- Subscription / iap actions -------------------------------------
    private void OnToggleAutoRenew(object? sender, RoutedEventArgs e)
    {
        var sub = _subscription;
        // Without loaded subscription state the toggle does nothing.
        if (sub is null) return;
        var newValue = !sub.AutoRenew;
        // Turning auto-renew off goes through a confirm dialog and then the benefits sheet;
        // turning it on calls DoToggleAutoRenew straight away with no dialog.
        if (!newValue)
        {
            // A confirm dialog before disabling auto-renew, followed by a sheet
            // listing perks if the user still confirms.
            _svc.Analytics.Track("subscription_cancel_dialog_shown", new Dictionary<string, object> { ["plan"] = sub.Plan });
            ShowConfirm(
                Loc.T("subscription.cancel.confirm.title"),
                Loc.T("subscription.cancel.confirm.message"),
                Loc.T("subscription.cancel.confirm.confirm"),
                Loc.T("subscription.cancel.confirm.cancel"),
                onOk: () => ShowCancelBenefits(sub.Plan),
                onCancel: () => _svc.Analytics.Track("subscription_cancel_dialog_dismissed", new Dictionary<string, object> { ["plan"] = sub.Plan }));
        }
        else
        {
            _ = DoToggleAutoRenew(false);
        }
    }

    private async Task ProceedToCancelOrOfferAsync()
    {
        // Without a stored token, or when the server reports no retention offer, it goes straight
        // to DoToggleAutoRenew(true); only an available offer is shown instead.
        var token = _svc.Tokens.GetToken();
        if (string.IsNullOrEmpty(token))
        {
            await DoToggleAutoRenew(true);
            return;
        }
        var offer = await _svc.Subscriptions.GetRetentionOfferAsync(token);
        if (!offer.Available)
        {
            await DoToggleAutoRenew(true);
            return;
        }
        ShowRetentionOffer(offer);
    }
}
#pragma warning restore CS8618
