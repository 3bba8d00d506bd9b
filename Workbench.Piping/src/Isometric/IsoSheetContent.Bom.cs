#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using Workbench.Drawing;
using Workbench.Drawing.Sheets;
using Workbench.Piping.Model;
using Workbench.Piping.Reading;
using Workbench.Piping.Spools;

namespace Workbench.Piping.Isometric;

public static partial class IsoSheetContent
{
    /// <summary>Flange description: stock name and thickness.</summary>
    public static string FlangeDescription(string stockName, double thicknessMm) => $"{stockName} x {thicknessMm.ToString("0", Inv)} mm";
    /// <summary>The BoM rows: one per group of equal stock name and cut length — the same parts the balloons
    /// point at — with weight totals and the flange and reducer descriptions.</summary>
    public static List<BomRow> Bom(SpoolSummary spool) => BomItems(spool).Select(x => x.Item1).ToList();
    /// <summary>The BoM rows together with the parts each balloon points at — a
    /// support collapses into ONE balloon for its whole group.</summary>
    public static List<(BomRow, IReadOnlyList<PipeComponent>)> BomItems(SpoolSummary spool)
    {
        // Parts of kind Other never appear in the BoM or get balloons. Grouping is by stock name
        // and rounded cut length, so two pipes of the same stock that differ by under half a
        // millimetre share a row.
        var groups = spool.Parts.Where(c => c.Kind != PipeKind.Other)
            .GroupBy(c => (c.StockName, CutLength(c)))
            .OrderBy(g => g.First().Kind is PipeKind.Pipe or PipeKind.BentPipe ? 0 : 1)
            .ThenBy(g => g.Key.StockName, StringComparer.Ordinal)
            .ThenBy(g => g.Key.Item2).ToList();
        var rows = new List<(BomRow, IReadOnlyList<PipeComponent>)>();
        // Item numbers start at 1 and follow the sort order, so balloons carry the same numbers as
        // the rows.
        var item = 0;
        foreach (var g in groups)
        {
            var c = g.First();
            // The row shows the largest nominal size of the first part's ports, or is blank when
            // none is known.
            var nominalMm = c.Ports.Select(x => x.NominalMm ?? 0).DefaultIfEmpty(0).Max();
            // Reducers and sleeves with a length read "stock x 300 mm"; flanges use the flange
            // format; everything else shows only the stock name.
            var partNo = c.Kind is PipeKind.Reducer or PipeKind.Sleeve && g.Key.Item2 > 0 ? $"{g.Key.Item1} x {g.Key.Item2.ToString("0", Inv)} mm"
                : c.Kind == PipeKind.Flange && g.Key.Item2 > 0 ? FlangeDescription(g.Key.Item1, g.Key.Item2) : g.Key.Item1;
            rows.Add((new BomRow((++item).ToString(Inv), partNo, g.Count().ToString(Inv),
                nominalMm > 0 ? nominalMm.ToString("0.#", Inv) : "", g.Key.Item2 > 0 ? g.Key.Item2.ToString("0", Inv) : "",
                g.Sum(x => x.WeightKg ?? 0).ToString("F2", Inv)), g.ToList()));
        }
        return rows;
    }
    /// <summary>The directions of the model's X, Y and Z axes on the drawing, for the axis gizmo.</summary>
    public static IReadOnlyList<GizmoAxis> Axes(IsoView view)
    {
        // Axes are taken as differences from the projected origin, so any translation in the
        // projection cancels out.
        var o = IsoProjection.Project(Vec3.Zero, view);
        return new[] { new GizmoAxis(IsoProjection.Project(new Vec3(1, 0, 0), view) - o),
                       new GizmoAxis(IsoProjection.Project(new Vec3(0, 1, 0), view) - o),
                       new GizmoAxis(IsoProjection.Project(new Vec3(0, 0, 1), view) - o) };
    }
    /// <summary>The second segment of the part's system path, or empty when there is none.</summary>
    private static string SystemName(PipeComponent c)
    {
        // " / " and ";" are both treated as separators. Example: "Ship;Ballast / Aft" gives
        // "Ballast".
        var parts = (c.System ?? "").Replace(" / ", ";").Split(';');
        return parts.Length > 1 ? parts[1] : "";
    }

    private static string Finishes(PipeComponent c)
    {
        // "Finish - 1" first; otherwise "Finishes", where "<None>" counts as empty.
        var f = c.Properties.GetValueOrDefault("Finish - 1")?.Trim() ?? "";
        if (f.Length == 0)
        {
            f = c.Properties.GetValueOrDefault("Finishes")?.Trim() ?? "";
            // "<None>" is cleared only when it comes from "Finishes", not from "Finish - 1".
            if (f == "<None>")
            {
                f = "";
            }
        }
        return f;
    }

}
