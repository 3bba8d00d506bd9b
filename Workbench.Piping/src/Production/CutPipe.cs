using Workbench.Piping.Model;

namespace Workbench.Piping.Production
{
    /// <summary>
    /// A straight, cuttable piece of pipe — one cutlist / BOM row — derived from
    /// a prefabrication <see cref="PipeSegment"/>. The shop turns tube/pipe stock
    /// into these; the bends in between become elbows or cut-bends.
    /// </summary>
    public sealed record CutPipe(
        string   Spool,              // the owning spool name
        string   Part,               // the part mark, e.g. P-01
        string   StockName,          // what to order / call it, e.g. TUBE 2" SCH40
        PipeKind Kind,               // TUBE, PIPE or HOSE
        double?  OdMm,               // outside diameter (mm)
        double?  ThicknessMm,        // wall thickness (mm) — null when tabulated by gauge
        double   LengthMm,           // the cut length
        int      Bends,              // bends in the fabricated part
        double?  WeightKg,           // the part weight, apportioned by part length
        string   Material = "");     // e.g. ASTM A500 GR.B
}
