/*
 * Unit tests for Core logic that needs no server. They cover the hotkey state machine driven by
 * caller-supplied times, hotkey binding serialization, the repeat-injection guard, phone
 * formatting and choice of login channels, the text classifier, the anti-hallucination checks and
 * verification of downloaded models.
 */
using CalviNix.Core;

namespace CalviNix.Core.Tests;

public class InputTests
{
    [Fact]
    public void HotkeyHoldShortTapAndDoubleTap()
    {
        // Times are passed in as seconds, so the state machine reads no clock and each step below
        // is exact.
        var m = new HotkeyStateMachine();
        Assert.Equal(HotkeyEffect.StartRecording, m.OnKeyDown(10.0).Effect);
        // A key held for 0.6 s is a hold, and its release finishes the recording.
        Assert.Equal(HotkeyEffect.FinishRecording, m.OnKeyUp(10.6).Effect);
        Assert.False(m.IsRecording);

        Assert.Equal(HotkeyEffect.StartRecording, m.OnKeyDown(20.0).Effect);
        // A 0.2 s tap does not finish the recording. It arms the double-tap timer, and if that
        // timer fires with no second press the recording is cancelled; a second firing does
        // nothing.
        var up = m.OnKeyUp(20.2);
        Assert.Equal((HotkeyEffect.None, true), (up.Effect, up.ArmDoubleTapTimer));
        Assert.Equal(HotkeyEffect.CancelRecording, m.OnDoubleTapTimerElapsed().Effect);
        Assert.Equal(HotkeyResult.Nothing, m.OnDoubleTapTimerElapsed());

        m.OnKeyDown(30.0);
        m.OnKeyUp(30.1);
        // A second press 0.2 s after the tap confirms sticky mode and cancels the timer. The
        // following release and any timer firing are ignored, and the next press at 40.0 finishes
        // the recording.
        var second = m.OnKeyDown(30.3);
        Assert.Equal((HotkeyEffect.ConfirmSticky, true), (second.Effect, second.CancelDoubleTapTimer));
        Assert.False(m.CurrentRecordingWasHold);
        Assert.Equal(HotkeyResult.Nothing, m.OnKeyUp(30.4));
        Assert.Equal(HotkeyResult.Nothing, m.OnDoubleTapTimerElapsed());
        Assert.Equal(HotkeyEffect.FinishRecording, m.OnKeyDown(40.0).Effect);
        Assert.False(m.IsRecording);
    }

    [Fact]
    public void HotkeyBindingRoundTrips()
    {
        // The serialized form is "code|label", with a third field for modifiers only when the
        // binding has any; 163 is 0xA3.
        Assert.Equal("32|Ctrl + Пробел|1", HotkeyBinding.CtrlSpace.Serialize());
        Assert.Equal("163|Right Ctrl", HotkeyBinding.RightCtrl.Serialize());
        Assert.Equal(HotkeyBinding.AltSpace, HotkeyBinding.Parse(HotkeyBinding.AltSpace.Serialize()));
        // Given only a code, Parse builds the label from the hex code.
        Assert.Equal(new HotkeyBinding(0xA3, "VK 0xA3"), HotkeyBinding.Parse("163"));
        // A non-numeric code falls back to the default binding, and more than three fields give no
        // modifiers.
        Assert.Equal(HotkeyBinding.Default, HotkeyBinding.Parse("abc|x"));
        Assert.Equal(HotkeyModifiers.None, HotkeyBinding.Parse("32|A|B|C").Modifiers);
        Assert.True(HotkeyBinding.CapsLock.SuppressDefaultAction);
        Assert.False(HotkeyBinding.RightCtrl.SuppressDefaultAction);
    }

    [Fact]
    public void InjectionGuardSkipsRepeatWithinThirtySeconds()
    {
        // A repeat of the same text within 30 s is skipped: 129.9 is blocked, while 130, exactly
        // 30 s later, is allowed. After "другой" at 131, "текст" is allowed at 132, only 2 s after
        // its last injection, so the guard compares against the latest text only.
        var g = new InjectionGuard();
        Assert.True(g.ShouldInject("текст", 100));
        Assert.False(g.ShouldInject("текст", 129.9));
        Assert.True(g.ShouldInject("текст", 130));
        Assert.True(g.ShouldInject("другой", 131));
        Assert.True(g.ShouldInject("текст", 132));
    }

