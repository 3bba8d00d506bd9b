/*
 * Holds a read CAD model as plain containers: points, indexed triangle meshes, polylines,
 * per-entity geometry, and block instances grouping member entities. ImportedModel collects
 * layers, loose entities, block instances and warnings, and derives its entity total from them.
 */
namespace Workbench.Interop.Cad;

public readonly record struct ImportedPoint(double X, double Y, double Z);

public sealed class ImportedMesh
{
    public List<ImportedPoint> Vertices { get; } = new();
    /// <summary>
    /// Each index is a position in this same mesh's Vertices list.
    /// </summary>
    public List<(int A, int B, int C)> Triangles { get; } = new();
}

public sealed class ImportedPolyline
{
    public List<ImportedPoint> Points { get; } = new();
    public bool Closed { get; set; }
}

public sealed class ImportedGeometry
{
    public List<ImportedMesh> Meshes { get; } = new();
    public List<ImportedPolyline> Polylines { get; } = new();

    /// <summary>
    /// A mesh or polyline with no points still makes this false.
    /// </summary>
    public bool IsEmpty => Meshes.Count == 0 && Polylines.Count == 0;
}

/// <summary>
/// One loaded entity with its geometry and attributes.
/// </summary>
public sealed class ImportedEntity
{
    public string Name { get; init; } = "";
    public string Kind { get; init; } = "";
    public string? Layer { get; init; }
    public ImportedGeometry Geometry { get; init; } = new();
    public IReadOnlyList<(string Name, string Value)> Attributes { get; set; } = Array.Empty<(string, string)>();
}

public sealed class ImportedBlockInstance
{
    public string Name { get; init; } = "";
    public string BlockName { get; init; } = "";
    public string? Layer { get; init; }
    public List<ImportedEntity> Members { get; } = new();
    public IReadOnlyList<(string Name, string Value)> Attributes { get; init; } = Array.Empty<(string, string)>();
}

public sealed class ImportedModel
{
    public List<string> Layers { get; } = new();
    public List<ImportedEntity> LooseEntities { get; } = new();
    public List<ImportedBlockInstance> BlockInstances { get; } = new();
    public List<string> Warnings { get; } = new();

    /// <summary>
    /// Block instances themselves are not counted, only their members: 3 loose entities plus blocks
    /// of 4 and 5 members give 12.
    /// </summary>
    public int EntityCount => LooseEntities.Count + BlockInstances.Sum(b => b.Members.Count);
}
