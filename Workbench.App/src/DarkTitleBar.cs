using System.Runtime.InteropServices;

namespace Workbench.App;

// Paints the native title bar in the app's dark palette. DwmSetWindowAttribute is
// harmless where unsupported (older Windows leave the classic caption in place), and
// the P/Invoke is guarded so a missing dwmapi never breaks a dialog.
internal static class DarkTitleBar
{
    /// <summary>
    /// Value 1 turns the dark caption on; the colour attributes below take a COLORREF.
    /// </summary>
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_BORDER_COLOR = 34;   // Windows 11+
    private const int DWMWA_CAPTION_COLOR = 35;  // Windows 11+
    private const int DWMWA_TEXT_COLOR = 36;     // Windows 11+

    // Last results, so which attribute was refused (by this Windows build) is visible
    // instead of failing silently.
    public static int LastDarkHr, LastCaptionHr, LastBorderHr, LastTextHr;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(System.IntPtr hwnd, int attribute, ref int value, int size);
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmGetWindowAttribute(System.IntPtr hwnd, int attribute, out int value, int size);

    // Reads the caption colour Windows currently has for this window (BGR). Lets the workbench
    // assert the title bar is actually using this project's palette rather than trusting that
    // the write was accepted.
    public static int ReadCaptionColor(Form form)
    {
        try
        {
            // Returns -1 when the read fails or the call is unavailable; otherwise the COLORREF
            // value, e.g. 0x00302010 for R=0x10, G=0x20, B=0x30.
            return DwmGetWindowAttribute(form.Handle, DWMWA_CAPTION_COLOR, out var v, 4) == 0 ? v : -1;
        }
        catch (DllNotFoundException) { return -1; }
        catch (EntryPointNotFoundException) { return -1; }
    }

    public static int ExpectedCaptionColor => Rgb(MenuColors.Bar);

    // Whether Windows is rendering this window's title bar with the immersive dark treatment.
    public static bool IsDark(Form form)
    {
        try
        {
            // A successful read that returns 0 also counts as not dark.
            return DwmGetWindowAttribute(form.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, out var v, 4) == 0 && v == 1;
        }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// COLORREF byte order is 0x00BBGGRR; for example R=0x20, G=0x21, B=0x24 gives 0x242120.
    /// </summary>
    private static int Rgb(System.Drawing.Color c) => c.R | (c.G << 8) | (c.B << 16);

    // Call once the handle exists (OnHandleCreated or the Shown event).
    public static void Apply(Form? form)
    {
        // Reading Handle here would force handle creation, so the method returns early instead.
        if (form is null || !form.IsHandleCreated) return;
        var hwnd = form.Handle;
        try
        {
            int on = 1;
            // Set first so the dark caption applies even where the colour attributes that follow
            // are refused.
            LastDarkHr = DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, 4);
            var cap = Rgb(MenuColors.Bar);
            var txt = Rgb(MenuColors.Text);
            var border = Rgb(MenuColors.Border);
            // Each result is kept separately because one attribute can be refused while the others
            // are accepted.
            LastCaptionHr = DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref cap, 4);
            LastTextHr = DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref txt, 4);
            LastBorderHr = DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref border, 4);
        }
        catch (DllNotFoundException) { /* dwmapi always ships; guard anyway */ }
        catch (EntryPointNotFoundException) { /* very old Windows */ }
    }
}
