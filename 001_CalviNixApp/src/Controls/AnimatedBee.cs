using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace CalviNix.App.Controls;

/// <summary>Bee bobs up/down (~1.4s loop) with a pulsing
/// honey glow (~2.5s loop). Timer-driven, cheap on the dispatcher.</summary>
public partial class AnimatedBee : UserControl
{
    private readonly DispatcherTimer _timer;
    private long _t0;

    public AnimatedBee()
    {
        InitializeComponent();
        _t0 = Environment.TickCount64;
        // 33 ms gives about 30 updates per second.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += (_, _) => Animate();
        // Ticks only while in the visual tree; detaching stops the timer.
        AttachedToVisualTree += (_, _) => _timer.Start();
        DetachedFromVisualTree += (_, _) => _timer.Stop();
    }

    private void Animate()
    {
        // Seconds since construction. At t = 0.35, lift = 3·sin(π/2) = 3, the full bob offset.
        var t = (Environment.TickCount64 - _t0) / 1000.0;
        // Glow: 0.28 .. 0.48 pulse over 2.5s.
        Glow.Opacity = 0.28 + 0.20 * (Math.Sin(t / 2.5 * 2 * Math.PI) + 1) / 2;
        // Bee: -3 .. 3 bob over 1.4s.
        var lift = Math.Sin(t / 1.4 * 2 * Math.PI) * 3;
        Bee.RenderTransform = new TranslateTransform(0, lift);
    }
}
