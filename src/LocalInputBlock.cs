using System.Runtime.InteropServices;

namespace FennoVo;

/// <summary>
/// Blocks physical keyboard and mouse input with global low-level hooks while letting injected
/// input through.
/// </summary>
internal sealed class LocalInputBlock : IDisposable
{
    private const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
    /// <summary>
    /// Delegates are held in fields so the collector cannot free them while Windows still calls
    /// them.
    /// </summary>
    private readonly InputHook keyboardCallback = FilterKeyboard;
    private readonly InputHook mouseCallback = FilterMouse;
    private IntPtr keyboard, mouse;

    private delegate IntPtr InputHook(int code, IntPtr message, IntPtr data);

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int type, InputHook callback, IntPtr module, uint thread);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr handle);
    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr handle, int code, IntPtr message, IntPtr data);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? name);

    public void Start()
    {
        if (keyboard != IntPtr.Zero && mouse != IntPtr.Zero) return;
        IntPtr module = GetModuleHandle(null);
        // Thread 0 makes the hooks global; the installing thread must pump messages for the
        // callbacks to run.
        keyboard = SetWindowsHookEx(WH_KEYBOARD_LL, keyboardCallback, module, 0);
        if (keyboard == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
        mouse = SetWindowsHookEx(WH_MOUSE_LL, mouseCallback, module, 0);
        if (mouse == IntPtr.Zero)
        {
            var error = new System.ComponentModel.Win32Exception();
            // Release undoes the keyboard hook so a failed Start leaves no half block.
            Release();
            throw error;
        }
    }

    private static IntPtr FilterKeyboard(int code, IntPtr message, IntPtr data) =>
        Filter(code, message, data, 8, 0x10);
    private static IntPtr FilterMouse(int code, IntPtr message, IntPtr data) =>
        Filter(code, message, data, 12, 1);
    /// <summary>
    /// Returning nonzero swallows the event. Negative codes, and events whose injected bit is set
    /// at the given flags offset, go on to the next hook.
    /// </summary>
    private static IntPtr Filter(int code, IntPtr message, IntPtr data, int flagsOffset, int injectedFlag) =>
        code >= 0 && (Marshal.ReadInt32(data, flagsOffset) & injectedFlag) == 0
            ? new IntPtr(1) : CallNextHookEx(IntPtr.Zero, code, message, data);

    public void Release()
    {
        if (mouse != IntPtr.Zero) { UnhookWindowsHookEx(mouse); mouse = IntPtr.Zero; }
        if (keyboard != IntPtr.Zero) { UnhookWindowsHookEx(keyboard); keyboard = IntPtr.Zero; }
    }
    public void Dispose() => Release();
}
