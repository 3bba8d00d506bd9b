using System.Reflection;
using Workbench.Core.Licensing;

namespace Workbench.App;

// Builds the shell's licence manager. The key ring and build date come from the
// executable itself, so a single distributable file carries everything the check needs.
internal static class AppLicence
{
    // The build's date, used as "today" to decide whether you were entitled to a release.
    // Recorded in the manifest by the build script; falls back to today's UTC date.
    public static DateTime BuildDate
    {
        get
        {
            // Only the first BuildDate metadata entry counts if several are present.
            var raw = typeof(AppLicence).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Where(a => a.Key == "BuildDate").Select(a => a.Value).FirstOrDefault();
            // Exact invariant parsing means a value such as 2024-3-5 is rejected and the fallback
            // date is used.
            if (!DateTime.TryParseExact(raw, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                return DateTime.UtcNow.Date;
            return d;
        }
    }

    public static LicenseManager CreateDefault()
    {
        var machine = MachineId.Current();
        // The final null argument is passed as is; its meaning is defined by LicenseManager.
        return new LicenseManager(
            LicenseKeyRing.Embedded,
            LicenseManager.DefaultLicensePath,
            machine,
            DateOnly.FromDateTime(BuildDate),
            null);
    }
}
