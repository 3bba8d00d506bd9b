/*
 * Holds the result of a cutting plan: the options used, the bars cut, the pipes too long for any
 * bar and the leftover offcuts. It derives per-stock totals from the bars, counting bars cut from
 * offcuts apart from bought bars.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Workbench.Piping.Production;

public sealed record StockPlan(StockOptions Options, IReadOnlyList<StockBar> Bars, IReadOnlyList<CutPipe> TooLong, IReadOnlyList<Offcut> Leftovers)
{
    public double StockMm => Options.LongestBarMm;
    public double KerfMm => Options.KerfMm;

    /// <summary>
    /// Bar count, bought length and offcut length count only bought bars, while PipeMm sums cuts on
    /// every bar, so it includes FromOffcutMm.
    /// </summary>
    public IReadOnlyList<StockTotal> Totals =>
        Bars.GroupBy(
                b => b.StockName,
                (n, g) =>
                {
                    // The group is listed once because it is enumerated five times below.
                    var s = g.ToList();
                    return new StockTotal(
                        StockName: n,
                        Bars: s.Count(b => !b.FromOffcut),
                        BoughtMm: s.Where(b => !b.FromOffcut).Sum(b => b.StockMm),
                        PipeMm: s.Sum(b => b.Cuts.Sum(c => c.CutLengthMm)),
                        OffcutMm: s.Where(b => !b.FromOffcut).Sum(b => b.OffcutMm),
                        FromOffcutMm: s.Where(b => b.FromOffcut).Sum(b => b.Cuts.Sum(c => c.CutLengthMm)));
                })
            .OrderBy(t => t.StockName, StringComparer.Ordinal)
            .ToList();

    /// <summary>Whole stock bars bought; an offcut row is a scrap bar that is cut again.</summary>
    public int TotalBars => Bars.Count(b => !b.FromOffcut);

    /// <summary>
    /// Counts offcut rows, which are scrap bars cut again rather than bought.
    /// </summary>
    public int OffcutsUsed => Bars.Count(b => b.FromOffcut);
}
