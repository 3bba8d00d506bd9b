using System.Runtime.InteropServices;

namespace Workbench.App;

internal static class Native
{
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>Asks Windows to bring the window to the front; where there is no user32 (Mono), Activate has done what can be done.</summary>
    public static void BringToForeground(nint hWnd)
    {
        try { SetForegroundWindow(hWnd); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
