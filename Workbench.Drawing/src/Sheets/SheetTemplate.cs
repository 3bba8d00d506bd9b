namespace Workbench.Drawing.Sheets;

/// <summary>
/// A gizmo spot: the point where the gizmo sits and the length of its arms.
/// </summary>
public sealed record GizmoSpot(Pt Origin, double Length);

/// <summary>A sheet layout: border, field slots, BOM table, gizmo and axis labels.</summary>
public sealed class SheetTemplate
{
    public SheetTemplate(string name, string description, double width, double height,
        IsoSheet graphics, Box drawingArea, IReadOnlyList<FieldDef> fields,
        BomTable bom, GizmoSpot gizmo, string[] axisLabels)
    {
        // Arguments are stored exactly as passed, with no null or range checks, so a zero or
        // negative size is accepted.
        Name = name; Description = description; Width = width; Height = height;
        Graphics = graphics; DrawingArea = drawingArea; Fields = fields;
        // AxisLabels keeps the caller's own array, so later writes to it show through here; its
        // length is not checked.
        Bom = bom; Gizmo = gizmo; AxisLabels = axisLabels;
    }

    public string Name { get; }
    public string Description { get; }
    public double Width { get; }
    public double Height { get; }
    public IsoSheet Graphics { get; }

    /// <summary>The usable rectangle inside the border.</summary>
    public Box DrawingArea { get; }
    /// <summary>
    /// This is the same list instance that was passed in.
    /// </summary>
    public IReadOnlyList<FieldDef> Fields { get; }
    public BomTable Bom { get; }
    public GizmoSpot Gizmo { get; }

    /// <summary>The gizmo's axis labels.</summary>
    public string[] AxisLabels { get; }
}

/// <summary>An imported template holding the mapping notes.</summary>
public sealed record ImportedTemplate(SheetTemplate Template, IReadOnlyList<string> Notes);
