using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace CalviNix.Platform.Windows;

/// <summary>Registers the app as the handler of a URI scheme (calvinix://) for the current user.</summary>
public static class WindowsUriScheme
{
    /// <summary>
    /// Writes HKCU\Software\Classes\{scheme} with the running executable as the open command.
    /// Throws PlatformNotSupportedException off Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void Register(string scheme)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Реестр есть только в Windows");
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("Путь к программе неизвестен");
        using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{scheme}");
        key.SetValue("", $"URL:{scheme} Protocol");
        key.SetValue("URL Protocol", "");
        using var cmd = key.CreateSubKey(@"shell\open\command");
        cmd.SetValue("", $"\"{exe}\" \"%1\"");
    }
}

/// <summary>
/// The user32 calls the app makes: the foreground window, Ctrl+V through SendInput, and a
/// low-level keyboard hook for the dictation hotkey. Off Windows every call throws
/// DllNotFoundException; callers treat that as "not available here".
/// </summary>
public static class Win32
{
    public const int VK_CONTROL = 0x11;
    public const int VK_MENU = 0x12;
    public const int VK_V = 0x56;

    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_SYSKEYUP = 0x0105;
    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookExW(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    private static extern nint GetModuleHandleW(string? lpModuleName);

    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>INPUT with the keyboard member; the padding covers the larger mouse member.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public KEYBDINPUT ki;
        public long padding;
    }

    /// <summary>Process id of the foreground window's owner, or 0 when no window has focus.</summary>
    public static uint ForegroundProcessId()
    {
        var hwnd = GetForegroundWindow();
        if (hwnd == 0) return 0;
        GetWindowThreadProcessId(hwnd, out var pid);
        return pid;
    }

    /// <summary>Name of the process that owns the foreground window, for diagnostics.</summary>
    public static string ForegroundAppName(uint pid)
    {
        try { return Process.GetProcessById((int)pid).ProcessName; }
        catch (ArgumentException) { return ""; }
    }

    /// <summary>True while the modifier key is held.</summary>
    public static bool IsKeyDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>Types Ctrl+V into the foreground window.</summary>
    public static void SendCtrlV()
    {
        INPUT Key(int vk, bool up) => new()
        {
            type = INPUT_KEYBOARD,
            ki = new KEYBDINPUT { wVk = (ushort)vk, dwFlags = up ? KEYEVENTF_KEYUP : 0 },
        };
        var inputs = new[] { Key(VK_CONTROL, false), Key(VK_V, false), Key(VK_V, true), Key(VK_CONTROL, true) };
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) != inputs.Length)
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Installs a low-level keyboard hook on the calling (UI) thread. The handler gets the virtual
    /// key and whether it went down, and returns true to swallow the key. Dispose removes the hook.
    /// </summary>
    public static IDisposable InstallKeyboardHook(Func<int, bool, bool> handler)
    {
        var hook = new KeyboardHook(handler);
        hook.Handle = SetWindowsHookExW(WH_KEYBOARD_LL, hook.Proc, GetModuleHandleW(null), 0);
        if (hook.Handle == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        return hook;
    }

    private sealed class KeyboardHook : IDisposable
    {
        private readonly Func<int, bool, bool> _handler;

        public KeyboardHook(Func<int, bool, bool> handler)
        {
            _handler = handler;
            // Kept in a field so the delegate outlives the native hook that calls it.
            Proc = Callback;
        }

        public nint Handle { get; set; }
        public LowLevelKeyboardProc Proc { get; }

        private nint Callback(int nCode, nint wParam, nint lParam)
        {
            if (nCode >= 0)
            {
                var msg = (int)wParam;
                var vk = (int)Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam).vkCode;
                bool? down = msg is WM_KEYDOWN or WM_SYSKEYDOWN ? true : msg is WM_KEYUP or WM_SYSKEYUP ? false : null;
                if (down is { } d && _handler(vk, d)) return 1;
            }
            return CallNextHookEx(Handle, nCode, wParam, lParam);
        }

        public void Dispose()
        {
            if (Handle != 0) UnhookWindowsHookEx(Handle);
            Handle = 0;
        }
    }
}
