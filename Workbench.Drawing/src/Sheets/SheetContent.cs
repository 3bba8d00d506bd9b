using System.Collections.Generic;
using System.Linq;

namespace Workbench.Drawing.Sheets;

/// <summary>
/// One bill-of-materials row, with optional size, length and weight columns.
/// </summary>
public sealed record BomRow(
    string Item, string Description, string Qty,
    string Size = "", string Length = "", string Weight = "");

/// <summary>
/// One direction of the study's axis gizmo.
/// </summary>
public sealed record GizmoAxis(Pt Direction);

/// <summary>
/// Tags lists the identifiers a single callout gathers under one item number.
/// </summary>
public sealed record BalloonItem(string Item, IReadOnlyList<string> Tags);

/// <summary>
/// The FIT scale and the correspondence between the model and the sheet.
/// <see cref="Scale"/> is the drawing's scale factor; <see cref="From"/> is the model point that
/// lands on <see cref="To"/> on the sheet.
/// </summary>
public sealed record FitLock(double Scale, Pt From, Pt To);

/// <summary>
/// A rendered 3-D picture placed on the sheet, with its encoded image data and the corner it
/// goes into.
/// </summary>
public sealed record View3D(
    byte[] Data, string MediaType, int PixelWidth, int PixelHeight,
    Corner Corner = Corner.TopRight, double Width = 0);

/// <summary>The same composition, resolved against a concrete title block.</summary>
public sealed class SheetContent
{
    public IsoSheet Drawing { get; init; }

    /// <summary>
    /// Field names match without regard to case, so "Title" and "TITLE" share one entry, and the
    /// later write replaces the earlier value.
    /// </summary>
    public Dictionary<string, string> Fields { get; } = new(System.StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<BomRow> Bom { get; init; } = System.Array.Empty<BomRow>();

    public IReadOnlyList<BalloonItem> Balloons { get; init; } = System.Array.Empty<BalloonItem>();

    public string SleeveNote { get; init; } = "";

    public IReadOnlyList<Pt> WeldOrder { get; init; } = System.Array.Empty<Pt>();

    /// <summary>
    /// The offset maps can be swapped after construction, unlike the init-only lists, so a caller
    /// may replace a whole map on an existing instance.
    /// </summary>
    public IReadOnlyDictionary<string, Pt> BalloonOffsets { get; set; } = new Dictionary<string, Pt>();

    /// <summary>Moved dimension STRINGS, keyed by "{tag}|{chain}|{end}" (plan/section).</summary>
    public IReadOnlyDictionary<string, Pt> DimensionOffsets { get; set; } = new Dictionary<string, Pt>();

    /// <summary>Moved callout LABELS (stair run/total, wall runs), keyed by "{tag}|{role}".</summary>
    public IReadOnlyDictionary<string, Pt> LabelOffsets { get; set; } = new Dictionary<string, Pt>();

    /// <summary>Joints that take a sleeve.</summary>
    public IReadOnlyList<Pt> SleeveTargets { get; init; } = System.Array.Empty<Pt>();

    /// <summary>
    /// The slope-indicator triangles drawn on the sheet.
    /// </summary>
    public IReadOnlyList<SlopeTriangle> Slopes { get; init; } = System.Array.Empty<SlopeTriangle>();

    /// <summary>Labels at EXPLICIT positions.</summary>
    public IReadOnlyList<EndLabelItem> EndLabels { get; init; } = System.Array.Empty<EndLabelItem>();

    /// <summary>
    /// The reducer strips' size labels.
    /// </summary>
    public IReadOnlyList<EndLabelItem> ReducerLabels { get; init; } = System.Array.Empty<EndLabelItem>();

    /// <summary>Dimensioned spans for the title page's layout thumbnail.</summary>
    public IReadOnlyList<DimensionItem> Dimensions { get; init; } = System.Array.Empty<DimensionItem>();

    /// <summary>Directions for the study's axis gizmo.</summary>
    public IReadOnlyList<GizmoAxis> Axes { get; init; } = System.Array.Empty<GizmoAxis>();

    public bool ToScale { get; init; }

    /// <summary>
    /// The lock holds the scale and the model-to-sheet correspondence. Its From and To match the
    /// DrawingFrom and DrawingTo a composed sheet reports.
    /// </summary>
    public FitLock Lock { get; init; }

    /// <summary>Which layer carries the weld geometry.</summary>
    public string WeldLayer { get; init; }

    /// <summary>
    /// A null picture means there is no 3-D on the sheet, and the composed sheet then reports a
    /// null PictureBox.
    /// </summary>
    public View3D Picture { get; init; }

    /// <summary>
    /// Where the shared drawing's points sit inside the side 3-D.
    /// </summary>
    public Pt DrawingOffset { get; set; }
}
