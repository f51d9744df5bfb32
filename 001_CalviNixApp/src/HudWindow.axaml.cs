using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace CalviNix.App;

public partial class HudWindow : Window
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_TRANSPARENT = 0x00000020;

    // Параметры раскладки и анимации.
    private const int OffsetFromBottom = 10;
    private const double BeeOffsetPx = 1.8;
    private const double BeeTiltDeg = 5;
    private const double WaveScaleFloor = 0.45;
    private const double WaveScaleRange = 1.25;
    private const double BeeProcOffsetPx = 1.4;
    private const double ProcDotPeriodSeconds = 0.9;
    private const double ProcDotRisePx = 3.5;

    private DispatcherTimer? _anim;
    private DispatcherTimer? _msgTimer;
    private long _t0;

    // Сглаженный уровень входа [0..1] — управляет амплитудой формы волны.
    private double _level;

    // Цвета индикации.
    private static readonly Avalonia.Media.IBrush YellowAccent = new Avalonia.Media.SolidColorBrush(
        Avalonia.Media.Color.Parse("#FFD700"));
    private static readonly Avalonia.Media.IBrush MutedAccent = new Avalonia.Media.SolidColorBrush(
        Avalonia.Media.Color.Parse("#9AA0A6"));

    // WS_EX_NOACTIVATE | TOOLWINDOW | TRANSPARENT.
    // WS_EX_TRANSPARENT — клики проходят сквозь бабблу, никогда не перехватывая
    // фокус. Без него при показе HUD активное приложение теряет фокус.
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);

    public HudWindow()
    {
        InitializeComponent();
    }

    // True, когда бабблa показывает запись или обработку — не «завершение»
    // подтверждения. Используется App-ом чтобы не вырывать окно активности
    // финалом подтверждения — у обычной диктовки её нет.
    public bool IsShowingActivity =>
        RecordingContent.IsVisible || ProcessingContent.IsVisible;

    // Уровень входного сигнала в дБ (WaveformMonitor).
    public void SetLevel(float db)
    {
        // Ограничиваем 60..0 дБ в [0..1].
        double l = Math.Clamp((db + 60) / 60.0, 0, 1);
        // Сглаживаем EMA, чтобы форма волны не прыгала, а «дышала» плавно.
        _level = _level * 0.6 + l * 0.4;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Превращает окно в бабблу, которая не перехватывает ввод.
        try
        {
            // The handle is zero when no native window exists, and then no styles are changed.
            var handle = TryGetPlatformHandle()?.Handle ?? nint.Zero;
            if (handle != nint.Zero)
            {
                // The existing extended styles are read and OR-ed, so bits set by the platform are
                // kept.
                long exStyles = GetWindowLongPtr(handle, GWL_EXSTYLE).ToInt64();
                exStyles |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT;
                // This runs in OnOpened because the native handle only exists once the window is
                // open.
                SetWindowLongPtr(handle, GWL_EXSTYLE, new nint(exStyles));
            }
        }
        catch
        {
            // Окружение без user32 — остаётся в прежнем состоянии.
        }

        // Линия масштабируется вокруг геометрического центра для плавной пульсации.
        WaveLine.RenderTransformOrigin = Avalonia.RelativePoint.Center;

        // Прячем окно, но оно остаётся готовым к мгновенному показу.
        Opacity = 0;
    }

    // Показать бабблу в режиме записи.
    public void ShowRecording()
    {
        // Stops a pending message timeout so that its tick cannot hide the recording bubble.
        _msgTimer?.Stop();
        MessageContent.IsVisible = false;
        RecordingContent.IsVisible = true;
        ProcessingContent.IsVisible = false;
        Reposition();
        Opacity = 1;
        StartAnim();
    }

    // Показать бабблу в режиме обработки.
    public void ShowProcessing()
    {
        _msgTimer?.Stop();
        MessageContent.IsVisible = false;
        RecordingContent.IsVisible = false;
        ProcessingContent.IsVisible = true;
        Reposition();
        Opacity = 1;
        StartAnim();
    }

    // Скрыть бабблу.
    public void HideRecording()
    {
        StopAnim();
        // A visible message keeps the window shown until its own timer hides it.
        if (MessageContent.IsVisible) return; // Сообщение ещё показано (свой таймер).
        Opacity = 0;
    }

    // Показать бабблу в режиме сообщения с таймаутом.
    public void ShowMessage(string title, string body, TimeSpan? dwell = null, string icon = "⏳", bool muted = false)
    {
        RecordingContent.IsVisible = false;
        ProcessingContent.IsVisible = false;

        // The muted grey replaces yellow on both the border and the title.
        var accent = muted ? MutedAccent : YellowAccent;
        MsgRoot.BorderBrush = accent;
        MsgTitle.Foreground = accent;
        // An empty or null icon falls back to the hourglass.
        MsgIcon.Text = string.IsNullOrEmpty(icon) ? "⏳" : icon;
        MsgTitle.Text = title;
        // An empty title is hidden so that it takes no line above the body.
        MsgTitle.IsVisible = !string.IsNullOrEmpty(title);
        MsgBody.Text = body;

        MessageContent.IsVisible = true;

        StopAnim();
        // The first call uses the old Bounds. The posted call runs after layout and uses the size
        // of the new text.
        Reposition(); // Размер окна подгоняется после раскладки контента.
        Dispatcher.UIThread.Post(Reposition);
        Opacity = 1;

        // The previous message timer is stopped so that an older, shorter dwell cannot hide this
        // message early.
        _msgTimer?.Stop();
        _msgTimer = new DispatcherTimer { Interval = dwell ?? TimeSpan.FromSeconds(5) };
        _msgTimer.Tick += (_, _) =>
        {
            // The timer is one-shot. Clearing the field lets later Show* calls see that no message
            // is pending.
            _msgTimer?.Stop();
            _msgTimer = null;
            MessageContent.IsVisible = false;
            Opacity = 0;
        };
        _msgTimer.Start();
    }

    // Позиционирует бабблу внизу экрана с отступом от нижней границы рабочей области.
    private void Reposition()
    {
        try
        {
            // With no primary screen the first screen is used. With no screens the window is not
            // moved.
            var screen = Screens.Primary ?? (Screens.All.Count > 0 ? Screens.All[0] : null);
            if (screen is null) return;
            var wa = screen.WorkingArea;

            // Ширина/высота окна по контенту, в физических пикселях, как и WorkingArea.
            int w = (int)((Bounds.Width > 0 ? Bounds.Width : 140) * screen.Scaling);
            // Before the first layout Bounds is zero, so fallback sizes are used.
            int h = (int)((Bounds.Height > 0 ? Bounds.Height : 34) * screen.Scaling);

            // Центрируем по горизонтали, прижимаем к нижней границе.
            int x = wa.X + (wa.Width - w) / 2;
            // For example, with wa.Y = 0, wa.Height = 1040 and h = 34, y = 1040 - 34 - 10 = 996.
            int y = wa.Y + wa.Height - h - OffsetFromBottom;
            Position = new PixelPoint(x, y);
        }
        catch
        {
        }
    }

    private void StartAnim()
    {
        // A second start is ignored, so going from recording to processing keeps the same timer
        // and _t0, and the phase carries on.
        if (_anim is not null) return;
        _t0 = Environment.TickCount64;
        // 33 ms gives about 30 frames per second.
        _anim = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _anim.Tick += (_, _) => Animate();
        _anim.Start();
    }

    private void StopAnim()
    {
        _anim?.Stop();
        _anim = null;
    }

    private void Animate()
    {
        double t = (Environment.TickCount64 - _t0) / 1000.0;

        if (RecordingContent.IsVisible)
        {
            // Пчела покачивается по вертикали (±1.8px, 1.5 Гц) и наклоняется (±5°, 2.4 Гц).
            double offY = Math.Sin(t * 2 * Math.PI * 1.5) * BeeOffsetPx;
            double angle = Math.Sin(t * 2 * Math.PI * 2.4) * BeeTiltDeg;
            BeeRec.RenderTransform = new Avalonia.Media.TransformGroup
            {
                Children =
                {
                    new Avalonia.Media.RotateTransform(angle),
                    new Avalonia.Media.TranslateTransform(0, offY),
                },
            };

            // Высота формы волны управляется уровнем входа (scale.y от 0.45x до
            // 1.7x) плюс лёгкий вздох с периодом 1 с, чтобы линия «дышала», пока
            // уровень тихий.
            double breathe = 0.12 * (Math.Sin(t * 2 * Math.PI) + 1) / 2.0;
            // For example, level 0 gives 0.45 and level 1 gives 1.7. The breathe term adds up to
            // 0.12, so scaleY is at most 1.82.
            double scaleY = WaveScaleFloor + WaveScaleRange * _level + breathe;
            WaveLine.RenderTransform = new Avalonia.Media.ScaleTransform(1, scaleY);
        }

        if (ProcessingContent.IsVisible)
        {
            // Пчела отдыхает: лёгкое колышение Y ±1.4px с частотой 1.5 Гц, без
            // наклона. Точки подпрыгивают и меняют прозрачность 0.4→1.0 с периодом
            // 0.9 с, со сдвигом фаз на 0.2 и 0.4 периода.
            double beeOff = Math.Sin(t * 2 * Math.PI * 1.5) * BeeProcOffsetPx;
            BeeProc.RenderTransform = new Avalonia.Media.TranslateTransform(0, beeOff);

            AnimateDot(Dot1, t, 0.0);
            AnimateDot(Dot2, t, 0.200);
            AnimateDot(Dot3, t, 0.400);
        }
    }

    private static void AnimateDot(Control dot, double t, double phaseOffset)
    {
        // s runs from 0 to 1. A phase offset of 0.2 makes the dot lag by 0.18 s, which is 0.2 of
        // 0.9 s.
        double s = (Math.Sin((t / ProcDotPeriodSeconds + phaseOffset) * 2 * Math.PI) + 1) / 2.0;
        dot.RenderTransform = new Avalonia.Media.TranslateTransform(0, -ProcDotRisePx * s);
        dot.Opacity = 0.4 + 0.6 * s; // 0.4..1.0
    }
}
