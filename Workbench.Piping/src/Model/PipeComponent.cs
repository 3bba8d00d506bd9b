using System.Collections.Generic;
using System.Linq;

namespace Workbench.Piping.Model;

/// <summary>
/// One catalogue stock item. Lengths and diameters are in model units (mm).
/// </summary>
public sealed class PipeComponent
{
    /// <param name="id">The identifier of the stock item.</param>
    public PipeComponent(string id, PipeKind kind, string stockName)
    {
        Id = id;
        Kind = kind;
        StockName = stockName;
    }

    public string Id { get; }
    public PipeKind Kind { get; }
    /// <summary>The stock item's name, verbatim.</summary>
    public string StockName { get; }

    public string SpoolName { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, so HasPorts and AxisSegments can read Count directly.
    /// </summary>
    public IReadOnlyList<PipePort> Ports { get; init; } = global::System.Array.Empty<PipePort>();
    public IReadOnlyList<BendNode> BendNodes { get; init; } = global::System.Array.Empty<BendNode>();

    /// <summary>The raw named fields supplied for this stock.</summary>
    public IReadOnlyDictionary<string, string> Properties { get; init; } =
        new Dictionary<string, string>();

    // ---- Identity ----------------------------------------------------------
    /// <summary><c>PIPING-SPEC</c>.</summary>
    public string System { get; init; }
    /// <summary><c>SKEY</c>.</summary>
    public string Skey { get; init; }

    // ---- Physical ----------------------------------------------------------
    /// <summary>Nominal outer diameter.</summary>
    public double? OuterDiameterMm { get; init; }
    public double? OuterDiameter2Mm { get; init; }
    /// <summary>Wall thickness.</summary>
    public double? ThicknessMm { get; init; }
    /// <summary>Straight length.</summary>
    public double? LengthMm { get; init; }
    public double? WeightKg { get; init; }
    public Vec3? CenterOfGravity { get; init; }

    // ---- Geometry fallbacks ------------------------------------------------
    public double? RadiusMm { get; init; }
    /// <summary>A single local angle; the net angle subtracts the two end cutbacks
    /// — see <see cref="PipeGeometry.NetAngleDeg"/>.</summary>
    public double? AngleDeg { get; init; }
    public double? AngleADeg { get; init; }
    public double? AngleBDeg { get; init; }
    /// <summary>
    /// True when at least one port exists; AxisSegments needs two.
    /// </summary>
    public bool HasPorts => Ports.Count > 0;

    // ---- Identity, cross-reference -----------------------------------------
    /// <summary>The IFC entity label.</summary>
    public int IfcLabel { get; init; }

    /// <summary>The IFC GlobalId.</summary>
    public string IfcGlobalId { get; init; }

    /// <summary>For a pipe, bent pipe or elbow: the segments from the first port through each bend
    /// node to the second port. Empty for other kinds or with fewer than two ports.</summary>
    public IReadOnlyList<(Vec3 Point, Vec3 Next)> AxisSegments()
    {
        // Only pipes, bent pipes and elbows have an axis; every other kind yields no segments.
        if (Kind is not (PipeKind.Pipe or PipeKind.BentPipe or PipeKind.Elbow)) return global::System.Array.Empty<(Vec3, Vec3)>();
        // Both end ports are needed to anchor the axis; with fewer there is nothing to join.
        if (Ports.Count < 2) return global::System.Array.Empty<(Vec3, Vec3)>();

        // Order matters: port 0, then each bend node in list order, then port 1. With no bend
        // nodes this gives one straight segment from port 0 to port 1.
        var pts = new List<Vec3> { Ports[0].Point };
        pts.AddRange(BendNodes.Select(b => b.Point));
        pts.Add(Ports[1].Point);

        var segments = new List<(Vec3, Vec3)>();
        // N points give N - 1 consecutive segments, e.g. two ports and two bend nodes give three.
        for (int i = 0; i + 1 < pts.Count; i++)
            segments.Add((pts[i], pts[i + 1]));
        return segments;
    }

    /// <summary>
    /// Display text only, built from id, kind and stock name.
    /// </summary>
    public override string ToString() => $"{Id} [{Kind}] {StockName}";
}
