namespace Workbench.Piping.Production;

/// <summary>
/// A leftover — the remainder of a stock bar after nesting, listed for reuse.
/// </summary>
/// <remarks>
/// The offcut list is an input: feed the previous run's leftovers to
/// the next one so those lengths are cut down before a fresh bar is bought.
/// </remarks>
public sealed record Offcut(string Group, double LengthMm, int Quantity = 1);

/// <summary>
/// How one pipe job maps onto the stock: the bar lengths, the offcuts already to hand, what a
/// pipe's run of lengths carries through, and how lengths group together.
/// </summary>
/// <remarks>
/// Nesting needs numbers, not a file — it can run on a job already in memory.
/// </remarks>
public sealed record StockOptions(
    IReadOnlyList<double> BarLengthsMm,
    double KerfMm = 0,
    double BendAllowanceMm = 0,
    StockGrouping Grouping = StockGrouping.StockName,
    IReadOnlyList<Offcut>? Offcuts = null,
    double MinOffcutMm = 300)
{
    /// <summary>One stock length, nothing else changed.</summary>
    public static StockOptions Of(double barMm, double kerfMm = 0) =>
        new([barMm], kerfMm);

    /// <summary>The bar lengths that can actually be bought — above zero, finite, de-duplicated, shortest first.</summary>
    public IReadOnlyList<double> Lengths =>
        BarLengthsMm.Where(l => l > 0 && !double.IsInfinity(l) && !double.IsNaN(l))
                    .Distinct().OrderBy(l => l).ToList();

    /// <summary>
    /// True only when a filtered length survives, so raw input like [0, -6000, NaN] gives false
    /// even though BarLengthsMm is not empty. Callers should check this rather than
    /// BarLengthsMm.Count. Each read of Lengths rebuilds the filtered, sorted list, so this
    /// property and LongestBarMm each pay that cost on every access. Duplicates collapse here too:
    /// [6000, 6000, 12000] counts as two lengths.
    /// </summary>
    public bool IsSet => Lengths.Count > 0;

    /// <summary>The longest stock bar, or zero when none is set.</summary>
    public double LongestBarMm => Lengths.Count > 0 ? Lengths[^1] : 0;

    /// <summary>Nest this job's cuts onto <see cref="BarLengthsMm"/>.</summary>
    public StockPlan Plan(ProductionData data) =>
        StockNesting.Plan(data.CutPipes, this);
}

/// <summary>One cut placed on a stock bar.</summary>
public sealed record BarCut(string Spool, string Part, double LengthMm, double CutLengthMm);

/// <summary>
/// One stock bar after nesting: the stock length it is, what goes on it, and what is left.
/// </summary>
public sealed record StockBar(
    string StockName,
    int Number,
    double StockMm,
    IReadOnlyList<BarCut> Cuts,
    double UsedMm,
    double OffcutMm,
    bool FromOffcut = false);

/// <summary>Bars needed of one stock length, with the length of what that stock wastes.</summary>
public sealed record StockTotal(string StockName, int Bars, double BoughtMm, double PipeMm, double OffcutMm, double FromOffcutMm = 0)
{
    /// <summary>The share of this stock's bought steel that is waste.</summary>
    public double WasteShare => BoughtMm > 0 ? OffcutMm / BoughtMm : 0;
}
