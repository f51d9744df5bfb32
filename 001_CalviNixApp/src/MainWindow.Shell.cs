using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CalviNix.App.Controls;
using CalviNix.Core;

namespace CalviNix.App;

/// <summary>The window's services, pages and the state its pieces share.</summary>
public partial class MainWindow
{
    /// <summary>The recording limit (15 minutes) the max-duration timer enforces.</summary>
    private const int MaxRecordingSec = 900;

    /// <summary>History rows added by each "Показать ещё".</summary>
    private const int HistoryPageSize = 20;

    /// <summary>A hotkey hold longer than this suggests the double tap; also minutes per hour in FormatMinutes.</summary>
    private const int LongHoldTipThresholdSec = 60;

    private static readonly CultureInfo RuCulture = CultureInfo.GetCultureInfo("ru-RU");

    private readonly AppServices _svc;
    private NudgePolicy _nudges = null!;
    private HudWindow? _hud;
    private bool _busy;
    private bool _retrying;
    private DispatcherTimer? _maxRecTimer;
    private int _historyLoaded;
    private long? _selectedEntryId;
    private DateTimeOffset? _insightsGeneratedAt;
    private DispatcherTimer? _insightsAgeTimer;
    private Action? _confirmAction;
    private Action? _confirmCancelAction;

    /// <summary>Closing the window quits the app instead of hiding it to the tray.</summary>
    public bool ShouldQuitOnClose => _svc.Settings.QuitOnClose;

    /// <summary>Joins the pieces once the XAML is loaded: templates, the mic button, the HUD, deep links.</summary>
    private void InitializeShell()
    {
        _nudges = new NudgePolicy(_svc.KeyValueStore);
        StatCards.ItemTemplate = new FuncDataTemplate<StatCardItem>((_, _) => StatCardTemplates.BuildStatCard());
        StatCards.ItemsPanel = new FuncTemplate<Panel?>(StatCardTemplates.BuildStatPanel);
        InsightsStatCards.ItemTemplate = new FuncDataTemplate<StatCardItem>((_, _) => BuildStatCard());
        BuildPlanTemplate();
        InitializeSettingsPage();

        MicButton.Clicked += ToggleRecord;
        _svc.Recorder.LevelChanged += db => Dispatcher.UIThread.Post(() => _hud?.SetLevel(db));
        SingleInstance.OnUrl = url => _ = HandleDeepLinkAsync(url);

        Opened += async (_, _) =>
        {
            _hud = CreateHud();
            RegisterHotkey();
            RefreshHistory();
            RenderPlans();
            await OnShownAsync();
            if (SingleInstance.PendingUrl is { } url) await HandleDeepLinkAsync(url);
        };
        Activated += (_, _) => _ = RefreshProfileAsync();
    }

    /// <summary>The HUD bubble; a platform that cannot show it leaves the app without one.</summary>
    private static HudWindow? CreateHud()
    {
        try
        {
            var hud = new HudWindow();
            hud.Show();
            return hud;
        }
        catch (Exception ex)
        {
            CrashLog.Write("Hud", ex);
            return null;
        }
    }

    // ---- Pages ------------------------------------------------------------
    private void OnNav(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string page }) ShowPage(page);
    }

    private void ShowPage(string page)
    {
        HomePage.IsVisible = page == "home";
        InsightsPage.IsVisible = page == "insights";
        PremiumPage.IsVisible = page == "premium";
        SettingsPage.IsVisible = page == "settings";
        foreach (var nav in new[] { NavHome, NavInsights, NavPremium, NavSettings })
            nav.Classes.Set("nav-active", Equals(nav.Tag, page));
        if (page == "insights") LoadInsights();
        if (page == "premium") _ = OpenPremiumAsync();
    }

    // ---- History selection and entry actions ----------------------------------
    private void OnSelectHistory(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { Tag: long id } || _svc.History.Get(id) is not { } entry) return;
        _selectedEntryId = id;
        HideEditorPlaceholder();
        var ok = entry.Status == DictationStatus.Ok;
        EditorTitle.Text = ok
            ? "Запись от " + entry.CreatedAt.LocalDateTime.ToString("d MMMM, HH:mm", RuCulture)
            : "Не распознано: " + StatusText(entry.Status);
        ResultText.Text = entry.Text ?? entry.ErrorMessage ?? "";
        ResultText.IsReadOnly = true;
        EditEntryButton.Content = "Изменить";
        RetryEntryButton.IsVisible = !ok && !string.IsNullOrEmpty(entry.AudioPath) && File.Exists(entry.AudioPath);
        EditEntryButton.IsVisible = true;
    }

    private void OnRetryEntry(object? sender, RoutedEventArgs e)
    {
        if (_selectedEntryId is { } id) _ = RetryFromHistory(id);
    }

    /// <summary>First click lets the user correct the text; the second saves it to the entry.</summary>
    private void OnEditEntry(object? sender, RoutedEventArgs e)
    {
        if (_selectedEntryId is not { } id) return;
        if (ResultText.IsReadOnly)
        {
            ResultText.IsReadOnly = false;
            EditEntryButton.Content = "Сохранить";
            ResultText.Focus();
            return;
        }
        var text = ResultText.Text ?? "";
        // A corrected entry counts as recognized, so a kept audio file is no longer needed.
        TryDeleteFile(_svc.History.Get(id)?.AudioPath);
        _svc.History.UpdateResult(id, text, null, DictationStatus.Ok, AntiHallucination.CountWords(text));
        ResultText.IsReadOnly = true;
        EditEntryButton.Content = "Изменить";
        RetryEntryButton.IsVisible = false;
        StatusLabel.Text = "Текст сохранён";
        _svc.Analytics.Track("history_entry_edited", new() { ["words"] = AntiHallucination.CountWords(text) });
        RefreshHistory();
    }

    private void HideEditorPlaceholder() => ResultText.Watermark = null;
}
