/*
 * Runs the settings page and the app's update flow. Initialization copies stored settings into the
 * controls, and changing the hotkey re-registers it. The mode buttons switch between the cloud
 * model and the local one; local mode is allowed only after device support and subscription access
 * are checked. The download button streams the local model into a .part file, which ModelIntegrity
 * finalizes. StartUpdatesAsync runs on first show and then starts a one-minute timer that installs
 * a pending update only while the user is idle.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CalviNix.Core;

namespace CalviNix.App;

/// <summary>The settings page (hotkey, model mode, local model, updates) and the update flow.</summary>
public partial class MainWindow
{
    /// <summary>
    /// How often ApplyUpdateIfIdle looks for a pending update and an idle user.
    /// </summary>
    private static readonly TimeSpan UpdateIdleCheckInterval = TimeSpan.FromMinutes(1);

    private DispatcherTimer? _updateTimer;
    /// <summary>
    /// True while a model download runs; it blocks a second download and stops ShowModelState from
    /// overwriting the progress text.
    /// </summary>
    private bool _downloadingModel;

    /// <summary>Fills the settings page from ClientSettings.</summary>
    private void InitializeSettingsPage()
    {
        HotkeyPicker.ItemsSource = HotkeyBinding.Presets.Select(p => p.DisplayName).ToList();
        // IndexOf gives -1 when the stored hotkey is not among the presets, which leaves the
        // picker without a selection.
        HotkeyPicker.SelectedIndex = HotkeyBinding.Presets.ToList().IndexOf(_svc.Settings.Hotkey);
        AskBeforeUpdateBox.IsChecked = _svc.Settings.AskBeforeUpdate;
        UpdateStatusLabel.Text = "Версия " + AppServices.AppVersion;
        ShowModelState();
    }

    private void OnHotkeyChosen(object? sender, SelectionChangedEventArgs e)
    {
        // Index -1, meaning no selection, is ignored.
        if (HotkeyPicker.SelectedIndex < 0) return;
        var chosen = HotkeyBinding.Presets[HotkeyPicker.SelectedIndex];
        // Re-selecting the current hotkey does nothing, which avoids a needless re-registration.
        if (chosen == _svc.Settings.Hotkey) return;
        _svc.Settings.Hotkey = chosen;
        // The old binding is reset before the new one is registered.
        _hotkey.Reset();
        RegisterHotkey();
        _svc.Analytics.Track("hotkey_changed", new() { ["hotkey"] = chosen.Serialize() });
    }

    // ---- Model mode and the local model ------------------------------------------
    private void ShowModelState()
    {
        var local = _svc.Settings.ModelMode == ModelMode.Local;
        ModelCloudButton.IsChecked = !local;
        ModelLocalButton.IsChecked = local;
        // The model counts as ready only if a file exists at the model path.
        var ready = File.Exists(_svc.LocalModelPath);
        // The download button is hidden once the model is present or while a download runs.
        ModelDownloadButton.IsVisible = !ready && !_downloadingModel;
        ModelDownloadButton.Content = $"Скачать локальную модель ({_svc.LocalModel.DisplayName})";
        // During a download the status label shows progress, so it is left alone.
        if (!_downloadingModel)
            ModelStatusLabel.Text = ready ? "Локальная модель скачана" : "Локальная модель не скачана";
    }

    private void OnModelCloud(object? sender, RoutedEventArgs e)
    {
        _svc.Settings.ModelMode = ModelMode.Cloud;
        ShowModelState();
    }

    /// <summary>Local mode needs a device that runs it and an active subscription; otherwise it is refused with the reason.</summary>
    private void OnModelLocal(object? sender, RoutedEventArgs e)
    {
        var now = DateTimeOffset.UtcNow;
        string? refusal = null;
        // Device support is checked first, so an unsupported device gets that reason even without
        // a subscription.
        if (_svc.Settings.LocalModelUnsupported || !CpuFeatures.SupportsLocalModel)
            refusal = "Локальная модель не поддерживается вашим устройством.";
        else if (!AccessGate.CanUse(ModelMode.Local, _subscription, now))
            refusal = AccessGate.NoAccessMessage(_subscription, now);
        // The mode changes only when there is no refusal. ShowModelState runs before the refusal
        // text is set, so the refusal stays visible.
        if (refusal is null) _svc.Settings.ModelMode = ModelMode.Local;
        ShowModelState();
        if (refusal is not null) ModelStatusLabel.Text = refusal;
        else if (!File.Exists(_svc.LocalModelPath)) ModelStatusLabel.Text = "Локальная модель включена — скачайте её, чтобы диктовать без интернета";
    }

    /// <summary>Downloads the model to a .part file and keeps it only when its SHA-256 matches.</summary>
    private async void OnDownloadModel(object? sender, RoutedEventArgs e)
    {
        if (_downloadingModel) return;
        _downloadingModel = true;
        var model = _svc.LocalModel;
        var dest = _svc.LocalModelPath;
        // Bytes go to dest + ".part", so a partial file never sits at the path ShowModelState
        // checks.
        var part = dest + ".part";
        ModelDownloadButton.IsVisible = false;
        ModelDownloadProgress.IsVisible = true;
        ModelDownloadProgress.Value = 0;
        ModelStatusLabel.Text = "Скачиваю модель…";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // ResponseHeadersRead lets the body stream through an 80 KiB buffer instead of being
            // loaded whole.
            using (var resp = await _svc.Http.GetAsync(model.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                // ContentLength can be null, and then no progress is shown.
                var total = resp.Content.Headers.ContentLength;
                await using var src = await resp.Content.ReadAsStreamAsync();
                await using var file = File.Create(part);
                var buffer = new byte[81920];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buffer)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, n));
                    done += n;
                    // Progress is shown only for a known positive length. For example, 52428800 of
                    // 104857600 bytes gives 0.5 and "50 из 100 МБ" by integer MiB division.
                    if (total is > 0)
                    {
                        ModelDownloadProgress.Value = (double)done / total.Value;
                        ModelStatusLabel.Text = $"Скачиваю модель… {done / 1048576} из {total.Value / 1048576} МБ";
                    }
                }
            }
            // Called after the using block closes the .part file and the response. An integrity
            // failure arrives as ModelIntegrityException, whose message is shown unchanged.
            ModelIntegrity.FinalizeDownload(part, dest, model);
            ModelStatusLabel.Text = "Локальная модель скачана";
            _svc.Analytics.Track("local_model_downloaded", new() { ["model"] = model.FileName });
        }
        catch (Exception ex)
        {
            // The .part file is removed on any failure; an IOException while deleting it is
            // ignored.
            try { if (File.Exists(part)) File.Delete(part); } catch (IOException) { }
            ModelStatusLabel.Text = ex is ModelIntegrityException ? ex.Message : "Не удалось скачать модель: " + ex.Message;
            _svc.Analytics.ReportError("local_model_download", ClassifyError(ex), ex.Message);
        }
        finally
        {
            _downloadingModel = false;
            ModelDownloadProgress.IsVisible = false;
            // ShowModelState rewrites the status label, so the outcome text is saved and restored
            // around it.
            var text = ModelStatusLabel.Text;
            ShowModelState();
            ModelStatusLabel.Text = text;
        }
    }

    // ---- Updates --------------------------------------------------------------------
    /// <summary>
    /// Before onboarding an installed build updates first, once; otherwise updates download in the
    /// background and wait for the user to be idle.
    /// </summary>
    private async Task StartUpdatesAsync()
    {
        var s = _svc.Settings;
        // The policy gets the signed-in, onboarded, installed and already-attempted flags.
        // UpdateFirstAttempted is set before the attempt, so it is made at most once.
        if (UpdatePolicy.ShouldUpdateBeforeOnboarding(!string.IsNullOrEmpty(_svc.Tokens.GetToken()), s.IsOnboarded,
                _svc.Updates.IsInstalled, s.UpdateFirstAttempted))
        {
            s.UpdateFirstAttempted = true;
            await _svc.Updates.TryUpdateFirstAsync();
        }
        else
        {
            // The download runs in the background; the banner follows when it is done.
            _ = _svc.Updates.CheckAndDownloadAsync().ContinueWith(_ => Dispatcher.UIThread.Post(ShowUpdateState), TaskScheduler.Default);
        }
        // Drawn now from the current state; on the background path it is drawn again on the UI
        // thread once the download task ends.
        ShowUpdateState();
        _updateTimer = new DispatcherTimer { Interval = UpdateIdleCheckInterval };
        _updateTimer.Tick += (_, _) => ApplyUpdateIfIdle();
        _updateTimer.Start();
    }

    private void ShowUpdateState()
    {
        var pending = _svc.Updates.HasPendingUpdate;
        UpdateBanner.IsVisible = UpdatePolicy.ShouldShowUpdateBanner(pending);
        UpdateBannerText.Text = UpdatePolicy.UpdateBannerTitle(_svc.Updates.PendingVersion);
        ApplyUpdateButton.IsVisible = pending;
        // When ConsumeApplyFailed returns true, the status explains that the install failed.
        if (_svc.Updates.ConsumeApplyFailed())
            UpdateStatusLabel.Text = "Не удалось установить обновление — попробуйте ещё раз или скачайте новую версию с сайта.";
    }

    /// <summary>While the user is idle a downloaded update installs, unless they asked to be asked.</summary>
    private void ApplyUpdateIfIdle()
    {
        if (!_svc.Updates.HasPendingUpdate) return;
        bool active;
        // If idle detection is unavailable the user counts as active, so nothing installs
        // automatically.
        try { active = SystemIdle.IsUserActiveNow(); }
        catch (DllNotFoundException) { active = true; }
        if (active) return;
        // Busy or recording state is passed so TryApplyIfIdle can hold off. A false result with
        // ask-before-update on shows a nudge offering the ready update.
        if (!_svc.Updates.TryApplyIfIdle(_busy || _svc.Recorder.IsRecording, _svc.Settings.AskBeforeUpdate)
            && _svc.Settings.AskBeforeUpdate)
            ShowNudge(NudgeContent.For(NudgeKind.UpdatePendingReady), null);
        ShowUpdateState();
    }

    private async void OnCheckUpdates(object? sender, RoutedEventArgs e)
    {
        CheckUpdatesButton.IsEnabled = false;
        UpdateStatusLabel.Text = "Проверяю обновления…";
        // Awaited here, unlike the startup download, so the label can report the outcome.
        await _svc.Updates.CheckAndDownloadAsync();
        // Three outcomes: an update is ready, this version is the latest, or the build was not
        // installed by the installer and cannot auto-update.
        UpdateStatusLabel.Text = _svc.Updates.HasPendingUpdate
            ? UpdatePolicy.UpdateBannerTitle(_svc.Updates.PendingVersion) + " — готово к установке"
            : _svc.Updates.IsInstalled
                ? $"Установлена последняя версия ({AppServices.AppVersion})"
                : $"Версия {AppServices.AppVersion} запущена не из установщика — автообновление недоступно";
        ShowUpdateState();
        CheckUpdatesButton.IsEnabled = true;
    }

    private void OnApplyUpdate(object? sender, RoutedEventArgs e)
    {
        // ApplyNow returning false means no update was downloaded.
        if (!_svc.Updates.ApplyNow()) UpdateStatusLabel.Text = "Нет скачанного обновления";
        ShowUpdateState();
    }

    private void OnAskBeforeUpdateChanged(object? sender, RoutedEventArgs e) =>
        _svc.Settings.AskBeforeUpdate = AskBeforeUpdateBox.IsChecked == true;
}
