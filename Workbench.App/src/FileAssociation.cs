using Microsoft.Win32;

namespace Workbench.App;

// Registers this app as an opener for a file extension, per-user (HKEY_CURRENT_USER),
// so Windows offers it as "Open with" — Talledex Workbench first — and a plain
// double-click can open these files directly.
//
// All methods take the classes root explicitly so they can be exercised against a
// scratch registry key instead of the real one.
internal static class FileAssociation
{
    public const string DefaultClassesPath = @"Software\Classes";

    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);
    private const int SHCNE_ASSOCCHANGED = 0x08000000;

    /// <summary>
    /// %1 is quoted so paths that contain spaces arrive as one argument.
    /// </summary>
    private static string Command(string exePath) => $"\"{exePath}\" \"%1\"";

    // True only when both the extension default AND this ProgId's open command point at us.
    // Checking just one would report "associated" while another handler still wins.
    public static bool IsAssociated(string ext, string progId, string exePath,
        string classesPath = DefaultClassesPath)
    {
        // The extension key is checked first; if it names another ProgId the command is never
        // read.
        using (var k = Registry.CurrentUser.OpenSubKey(classesPath + "\\" + ext))
            if (k is null || k.GetValue("") as string != progId) return false;
        using var cmd = Registry.CurrentUser.OpenSubKey(classesPath + "\\" + progId + "\\shell\\open\\command");
        var value = cmd?.GetValue("") as string;
        // Compared ignoring case, because Windows paths are case-insensitive and the stored path
        // may differ only in case.
        return value is not null && string.Equals(value, Command(exePath), StringComparison.OrdinalIgnoreCase);
    }

    // What currently opens this extension, for the confirmation prompt. Reads the merged
    // classes root, which is what a double-click uses. Returns null when this app already wins.
    public static string? CurrentHandler(string ext, string ourProgId)
    {
        // The merged HKCR view combines user and machine settings, with user entries taking
        // priority.
        using var k = Registry.ClassesRoot.OpenSubKey(ext);
        var current = k?.GetValue("") as string;
        // An empty or missing default value means nothing is registered, and null is returned just
        // as when this app wins.
        if (string.IsNullOrEmpty(current) || current == ourProgId) return null;
        string? name = null, command = null;
        using (var h = Registry.ClassesRoot.OpenSubKey(current)) name = h?.GetValue("") as string;
        using (var c = Registry.ClassesRoot.OpenSubKey(current + "\\shell\\open\\command"))
            command = c?.GetValue("") as string;
        var label = string.IsNullOrEmpty(name) ? current : name;
        // For example "Some Viewer  ("C:\x.exe" "%1")"; the ProgId itself is used when it has no
        // display name.
        return string.IsNullOrEmpty(command) ? label : $"{label}  ({command})";
    }

    // Claims the extension. HKCU wins over the machine's choice for this user, and writing a
    // user-scoped OpenWithProgids entry is the sanctioned way to "make available" a type
    // without seizing it (the Windows 10+ default-handler flow).
    public static void Associate(string ext, string progId, string description, string exePath,
        string classesPath = DefaultClassesPath)
    {
        using (var k = Registry.CurrentUser.CreateSubKey(classesPath + "\\" + ext))
        {
            // Overwrites any existing default for this user; Remove later deletes the key only if
            // it still names this ProgId.
            k.SetValue("", progId);
            using var owp = k.CreateSubKey("OpenWithProgids");
            // A zero-length value of kind None is enough for the shell to read this as an Open
            // With listing.
            owp.SetValue(progId, System.Array.Empty<byte>(), RegistryValueKind.None);
        }
        using (var p = Registry.CurrentUser.CreateSubKey(classesPath + "\\" + progId))
        {
            p.SetValue("", description);
            // ",0" selects the first icon resource inside the executable.
            using (var icon = p.CreateSubKey("DefaultIcon")) icon.SetValue("", $"\"{exePath}\",0");
            using var cmd = p.CreateSubKey(@"shell\open\command");
            cmd.SetValue("", Command(exePath));
        }
        // Sent after all writes so Explorer refreshes icons and handlers using the finished
        // registration.
        NotifyShell(classesPath);
    }

    // Undoes [Associate]. Only clears the extension's default if it still points at us, and
    // takes out only our own Open With listing — never stomp on another app's registration.
    public static void Remove(string ext, string progId, string classesPath = DefaultClassesPath)
    {
        using (var k = Registry.CurrentUser.OpenSubKey(classesPath + "\\" + ext, writable: true))
            if (k is not null)
            {
                if ((k.GetValue("") as string) == progId) k.DeleteValue("", throwOnMissingValue: false);
                using var owp = k.OpenSubKey("OpenWithProgids", writable: true);
                owp?.DeleteValue(progId, throwOnMissingValue: false);
            }
        // The ProgId tree is deleted unconditionally; missing keys are tolerated, so calling this
        // twice is harmless.
        Registry.CurrentUser.DeleteSubKeyTree(classesPath + "\\" + progId, throwOnMissingSubKey: false);
        NotifyShell(classesPath);
    }

    // Only the real Classes root is broadcast; an isolated test needs no shell refresh.
    private static void NotifyShell(string classesPath)
    {
        // Plain string comparison, so the broadcast only happens for the exact default path.
        if (classesPath == DefaultClassesPath)
            SHChangeNotify(SHCNE_ASSOCCHANGED, 0, System.IntPtr.Zero, System.IntPtr.Zero);
    }
}
