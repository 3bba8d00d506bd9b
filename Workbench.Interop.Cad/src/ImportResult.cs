namespace Workbench.Interop.Cad;

/// <summary>
/// The outcome of one <see cref="CadToIfc.Convert"/>: what was read, the issues met, and the IFC
/// written (null when none was).
/// </summary>
public sealed class ImportResult
{
    public string SourcePath { get; init; } = "";
    public int Entities { get; init; }
    public int Layers { get; init; }
    public int Blocks { get; init; }
    public List<string> Issues { get; } = new();
    public string? IfcPath { get; set; }
}
