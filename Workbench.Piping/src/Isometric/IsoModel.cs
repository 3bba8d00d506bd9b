namespace Workbench.Piping.Isometric;

/// <summary>The four views an isometric sheet can be drawn from.</summary>
public enum IsoView { North, South, East, West }

/// <summary>How pipe lengths are carried onto the sheet.</summary>
public enum IsoMode { Proportional, Schematic }

/// <summary>What kind of node of the drawing a point is.</summary>
public enum IsoNodeKind
{
    /// <summary>
    /// A point where the line neither turns nor branches.
    /// </summary>
    Free,
    Elbow,
    Bend,
    Tee,
    Tap
}
