/*
 * A round microphone button that shows one of three states and animates a pulsing glow. SetState
 * sets the gradient background, the glow color and the icon geometry from application resources,
 * and swaps the icon for the processing indicator. A timer runs while the control is in the visual
 * tree and calls Pulse. Pulse reads the current state to set the glow opacity and, while
 * processing, wobbles the indicator. Clicks are forwarded as the parameterless Clicked event.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace CalviNix.App.Controls;

public enum MicState { Idle, Recording, Processing }

public partial class BigMicButton : UserControl
{
    public event Action? Clicked;

    static readonly IBrush IdleBrush = new LinearGradientBrush
    {
        StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
        EndPoint   = new Avalonia.RelativePoint(1, 1, Avalonia.RelativeUnit.Relative),
        GradientStops = { new GradientStop(Color.Parse("#FFB800"), 0), new GradientStop(Color.Parse("#FF9500"), 1) }
    };
    static readonly IBrush RecBrush = new LinearGradientBrush
    {
        StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
        EndPoint   = new Avalonia.RelativePoint(1, 1, Avalonia.RelativeUnit.Relative),
        GradientStops = { new GradientStop(Color.Parse("#FF5A5A"), 0), new GradientStop(Color.Parse("#E53935"), 1) }
    };

    readonly DispatcherTimer _timer;
    /// <summary>
    /// Start tick for the animation clock, so Pulse measures elapsed seconds from construction.
    /// </summary>
    long _t0;
    MicState _state = MicState.Idle;

    public BigMicButton()
    {
        InitializeComponent();
        _t0 = Environment.TickCount64;
        // 33 ms gives roughly 30 animation frames per second.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += (_, _) => Pulse();
        AttachedToVisualTree += (_, _) => _timer.Start();
        DetachedFromVisualTree += (_, _) => _timer.Stop();
        SetState(MicState.Idle);
    }

    public void SetState(MicState state)
    {
        _state = state;
        Btn.Background = state == MicState.Recording ? RecBrush : IdleBrush;
        Glow.Fill = state == MicState.Recording ? new SolidColorBrush(Color.Parse("#FF5A5A")) : new SolidColorBrush(Color.Parse("#FFB800"));
        // If the resource is missing or is not a Geometry, the icon keeps its previous shape.
        if (Application.Current?.TryFindResource(state == MicState.Recording ? "IconStop" : "IconMic", out var g) == true && g is Geometry geom)
            Icon.Data = geom;
        Icon.IsVisible = state != MicState.Processing;
        ProcBee.IsVisible = state == MicState.Processing;
    }

    void Pulse()
    {
        double t = (Environment.TickCount64 - _t0) / 1000.0;
        double period = _state == MicState.Recording ? 0.9 : 1.4;
        double baseOpacity = _state == MicState.Idle ? 0.3 : 0.45;
        // Opacity swings between base and base plus 0.25: Idle runs 0.3 to 0.55 once every 1.4 s,
        // and Recording runs 0.45 to 0.7 every 0.9 s.
        Glow.Opacity = baseOpacity + 0.25 * (Math.Sin(t / period * Math.PI * 2) + 1) / 2;

        if (_state == MicState.Processing)
        {
            // Bobs ±2 px at 1.5 Hz and tilts ±7 degrees at 2.2 Hz.
            double lift = Math.Sin(t * Math.PI * 2 * 1.5) * 2;
            double tilt = Math.Sin(t * Math.PI * 2 * 2.2) * 7;
            ProcBee.RenderTransformOrigin = Avalonia.RelativePoint.Center;
            ProcBee.RenderTransform = new TransformGroup
            {
                Children = { new RotateTransform(tilt), new TranslateTransform(0, lift) }
            };
        }
    }

    void OnClick(object? sender, RoutedEventArgs e) => Clicked?.Invoke();
}
