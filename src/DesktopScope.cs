/*
 * When ServiceAgent.Enabled is set, EnterActive remembers the calling thread's desktop, opens the
 * current input desktop and moves the thread onto it. Dispose moves the thread back and closes the
 * opened handle. When the flag is off, the scope holds no handle and Dispose does nothing. Both
 * calls must run on the same thread, normally through a using block. SecureAttentionPolicy reads
 * the SoftwareSASGeneration policy value and accepts only 1 or 3.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
namespace FennoVo;

/// <summary>
/// Quando o agente roda como serviço, associa a thread ao desktop de entrada
/// ativo e restaura o desktop anterior ao ser descartado.
/// </summary>
sealed class DesktopScope : IDisposable
{
    [DllImport("user32.dll", SetLastError = true)]
    static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true)] static extern bool SetThreadDesktop(nint desktop);
    [DllImport("user32.dll", SetLastError = true)] static extern bool CloseDesktop(nint desktop);
    [DllImport("user32.dll", SetLastError = true)] static extern nint GetThreadDesktop(uint thread);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    nint previous, current;
    DesktopScope() { }
    public static DesktopScope EnterActive()
    {
        var scope = new DesktopScope();
        if (!ServiceAgent.Enabled) return scope;
        // This is captured before switching so that Dispose can put the thread back. Dispose never
        // closes this handle; it closes only the opened one.
        scope.previous = GetThreadDesktop(GetCurrentThreadId());
        scope.current = OpenInputDesktop(0, false, 0x1FF);
        if (scope.current == 0) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Não foi possível acessar o desktop ativo.");
        // The error code is read before CloseDesktop because that call can overwrite the last
        // Win32 error. The opened handle is released so that a failed switch leaves nothing open.
        if (!SetThreadDesktop(scope.current)) { int error = Marshal.GetLastWin32Error(); CloseDesktop(scope.current); scope.current = 0; throw new System.ComponentModel.Win32Exception(error, "Não foi possível selecionar o desktop ativo no agente autorizado."); }
        return scope;
    }
    public void Dispose()
    {
        // The field is cleared before any work, so a second Dispose is a no-op even if the first
        // one threw.
        var closing = current; current = 0;
        if (closing != 0)
        {
            bool restored = SetThreadDesktop(previous);
            // The error is saved right after the restore attempt. The opened desktop is closed
            // whether or not the restore succeeded, and only then is the failure reported.
            int error = Marshal.GetLastWin32Error();
            CloseDesktop(closing);
            if (!restored) throw new System.ComponentModel.Win32Exception(error, "Não foi possível restaurar o desktop da thread.");
        }
    }
}

static class SecureAttentionPolicy
{
    // SoftwareSASGeneration 1 = apenas serviços; 3 = aplicações e serviços.
    public static bool AllowsService()
    {
        // A missing value yields the default 0, and a missing key yields null. Anything that is
        // not a DWORD equal to 1 or 3 is rejected.
        var value = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "SoftwareSASGeneration", 0);
        return value is int allowed && (allowed == 1 || allowed == 3);
    }
}
