namespace Workbench.Piping.Isometric;

/// <summary>Drawing options for the isometric piping drawing.</summary>
public sealed class IsoOptions
{
    /// <summary>Screen-space orientation of the world axes.</summary>
    public IsoView View { get; init; }

    /// <summary>
    /// Schematic (true iso, runs of equal length, selectable orientation) or
    /// Proportional (world coordinates projected to screen).
    /// </summary>
    public IsoMode Mode { get; init; }

    /// <summary>Base length of a schematic run [mm].</summary>
    public double SchematicRunLength { get; init; } = 300.0;

    /// <summary>Symbol size as a fraction of the drawing scale (1:n).</summary>
    public double SymbolScale { get; init; } = 0.022;
}

/// <summary>
/// User overrides for the isometric drawing.
/// </summary>
public sealed class IsoOverrides
{
    /// <summary>
    /// Per-run length factors keyed by run key, compared ordinally; factors at or below 0.05 are
    /// ignored by the layout.
    /// </summary>
    public Dictionary<string, double> RunFactors { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Overrides the screen orientation.</summary>
    public IsoView? View { get; set; }
    /// <summary>Overrides the schematic/proportional mode.</summary>
    public IsoMode? Mode { get; set; }
    /// <summary>
    /// True when nothing overrides the options, so callers can skip applying overrides.
    /// </summary>
    public bool IsEmpty => View == null && Mode == null && RunFactors.Count == 0;
}