    [Fact]
    public void PhoneFormattingAndLoginChannels()
    {
        // A leading 8 is written as +7, and partial input is formatted as far as it goes.
        Assert.Equal("+7 (900) 123-45-67", PhoneFormatter.Format("89001234567"));
        Assert.Equal("+7 (9", PhoneFormatter.Format("79"));
        // Ten digits get +7 prepended. Input with too few digits gives an empty string, and
        // numbers with other country codes still validate.
        Assert.Equal("+79001234567", PhoneFormatter.E164("900 123 45 67"));
        Assert.Equal("", PhoneFormatter.E164("+7 900 123"));
        Assert.True(PhoneFormatter.IsValidE164("+44 20 7946 0958"));

        var sent = new RequestCodeResult("https://t.me/bot", "bot", "code_sent");
        // When the code was sent, no QR channels are offered.
        Assert.True(LoginChannelsLogic.IsCodeSent(sent));
        Assert.Empty(LoginChannelsLogic.QrChannels(sent));
        var bot = new RequestCodeResult("https://t.me/bot", "bot", "bot_activation", CodeSent: false,
            ActivationLinks: new ActivationLinks("https://t.me/a", "https://max.ru/a"),
            AuthMethods: new[] { "sms", "call" }, CallVerifyNumber: "79001112233");
        // With activation links, bot activation offers two channels. Without them, the single
        // channel falls back to the bot link.
        Assert.Equal(new[] { "Telegram", "Max" }, LoginChannelsLogic.QrChannels(bot).Select(c => c.Label));
        Assert.Equal("https://t.me/bot",
            LoginChannelsLogic.QrChannels(bot with { ActivationLinks = null }).Single().Link);
        Assert.True(LoginChannelsLogic.OffersCall(bot));
        // Offering a call needs a non-empty verification number.
        Assert.False(LoginChannelsLogic.OffersCall(bot with { CallVerifyNumber = "" }));
        // An 11-digit number is shown formatted; other input is returned unchanged.
        Assert.Equal("+7 900 111-22-33", LoginChannelsLogic.DisplayCallNumber("79001112233"));
        Assert.Equal("12345", LoginChannelsLogic.DisplayCallNumber("12345"));
    }

    [Fact]
    public void TextClassifierPicksTheFirstMatchingGroup()
    {
        // The first matching group wins, so "коммит" makes the text Code even though it opens like
        // an email. Text matching no group is classified by length: 80 words give Docs, 40 give
        // Other.
        Assert.Equal(TextCategory.Other, TextClassifier.Classify("  "));
        Assert.Equal(TextCategory.Notes, TextClassifier.Classify("привет спасибо"));
        Assert.Equal(TextCategory.Code, TextClassifier.Classify("Уважаемые коллеги, я сделал коммит"));
        Assert.Equal(TextCategory.Emails, TextClassifier.Classify("Добрый день, коллеги, высылаю отчёт"));
        Assert.Equal(TextCategory.Tasks, TextClassifier.Classify("нужно сделать отчёт до пятницы"));
        Assert.Equal(TextCategory.Messages, TextClassifier.Classify("привет как дела у тебя"));
        Assert.Equal(TextCategory.Notes, TextClassifier.Classify("купить хлеб молоко и сыр"));
        Assert.Equal(TextCategory.Docs, TextClassifier.Classify(string.Join(" ", Enumerable.Repeat("слово", 80))));
        Assert.Equal(TextCategory.Other, TextClassifier.Classify(string.Join(" ", Enumerable.Repeat("слово", 40))));
    }

    [Fact]
    public void AntiHallucinationPreflightAndRate()
    {
        // Preflight works on duration in seconds and level in dB. 1.0 s is too short; 1.5 s at -45
        // is too quiet; 1.5 s at -25 is suspicious; 2.5 s at -25 passes.
        Assert.Equal(DictationStatus.TooShort, AntiHallucination.Preflight(1.0, -50));
        Assert.Equal(DictationStatus.TooQuiet, AntiHallucination.Preflight(1.5, -45));
        Assert.Equal(DictationStatus.Suspicious, AntiHallucination.Preflight(1.5, -25));
        Assert.Equal(DictationStatus.Ok, AntiHallucination.Preflight(2.5, -25));
        // The apostrophe splits "don't" into two words.
        Assert.Equal(2, AntiHallucination.CountWords("don't"));
        // Nine words in 1.2 s are flagged as a hallucination, while 400 words in 31 s are not.
        Assert.True(AntiHallucination.IsHallucination("раз два три четыре пять шесть семь восемь девять", 1.2));
        Assert.False(AntiHallucination.IsHallucination(string.Join(" ", Enumerable.Repeat("а", 400)), 31));
        Assert.Equal("Похоже на галлюцинацию: 2 слов за 1.5 с",
            AntiHallucination.DropMessage(DictationStatus.Hallucination, 1.5, "раз два"));
    }

    [Fact]
    public void ModelIntegrityFinalizesOnlyAMatchingDownload()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var part = Path.Combine(dir, "m.bin.part");
        var dest = Path.Combine(dir, "m.bin");
        File.WriteAllBytes(part, new byte[] { 1, 2, 3 });
        var hash = ModelIntegrity.ComputeSha256(new byte[] { 1, 2, 3 });

        // An expected hash of 64 zeros does not match. FinalizeDownload throws and deletes the
        // part file without creating the destination.
        var bad = new WhisperModel("Base", "m.bin", "https://example/m.bin", new string('0', 64));
        Assert.Throws<ModelIntegrityException>(() => ModelIntegrity.FinalizeDownload(part, dest, bad));
        Assert.False(File.Exists(part));
        Assert.False(File.Exists(dest));

        File.WriteAllBytes(part, new byte[] { 1, 2, 3 });
        // An expected hash with a leading space and upper-case hex still matches the lower-case
        // digest, so the comparison trims and ignores case. The part file is then moved away.
        ModelIntegrity.FinalizeDownload(part, dest, bad with { ExpectedSha256 = " " + hash.ToUpperInvariant() });
        Assert.True(ModelIntegrity.VerifyFile(dest, hash));
        Assert.False(File.Exists(part));
    }
}
