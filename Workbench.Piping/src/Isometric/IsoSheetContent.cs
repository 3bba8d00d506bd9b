#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Workbench.Drawing;
using Workbench.Drawing.Sheets;
using Workbench.Piping.Model;
using Workbench.Piping.Reading;
using Workbench.Piping.Spools;

namespace Workbench.Piping.Isometric {

/// <summary>
/// Assembles the sheet drawing of an isometric spool package.
/// </summary>
public static partial class IsoSheetContent
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Assemble the sheet content of a spool package: whatever is switched off (balloons, weld
    /// numbers, dimensions, end positions, slopes) is not built at all.
    /// Free end labels describe their position through the ship grid, relative to
    /// <paramref name="references"/> when it is given.</summary>
    public static SheetContent Build(SpoolSummary spool, IsoResult drawing, SheetProject project,
                                     bool toScale = false, FitLock fit = null,
                                     View3D picture = null,
                                     bool balloons = true, bool weldNumbers = true,
                                     bool dimensions = true, bool endPositions = false,
                                     ShipGrid grid = null, ShipReferences references = null,
                                     bool slopes = true)
    {
        var fields = Fields(spool, project);
        // Only the first letter of the view's name is shown on the sheet.
        fields["view"] = "Direction: " + drawing.View.ToString()[0];
        var c = new SheetContent
        {
            Drawing = drawing.Sheet,
            ToScale = toScale,
            Lock = fit,
            Picture = picture,
            Axes = Axes(drawing.View),
            Bom = Bom(spool),
            WeldLayer = weldNumbers ? IsoLayers.Welds : null,
            Slopes = slopes ? SlopeTriangles(drawing).Select(x => x.Item1).ToList()
                            : Array.Empty<SlopeTriangle>(),
            EndLabels = endPositions
                ? drawing.Nodes.Where(n => n.Kind == IsoNodeKind.Free)
                                    .Select(n => new EndLabelItem(
                                        n.P, (grid ?? ShipGrid.None).Describe(n.Position, references), "end:" + n.Key)).ToList()
                : Array.Empty<EndLabelItem>(),
            Dimensions = dimensions
                ? drawing.Runs.Where(r => r.Length >= 1)
                              .Select(r => new DimensionItem(r.PA, r.PB,
                                  Math.Round(r.Length).ToString("0", Inv), r.Across, false, "run:" + r.Key))
                .Concat(slopes ? SlopeTriangles(drawing).SelectMany(x => x.Item2) : Enumerable.Empty<DimensionItem>())
                .Concat(SleeveDimensions(drawing))
                .Concat(drawing.Reducers.Where(r => r.ReferencePoint.HasValue && r.NearEnd.HasValue && r.Across.HasValue
                    && r.ReferenceMm >= 1).Select(r => new DimensionItem(r.ReferencePoint.Value, r.NearEnd.Value,
                        Math.Round(r.ReferenceMm).ToString("0", Inv), r.Across.Value, false, "reducer:" + r.PartId)))
                .Concat(drawing.Flanges.Select(f => new DimensionItem(f.Inner, f.Outer,
                    f.GapMm.ToString("0.#", Inv), f.Across, true, "flange:" + f.PartId))).ToList()
                : Array.Empty<DimensionItem>(),
            Balloons = balloons
                ? BomItems(spool).SelectMany(x => x.Item2.All(p => p.Kind is PipeKind.Other or PipeKind.Sleeve)
                    ? (IEnumerable<BalloonItem>)new[] { new BalloonItem(x.Item1.Item,
                        x.Item2.Select(p => p.Id).ToList()) }
                    : x.Item2.Select(p => new BalloonItem(x.Item1.Item, new[] { p.Id }))).ToList()
                : Array.Empty<BalloonItem>(),
            ReducerLabels = dimensions
                ? drawing.Reducers.Where(r => r.Sizes != null).Select(r => new EndLabelItem(r.Centre,
                    r.Flat == null ? new[] { r.Sizes } : new[] { r.Sizes, r.Flat }, "reducer-text:" + r.PartId)).ToList()
                : Array.Empty<EndLabelItem>(),
            WeldOrder = drawing.Welds.Select(w => w.P).ToList(),
            SleeveNote = project.SleeveNote,
            SleeveTargets = drawing.Sleeves.Select(s => Pt.Lerp(s.A, s.B, 0.5)).ToList(),
        };
        // The computed fields are copied in last, so they replace any of the same key already on
        // the content.
        return c.With(fields);
    }

    private static SheetContent With(this SheetContent c, Dictionary<string, string> fields)
    {
        foreach (var (k, v) in fields)
        {
            c.Fields[k] = v;
        }
        return c;
    }
    /// <summary>Package-level sheet fields — project data included.</summary>
    public static Dictionary<string, string> Fields(SpoolSummary spool, SheetProject p)
    {
        // The last part with a non-empty system name wins; parts without one are skipped, and none
        // gives an empty title.
        var system = spool.Parts.Select(SystemName).LastOrDefault(s => s.Length > 0) ?? "";
        // The most frequent non-empty finish wins; on a tie, the group met first among the parts
        // is kept.
        var finish = spool.Parts.Select(Finishes).Where(f => f.Length > 0).GroupBy(f => f).OrderByDescending(g => g.Count())
            .FirstOrDefault()?.Key ?? "";
        // Weight: each part scaled by 1000 and rounded to 2 decimals, summed, then scaled back and rounded to 2 decimals.
        var weightKg = spool.Parts.Sum(x => Math.Round((decimal)((x.WeightKg ?? 0) * 1000), 2));
        // Keys match regardless of case, so an extra field "Title" replaces "title".
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["spool"] = spool.DisplayName,
            ["title"] = system,
            ["weight"] = (Math.Round(weightKg / 1000m, 2, MidpointRounding.AwayFromZero)).ToString("F2", Inv),
            ["cg"] = spool.CenterOfGravity is Vec3 cg ? $"{cg.X:F0}, {cg.Y:F0}, {cg.Z:F0}" : "",
            ["finishes"] = finish,
            ["project"] = p.Project,
            ["client"] = p.Client,
            ["owner"] = p.Owner,
            ["project_no"] = p.ProjectNumber,
            ["yard_no"] = p.YardNumber,
            ["revision"] = p.Revision,
            ["date"] = p.Date,
            ["drawn"] = p.Drawn,
            ["checked"] = p.Checked,
            ["approved"] = p.Approved,
            ["company"] = p.Company,
            ["spec"] = p.Spec
        };
        // Size: the nominal sizes of all parts' ports (biggest first), at most three.
        var sizes = spool.Parts.SelectMany(x => x.Ports).Select(x => x.NominalMm).Where(x => x.HasValue && x > 0).Select(x => x!.Value)
            .Distinct().OrderByDescending(x => x).ToList();
        // With no known port sizes the "size" field is not set at all, so an extra field or the
        // sheet's own value stays.
        if (sizes.Count > 0)
        {
            // Three sizes 150, 100 and 50 give "DN150 / DN100 / DN50"; a fourth is dropped.
            fields["size"] = string.Join(" / ", sizes.Take(3).Select(x => "DN" + x.ToString("0.#", Inv)));
        }
        // The project's extra fields override the ones above.
        foreach (var (k, v) in p.Extra)
        {
            fields[k] = v;
        }
        return fields;
    }
    /// <summary>Slope triangles of the runs that are not parallel to an axis: one in plan (legs along X and Y)
    /// when the run has offsets along both X and Y, and a vertical one (legs in plan and along Z) when the
    /// run rises with some plan offset.
    /// Each comes with its leg dimensions, placed on the drawing through the view the projection used.</summary>
    public static List<(SlopeTriangle, List<DimensionItem>)> SlopeTriangles(IsoResult drawing)
    {
        var result = new List<(SlopeTriangle, List<DimensionItem>)>();
        foreach (var run in drawing.Runs)
        {
            // Offsets are absolute, so the legs are labelled with magnitudes whichever way the run
            // points.
            var dx = Math.Abs(run.PointB.X - run.PointA.X);
            var dy = Math.Abs(run.PointB.Y - run.PointA.Y);
            var dz = Math.Abs(run.PointB.Z - run.PointA.Z);
            // Plan triangle: offsets along both X and Y. Vertical triangle: a rise plus some plan offset.
            var diagonal = Math.Sqrt(dx * dx + dy * dy);
            // Both plan offsets must exceed 1 mm; a run nearly along one axis gets no plan
            // triangle.
            var horizontal = dx > 1 && dy > 1;
            // A rise of at least 1 mm with almost no plan offset is a plain vertical run and gets
            // no triangle.
            var vertical = dz >= 1 && diagonal > 1e-2;
            if (!horizontal && !vertical)
            {
                continue;
            }
            double scale;
            List<DimensionItem> legs;
            // Projection is taken without scale; Put rescales it so the corners land on the run's
            // drawn ends.
            var rawA = IsoProjection.Project(run.PointA, drawing.View);
            // Maps a model point onto the drawing, relative to the run's start at the drawing's scale.
            Pt Put(Vec3 v) => run.PA + (IsoProjection.Project(v, drawing.View) - rawA) * scale;
            // A dimension along one leg, offset perpendicular to it.
            void Leg(Pt x, Pt y, string label, double value)
            {
                var u = (y - x).Normalized();
                legs.Add(new DimensionItem(x, y, label + Math.Round(value).ToString("0", Inv), u.Perpendicular(), false, null));
            }
            var b = IsoProjection.Project(run.PointB, drawing.View);
            // The model span after projection and the drawn span give the drawing scale. Example:
            // 500 projected units drawn as 100 gives a scale of 0.2.
            var spanV = rawA.DistanceTo(b);
            var spanD = run.PA.DistanceTo(run.PB);
            // A run seen end-on, or drawn with no length, would divide by zero, so it is skipped.
            if (spanV < 1e-6 || spanD < 1e-6)
            {
                continue;
            }
            scale = spanD / spanV;
            // The plan corner keeps A's Y and Z and takes B's X, so the legs run X first, then Y.
            var planCorner = horizontal ? Put(new Vec3(run.PointB.X, run.PointA.Y, run.PointA.Z)) : (Pt?)null;
            // The vertical corner is B's plan position at A's height, so the legs run in plan
            // first, then up.
            var elevCorner = vertical ? Put(new Vec3(run.PointB.X, run.PointB.Y, run.PointA.Z)) : (Pt?)null;
            // Legs must exist before Leg is called; the local function writes into this list.
            legs = new List<DimensionItem>();
            if (planCorner is Pt ground)
            {
                Leg(run.PA, ground, "Δx=", dx);
                Leg(ground, run.PB, "Δy=", dy);
            }
            if (elevCorner is Pt pipe)
            {
                // This is the signed plan distance again, equal to the diagonal above.
                Leg(run.PA, pipe, "Δxy=", Math.Sqrt(Math.Pow(run.PointB.X - run.PointA.X, 2) + Math.Pow(run.PointB.Y - run.PointA.Y, 2)));
                Leg(pipe, run.PB, "Δz=", dz);
            }
            result.Add((new SlopeTriangle(run.PA, run.PB, planCorner, elevCorner), legs));
        }
        return result;
    }

}
}
