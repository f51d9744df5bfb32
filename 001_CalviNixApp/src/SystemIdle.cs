using System;
using System.Runtime.InteropServices;

namespace CalviNix.App;

/// <summary>Seconds since the last keyboard/mouse input (Win32 GetLastInputInfo).</summary>
public static class SystemIdle
{
    /// <summary>User counts as "active" while idle ≤ this (~2 min).</summary>
    public const double ActiveThresholdSec = 120;

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        /// <summary>
        /// cbSize must be set to the struct size before the call, or GetLastInputInfo fails.
        /// </summary>
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    /// <summary>Idle = now - last input tick.</summary>
    public static double SecondsSinceLastInput()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // A failed call reports 0 seconds, so the user then counts as active.
        if (!GetLastInputInfo(ref info)) return 0;
        // The unchecked uint difference stays right when the millisecond tick counter wraps.
        // Example: last input at 2000 ms and now 5000 ms gives 3.0 seconds.
        return unchecked((uint)(Environment.TickCount - (int)info.dwTime)) / 1000.0;
    }

    /// <summary>Pure decision: active while idle ≤ <paramref name="threshold"/>.</summary>
    public static bool IsUserActive(double idleSeconds, double threshold = ActiveThresholdSec)
        => idleSeconds <= threshold;

    /// <summary>True while idle ≤ <paramref name="threshold"/>.</summary>
    public static bool IsUserActiveNow(double threshold = ActiveThresholdSec)
        => IsUserActive(SecondsSinceLastInput(), threshold);
}
