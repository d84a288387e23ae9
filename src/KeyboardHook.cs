using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace HidTester;

/// <summary>
/// Reads the keyboard through a low-level hook, so Win, Alt+Tab and the media keys can be captured.
/// Where the hook cannot be set, it reads the key messages that reach this program's windows instead.
/// </summary>
sealed class KeyboardHook(Stopwatch clock) : IMessageFilter, IDisposable
{
    public Func<bool> IsOurs = () => false;
    public Func<bool> Capture = () => false;
    public event Action<KeyEvent>? Key;

    private Native.LowLevelKeyboardProc? _proc;   // kept here so the collector leaves it alone while the hook is set
    private IntPtr _hook;
    private bool _filter;

    /// <summary>False when only the window's own key messages can be read.</summary>
    public bool Install()
    {
        try
        {
            _proc = OnHook;
            // Thread id 0 makes the hook global, so the module handle must be supplied.
            _hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, _proc, Marshal.GetHINSTANCE(typeof(KeyboardHook).Module), 0);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            _hook = IntPtr.Zero;
        }
        if (_hook != IntPtr.Zero) return true;
        // The filter sees only messages posted to this program, so keys pressed in other windows
        // are missed.
        Application.AddMessageFilter(this);
        _filter = true;
        return false;
    }

    private IntPtr OnHook(int code, IntPtr wParam, ref Native.KBDLLHOOKSTRUCT info)
    {
        // A negative code must go straight on. IsOurs leaves keys alone while another program has
        // focus.
        if (code >= 0 && IsOurs())
        {
            Key?.Invoke(new KeyEvent((int)info.vkCode, (int)info.scanCode, (info.flags & Native.LLKHF_EXTENDED) != 0,
                (info.flags & Native.LLKHF_UP) != 0, (info.flags & Native.LLKHF_INJECTED) != 0, clock.Elapsed.TotalMilliseconds));
            // Returning non-zero swallows the key so that neither Windows nor other programs act
            // on it, and only after the event was raised.
            if (Capture()) return (IntPtr)1;
        }
        return Native.CallNextHookEx(_hook, code, wParam, ref info);
    }

    public bool PreFilterMessage(ref Message m)
    {
        bool up = m.Msg is Native.WM_KEYUP or Native.WM_SYSKEYUP;
        if (!up && m.Msg is not (Native.WM_KEYDOWN or Native.WM_SYSKEYDOWN)) return false;
        long l = m.LParam.ToInt64();
        // lParam bits 16 to 23 hold the scan code and bit 24 the extended flag.
        int vk = (int)m.WParam.ToInt64(), scan = (int)(l >> 16) & 0xFF;
        bool ext = (l & (1 << 24)) != 0;
        // the window is told Shift, Ctrl or Alt; the drawing has a left and a right one
        vk = vk switch
        {
            0x10 => scan == 0x36 ? 0xA1 : 0xA0,
            0x11 => ext ? 0xA3 : 0xA2,
            0x12 => ext ? 0xA5 : 0xA4,
            _ => vk
        };
        // This path cannot tell injected keys apart, so it always reports false.
        Key?.Invoke(new KeyEvent(vk, scan, ext, up, false, clock.Elapsed.TotalMilliseconds));
        // True stops the message from being dispatched.
        return Capture();
    }

    public void Dispose()
    {
        if (_hook != IntPtr.Zero) Native.UnhookWindowsHookEx(_hook);
        if (_filter) Application.RemoveMessageFilter(this);
        // Clearing both makes a second Dispose do nothing.
        _hook = IntPtr.Zero;
        _filter = false;
    }
}
