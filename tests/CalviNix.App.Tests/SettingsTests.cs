/*
 * Headless UI tests for the settings page. Each test builds app services against the shared stub
 * server, opens a window and drives the named controls through the AppTestKit helpers. The tests
 * cover four things: a hotkey and update-prompt choice written by one window must be read back by
 * a new window that uses the same data directory; local mode must be refused to a user who has no
 * subscription; a model download whose bytes fail the hash check must leave no file behind; and an
 * update check in a build not run from an installer must offer nothing.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CalviNix.Core;
using CalviNix.Core.Tests;
using static CalviNix.App.Tests.AppTestKit;

namespace CalviNix.App.Tests;

/// <summary>
/// Classes in the "stub" collection share one StubServerFixture, and xUnit runs them one after
/// another, so server switches flipped by one test cannot race another.
/// </summary>
[Collection("stub")]
public class SettingsTests
{
    private readonly StubServerFixture _stub;

    public SettingsTests(StubServerFixture stub) => _stub = stub;

    [AvaloniaFact]
    public async Task HotkeyChoicePersistsAcrossARestartOfTheWindow()
    {
        var svc = Services(_stub.Url);
        var w = await OpenAsync(svc);
        Click(w, "NavSettings");
        // The binding shown before anything is stored is the default "Right Ctrl".
        Assert.Equal("Right Ctrl", Get<ComboBox>(w, "HotkeyPicker").SelectedItem);
        // The next assert ties picker index 2 to HotkeyBinding.CtrlSpace. Reordering the picker
        // items changes which binding this selects and breaks the test.
        Get<ComboBox>(w, "HotkeyPicker").SelectedIndex = 2;
        Assert.Equal(HotkeyBinding.CtrlSpace, svc.Settings.Hotkey);
        Get<CheckBox>(w, "AskBeforeUpdateBox").IsChecked = true;
        w.Close();

        // Reusing svc.DataDir makes this a restart: the new services read the settings files the
        // first window wrote. "Ctrl + Пробел" is the label carried in CtrlSpace's serialized form.
        var again = await OpenAsync(Services(_stub.Url, dataDir: svc.DataDir));
        Assert.Equal("Ctrl + Пробел", Get<ComboBox>(again, "HotkeyPicker").SelectedItem);
        Assert.True(Get<CheckBox>(again, "AskBeforeUpdateBox").IsChecked);
        again.Close();
    }

    [AvaloniaFact]
    public async Task LocalModeIsRefusedWithoutAccess()
    {
        // The user is signed in but has not paid, which is the case where local mode must be
        // refused.
        var (token, _) = await _stub.SignInAsync();
        var svc = Services(_stub.Url, token);
        var w = await OpenAsync(svc);
        Click(w, "NavSettings");
        Click(w, "ModelLocalButton");
        Assert.Equal(ModelMode.Cloud, svc.Settings.ModelMode);
        Assert.Equal(true, Get<Avalonia.Controls.Primitives.ToggleButton>(w, "ModelCloudButton").IsChecked);
        // The expected message depends on CpuFeatures.SupportsLocalModel, so the test holds both
        // on machines that can run the local model and on machines that cannot.
        Assert.Equal(CpuFeatures.SupportsLocalModel ? "Оформите подписку, чтобы пользоваться диктовкой." : "Локальная модель не поддерживается вашим устройством.",
            Get<TextBlock>(w, "ModelStatusLabel").Text);
        w.Close();
    }

    [AvaloniaFact]
    public async Task ADownloadWhoseHashDoesNotMatchLeavesNoModel()
    {
        // A loopback server that hands out bytes that are not the model.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS choose a free port, and the next line reads that port back to build
        // the model URL.
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            // A single read of up to 4096 bytes takes in the client's request without parsing it,
            // before the reply is written.
            await stream.ReadAsync(new byte[4096]);
            // 200,000 zero bytes stand in for the model file, so the download should fail its
            // SHA-256 check.
            var body = new byte[200_000];
            // Content-Length and Connection: close tell the client exactly where the body ends.
            await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(body);
        });
        // `with` keeps every field of WhisperModel.Base, including its expected hash, and replaces
        // only Url.
        var model = WhisperModel.Base with { Url = $"http://127.0.0.1:{port}/ggml-base.bin" };
        SubscriptionCatalog.ResetPersonalOffer();
        var svc = AppServices.Create(NewDataDir(), _stub.Url, SpeechWav, model);
        var w = await OpenAsync(svc);
        Click(w, "NavSettings");
        Assert.Equal("Локальная модель не скачана", Get<TextBlock>(w, "ModelStatusLabel").Text);
        Click(w, "ModelDownloadButton");
        // Until polls until the status label reports that the model arrived damaged.
        await Until(() => Get<TextBlock>(w, "ModelStatusLabel").Text?.StartsWith("Модель «Whisper Base» скачалась повреждённой") == true);
        // Neither the final model file nor its ".part" download file may remain after the hash
        // mismatch.
        Assert.False(File.Exists(svc.LocalModelPath));
        Assert.False(File.Exists(svc.LocalModelPath + ".part"));
        // The download button is shown again so the user can retry.
        Assert.True(Get<Button>(w, "ModelDownloadButton").IsVisible);
        listener.Stop();
        w.Close();
    }

    [AvaloniaFact]
    public async Task UninstalledBuildHasNoUpdateToShowOrApply()
    {
        var w = await OpenAsync(Services(_stub.Url));
        Click(w, "NavSettings");
        Click(w, "CheckUpdatesButton");
        // The button becoming enabled again marks the end of the update check.
        await Until(() => Get<Button>(w, "CheckUpdatesButton").IsEnabled);
        Assert.EndsWith("запущена не из установщика — автообновление недоступно", Get<TextBlock>(w, "UpdateStatusLabel").Text);
        Assert.False(Get<Border>(w, "UpdateBanner").IsVisible);
        Assert.False(Get<Button>(w, "ApplyUpdateButton").IsVisible);
        w.Close();
    }
}
