namespace Workbench.Piping.PcfImport;

/// <summary>Outside diameters for nominal pipe sizes.</summary>
public static class PipeSizes
{
    /// <summary>Nominal size (mm) and outside diameter (mm).</summary>
    static readonly (double Size, double Od)[] Table =
    {
        (6, 10.2), (8, 13.7), (10, 17.2), (15, 21.3), (20, 26.9), (25, 33.7),
        (32, 42.4), (40, 48.3), (50, 60.3), (65, 76.1), (80, 88.9), (90, 101.6),
        (100, 114.3), (125, 139.7), (150, 168.3), (200, 219.1), (250, 273.0),
        (300, 323.9), (350, 355.6), (400, 406.4), (450, 457.0), (500, 508.0),
        (600, 610.0), (700, 711.0), (800, 813.0)
    };

    /// <summary>
    /// The outside diameter of a nominal size and whether the size is a standard
    /// one. A size off this table is returned as it is.
    /// </summary>
    public static double OuterDiameterMm(double size, out bool standard)
    {
        foreach (var (s, od) in Table)
            if (Math.Abs(s - size) < 0.05) { standard = true; return od; }
        // A size off the table, say 110, is returned as 110 with standard false, so the caller can
        // treat it as the diameter itself.
        standard = false;
        return size;
    }
}
