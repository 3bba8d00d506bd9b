/*
 * Turns each sleeve of a drawing into up to two dimension items and decides which parts count as
 * pipe and what cut length each has; that cut length, with the stock name, is the key the BoM
 * groups parts by.
 */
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
    /// <summary>The sleeve dimensions of a drawing: from the reference point to the near end, and from
    /// the pipe end point to its near point. A dimension whose two points coincide is left out.</summary>
    public static List<DimensionItem> SleeveDimensions(IsoResult drawing)
    {
        var result = new List<DimensionItem>();
        foreach (var s in drawing.Sleeves)
        {
            // Both points must exist and be more than 1e-6 apart, otherwise the dimension is
            // skipped.
            if (s.ReferencePoint is Pt from && s.NearEnd is Pt near && from.DistanceTo(near) > 1e-6)
            {
                result.Add(new DimensionItem(from, near, Math.Round(s.ReferenceMm).ToString("0", Inv), s.Across, false,
                    "sleeve:" + s.PartId + ":from"));
            }
            if (s.PipeEndPoint is Pt end && s.PipeEndNear is Pt endNear && end.DistanceTo(endNear) > 1e-6)
            {
                result.Add(new DimensionItem(end, endNear, Math.Round(s.PipeEndMm).ToString("0", Inv), s.Across, false,
                    "sleeve:" + s.PartId + ":end"));
            }
        }
        return result;
    }

    /// <summary>
    /// An elbow whose "PCF Keyword" is "BEND" is treated as pipe, so it gets a real cut length.
    /// </summary>
    internal static bool IsPipe(PipeComponent c) => c.Kind is PipeKind.Pipe or PipeKind.BentPipe
        || (c.Kind == PipeKind.Elbow && c.Properties.GetValueOrDefault("PCF Keyword") == "BEND");

    /// <summary>
    /// Pipes use LengthMm, else the parsed "Length" property, else 0; Other and Sleeve use the
    /// first two ports' distance (ports 152.4 apart give 152); every other kind gives 0.
    /// </summary>
    internal static double CutLength(PipeComponent c) => IsPipe(c) ? Math.Round(c.LengthMm ?? ValueParser.Millimetres(c.Properties.GetValueOrDefault("Length")) ?? 0) :
            c.Kind is PipeKind.Other or PipeKind.Sleeve ? Math.Round(c.Ports.Count < 2 ? c.LengthMm ?? 0 : c.Ports[0].Point.DistanceTo(c.Ports[1].Point)) : 0;
}
