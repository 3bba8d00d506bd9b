namespace Workbench.Piping.Production;

using System.Globalization;
using System.Net;
using System.Text;
using Workbench.Piping.Model;

/// <summary>
/// Fits cut pipes into stock bars of one or more lengths to see what bars to buy.
/// </summary>
/// <remarks>
/// A saw cut takes a few millimetres of the bar (<c>StockOptions.KerfMm</c>). A bent pipe takes an
/// extra allowance per bend (<c>StockOptions.BendAllowanceMm</c>); that is added to what it takes
/// of the bar but is not part of its drawing length (<see cref="BarCut.LengthMm"/>).
/// </remarks>
public static class StockNesting
{
    /// <summary>Uses a single length of bar.</summary>
    public static StockPlan Plan(IEnumerable<CutPipe> pipes, double stockMm, double kerfMm = 0) =>
        stockMm > 0 && !double.IsInfinity(stockMm)
            ? Plan(pipes, StockOptions.Of(stockMm, kerfMm))
            : throw new ArgumentOutOfRangeException(nameof(stockMm), "The length of a bar must be more than zero.");

    /// <summary>
    /// Puts the pipes on bars of any of several lengths and on offcuts already in the shop.
    /// </summary>
    /// <remarks>
    /// First fit decreasing, one stock at a time (pipes under a different kind of stock cannot
    /// make a bar of another kind). The pipes are taken longest first and each one goes where it
    /// fits the best (the smallest offcut afterwards) so the pieces do not break into small ones,
    /// while the bin opened first is kept when two fit equally well. A bought bar is the shortest
    /// length that holds what is put on it, so a pipe that only needs a 6 m bar is not cut from a
    /// 12 m one. Offcuts over MinOffcutMm are listed afterwards as things to keep.
    /// </remarks>
    public static StockPlan Plan(IEnumerable<CutPipe> pipes, StockOptions options)
    {
        var lengths = options.Lengths;
        if (lengths.Count == 0)
            throw new ArgumentOutOfRangeException(nameof(options), "Give at least one length of bar, more than zero.");
        // The last entry of Lengths is the one every new bar starts as, and the limit above which
        // a pipe is listed as too long.
        var barMm = lengths[^1];
        // A negative or NaN kerf, bend allowance or minimum offcut counts as zero instead of
        // failing.
        var kerf = options.KerfMm >= 0 && !double.IsNaN(options.KerfMm) ? options.KerfMm : 0;
        var allowance = options.BendAllowanceMm >= 0 && !double.IsNaN(options.BendAllowanceMm) ? options.BendAllowanceMm : 0;
        var minOffcut = options.MinOffcutMm >= 0 && !double.IsNaN(options.MinOffcutMm) ? options.MinOffcutMm : 0;
        // Offcuts with no length or no quantity are dropped. The rest are keyed by Group with the
        // same ordinal comparison as the pipe groups, so a stock name must match exactly, case
        // included.
        var stock = (options.Offcuts ?? Array.Empty<Offcut>())
            .Where(o => o.LengthMm > 0 && o.Quantity > 0).GroupBy(o => o.Group, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        var bars = new List<StockBar>();
        var tooLong = new List<CutPipe>();
        var leftoverList = new List<Offcut>();
        // A pipe's group key is either its stock name or its size string. Offcut groups have to be
        // written the same way to be used.
        string GroupKey(CutPipe p) => options.Grouping == StockGrouping.Dimensions ? Dimensions(p) : p.StockName;

        // What a pipe takes of the bar: its length, plus the bend allowance for each bend of a bent pipe.
        double CutLength(CutPipe p) => p.LengthMm + (p.Kind == PipeKind.BentPipe ? p.Bends * allowance : 0);
        var groups = pipes.GroupBy(GroupKey, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        // Groups that only have offcuts are visited too, so unused stock still comes back as
        // leftovers. Ordinal order keeps bar numbering and output the same from run to run.
        foreach (var key in groups.Keys.Union(stock.Keys, StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal))
        {
            var bins = new List<Bin>();
            // Offcut bins go into the list before any new bar. Since ties keep the earlier bin, an
            // offcut wins over a new bar that fits equally well.
            if (stock.TryGetValue(key, out var pieces))
                foreach (var offcut in pieces.OrderByDescending(o => o.LengthMm))
                    for (var n = 0; n < offcut.Quantity; n++) bins.Add(new Bin(offcut.LengthMm, true));

            if (groups.TryGetValue(key, out var group))
            {
                // Spool and part break ties between equal lengths so the plan does not depend on
                // input order.
                foreach (var p in group.OrderByDescending(CutLength).ThenBy(p => p.Spool, StringComparer.Ordinal).ThenBy(p => p.Part, StringComparer.Ordinal))
                {
                    var need = CutLength(p);
                    // A pipe longer than the longest bar is set aside; the 1e-9 absorbs rounding,
                    // so an exact fit still counts.
                    if (need > barMm + 1e-9) { tooLong.Add(p); continue; }

                    // The fit that leaves the smallest offcut; ties keep the bin opened first.
                    Bin? best = null;
                    var bestLeft = double.MaxValue;
                    foreach (var bin in bins)
                    {
                        // The kerf is charged only when the bin already has a cut, since the first
                        // piece needs no saw cut before it. For example, capacity 6000, used 2500,
                        // kerf 3 and need 3000 leave 6000 - (2500 + 3 + 3000) = 497.
                        var left = bin.Capacity - (bin.Used + (bin.Cuts.Count > 0 ? kerf : 0) + need);
                        // A slightly negative left still fits, which allows for rounding.
                        // Replacing the best needs a strictly smaller left, so a tie stays with
                        // the earlier bin.
                        if (left >= -1e-9 && left < bestLeft - 1e-9) { best = bin; bestLeft = left; }
                    }
                    // A new bin opens at the longest length. It is cut down to the shortest length
                    // that fits once the group is placed.
                    if (best is null) { best = new Bin(barMm, false); bins.Add(best); }
                    best.Cuts.Add(new BarCut(p.Spool, p.Part, p.LengthMm, need));
                    // After the Add, Count > 1 means this cut has a saw cut before it, which
                    // matches the charge tested above.
                    best.Used += need + (best.Cuts.Count > 1 ? kerf : 0);
                }
            }

            var barNumber = 0;
            foreach (var bin in bins)
            {
                // An offcut that got no cuts is handed back whole with a minimum of 0, so it is
                // listed to keep whatever its length.
                if (bin.Cuts.Count == 0) { if (bin.FromOffcut) AddLeftover(leftoverList, key, bin.Capacity, 0); continue; }
                // A bar from stock is the length it was already; a new bar is the shortest length that holds it.
                var len = bin.FromOffcut ? bin.Capacity : lengths.First(l => l >= bin.Used - 1e-9);
                // The clamp stops the tolerance above from turning into a small negative offcut.
                var offcut = Math.Max(0, len - bin.Used);
                // Bar numbers start again at 1 in each group.
                bars.Add(new StockBar(key, ++barNumber, len, bin.Cuts, bin.Used, offcut, bin.FromOffcut));
                AddLeftover(leftoverList, key, offcut, minOffcut);
            }
        }

        // Leftovers are sorted by group, then longest first.
        return new StockPlan(options, bars, tooLong,
            leftoverList.OrderBy(o => o.Group, StringComparer.Ordinal).ThenByDescending(o => o.LengthMm).ToList());
    }

    private static void AddLeftover(List<Offcut> list, string group, double lengthMm, double minMm)
    {
        // Rounding to 0.1 mm lets lengths that differ only by floating-point noise merge into one
        // line with a higher quantity.
        var length = Math.Round(lengthMm, 1);
        // Zero-length pieces and those under the minimum are not worth keeping and are left out.
        if (length <= 0 || length < minMm - 1e-9) return;
        var index = list.FindIndex(o => o.Group == group && Math.Abs(o.LengthMm - length) < 1e-6);
        if (index >= 0) list[index] = list[index] with { Quantity = list[index].Quantity + 1 };
        else list.Add(new Offcut(group, length, 1));
    }

    /// <summary>The sizes of a pipe as OD x wall and material, for the bar groups and labels.</summary>
    public static string Dimensions(CutPipe p) =>
        "OD " + (p.OdMm?.ToString("0.##", Inv) ?? "?") + " x " + (p.ThicknessMm?.ToString("0.##", Inv) ?? "?")
        + (string.IsNullOrWhiteSpace(p.Material) ? "" : " " + p.Material.Trim());

    /// <summary>
    /// This writes the same "group; length; count" form that ParseOffcuts reads, so the list can be
    /// read back in.
    /// </summary>
    public static string OffcutsToText(IEnumerable<Offcut> offcuts) =>
        string.Concat(offcuts.Select(o => o.Group + "; " + o.LengthMm.ToString("0.#", Inv) + "; " + o.Quantity.ToString(Inv) + "\n"));

    /// <summary>Reads offcut lines: <c>stock name; length mm; how many</c>, count optional.</summary>
    /// <param name="problems">Lines that were not read (when given).</param>
    public static List<Offcut> ParseOffcuts(string text, List<string>? problems = null)
    {
        var offcuts = new List<Offcut>();
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.Trim();
            // Blank lines and lines starting with '#' are skipped and not reported as problems.
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var parts = line.Split(';');
            if (parts.Length < 2) { problems?.Add(line); continue; }
            // The group may itself contain ';'. With three or more fields, everything except the
            // last two is joined back, so "A;B; 500; 2" reads as group "A;B", 500 mm, 2 pieces.
            // With two fields, "A; 500" means one piece.
            var group = string.Join(";", parts.Take(parts.Length - (parts.Length >= 3 ? 2 : 1))).Trim();
            var length = parts[parts.Length >= 3 ? ^2 : ^1].Trim();
            var quantity = parts.Length >= 3 ? parts[^1].Trim() : "1";
            // A decimal comma is accepted, so "12,5" reads as 12.5 mm. Zero, negative or infinite
            // lengths and counts under 1 are put under problems.
            if (group.Length == 0 || !double.TryParse(length.Replace(',', '.'), NumberStyles.Float, Inv, out var mm) || mm <= 0 || double.IsInfinity(mm)
                || !int.TryParse(quantity, NumberStyles.Integer, Inv, out var count) || count <= 0) { problems?.Add(line); continue; }
            offcuts.Add(new Offcut(group, mm, count));
        }
        return offcuts;
    }

    public static string BarsCsv(StockPlan plan)
    {
        // CSV rows end in CRLF. Every row has 11 columns to match this header.
        var b = new StringBuilder("Stock name,Bar,Bar from,Cut,Spool,Part,Length mm,Cut length mm,Bar length mm,Bar used mm,Offcut mm\r\n");
        foreach (var bar in plan.Bars)
            for (var i = 0; i < bar.Cuts.Count; i++)
            {
                var c = bar.Cuts[i];
                b.Append(Csv(bar.StockName)).Append(',').Append(bar.Number).Append(',')
                    .Append(bar.FromOffcut ? "offcut" : "new bar").Append(',').Append(i + 1).Append(',')
                    .Append(Csv(c.Spool)).Append(',').Append(Csv(c.Part)).Append(',')
                    .Append(N(c.LengthMm, "0.#")).Append(',').Append(N(c.CutLengthMm, "0.#")).Append(',')
                    .Append(N(bar.StockMm, "0.#")).Append(',').Append(N(bar.UsedMm, "0.#")).Append(',')
                    .Append(N(bar.OffcutMm, "0.#")).Append("\r\n");
            }
        foreach (var p in plan.TooLong)
            b.Append(Csv(GroupName(plan, p))).Append(",,,," ).Append(Csv(p.Spool)).Append(',').Append(Csv(p.Part)).Append(',')
                .Append(N(p.LengthMm, "0.#")).Append(",,,,longer than the longest bar\r\n");
        return b.ToString();
    }

    /// <summary>
    /// This uses the same key as Plan's grouping, so a too-long pipe is listed under the name its
    /// bar group would have had.
    /// </summary>
    private static string GroupName(StockPlan plan, CutPipe p) =>
        plan.Options.Grouping == StockGrouping.Dimensions ? Dimensions(p) : p.StockName;

    /// <summary>The cutting plan as a block for the HTML documents - summary, field notes and a diagram per bar.</summary>
    public static string HtmlSection(StockPlan plan)
    {
        var options = plan.Options;
        var b = new StringBuilder("<h2>Stock pipe</h2><div class=\"small\">Bars of "
            + string.Join(" / ", options.Lengths.Select(l => N(l / 1000.0, "0.###"))) + " m" + (options.KerfMm > 0 ? ", " + N(options.KerfMm, "0.##") + " mm taken by each saw cut" : "")
            + (options.BendAllowanceMm > 0 ? ", " + N(options.BendAllowanceMm, "0.##") + " mm extra for each bend" : "")
            + (options.Grouping == StockGrouping.Dimensions ? ", grouped by size, wall and material" : "") + ". "
            + "Pipes are put on the bars longest first, each where it fits best; a bar that is not full is bought in the shortest length that holds it.</div>");
        // Totals being empty stands for "nothing was cut"; this test does not look at Bars.
        if (plan.Totals.Count == 0) b.Append("<p>No pipes to cut.</p>");
        else
        {
            b.Append("<table><tr><th>Stock</th><th class=\"n\">New bars</th><th class=\"n\">Bought m</th><th class=\"n\">Pipe m</th>"
                + "<th class=\"n\">Offcuts m</th><th class=\"n\">Waste %</th><th class=\"n\">From offcuts m</th></tr>");
            foreach (var t in plan.Totals)
                b.Append("<tr><td>").Append(Esc(t.StockName)).Append("</td><td class=\"n\">").Append(t.Bars).Append("</td>")
                    .Append("<td class=\"n\">").Append(N(t.BoughtMm / 1000, "0.0")).Append("</td><td class=\"n\">").Append(N(t.PipeMm / 1000, "0.000")).Append("</td>")
                    .Append("<td class=\"n\">").Append(N(t.OffcutMm / 1000, "0.000")).Append("</td><td class=\"n\">").Append(N(t.WasteShare * 100, "0.0")).Append("</td>")
                    .Append("<td class=\"n\">").Append(N(t.FromOffcutMm / 1000, "0.000")).Append("</td></tr>");
            var bought = plan.Totals.Sum(t => t.BoughtMm);
            var off = plan.Totals.Sum(t => t.OffcutMm);
            b.Append("<tr class=\"total\"><td>Total</td><td class=\"n\">").Append(plan.TotalBars).Append("</td><td class=\"n\">").Append(N(bought / 1000, "0.0")).Append("</td>")
                .Append("<td class=\"n\">").Append(N(plan.Totals.Sum(t => t.PipeMm) / 1000, "0.000")).Append("</td><td class=\"n\">").Append(N(off / 1000, "0.000")).Append("</td>")
                .Append("<td class=\"n\">").Append(N(bought <= 0 ? 0 : off / bought * 100, "0.0")).Append("</td><td class=\"n\">").Append(N(plan.Totals.Sum(t => t.FromOffcutMm) / 1000, "0.000")).Append("</td></tr></table>");
        }
        if (plan.OffcutsUsed > 0) b.Append("<div class=\"small\">").Append(plan.OffcutsUsed).Append(" offcut(s) from stock were used before buying new bars.</div>");
        if (plan.Leftovers.Count > 0)
            b.Append("<div class=\"small\">Offcuts to keep (").Append(N(options.MinOffcutMm, "0.#")).Append(" mm or longer): ")
                .Append(plan.Leftovers.Sum(x => x.Quantity)).Append(" piece(s), ")
                .Append(N(plan.Leftovers.Sum(x => x.LengthMm * x.Quantity) / 1000, "0.00")).Append(" m.</div>");
        b.Append(Diagrams(plan));
        if (plan.TooLong.Count > 0)
            b.Append("<p class=\"field\">Longer than the longest bar (").Append(plan.TooLong.Count).Append("): ")
                .Append(string.Join(", ", plan.TooLong.Take(20).Select(p => Esc(p.Part) + " " + N(p.LengthMm, "0") + " mm"))).Append(plan.TooLong.Count > 20 ? ", ..." : "").Append("</p>");
        return b.ToString();
    }

    /// <summary>One bar per line, every cut drawn to scale and coloured by the spool it belongs to.</summary>
    /// <remarks>
    /// A bar is the longest length in the plan, so a 6 m bar in a 12 m plan is half as wide and
    /// relative lengths stay honest across the groups. The black lines are the saw cuts
    /// (<c>StockOptions.KerfMm</c>); the dashed outline marks an offcut from stock.
    /// </remarks>
    public static string Diagrams(StockPlan plan)
    {
        if (plan.Bars.Count == 0) return "";
        // Every bar's width is a percentage of the longest bar in the plan. For example, with 12 m
        // and 6 m bars, a 6 m bar is drawn at 50%.
        var total = plan.Bars.Max(b => b.StockMm);
        // Spools are sorted, so a spool keeps the same colour for the same set of spools. Colours
        // repeat after the tenth spool.
        var spools = plan.Bars.SelectMany(b => b.Cuts).Select(c => c.Spool).Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal).ToList();
        // The clamp maps an unknown spool to the first colour rather than an index of -1.
        string Colour(string spool) => Palette[Math.Max(0, spools.IndexOf(spool)) % Palette.Length];
        var keepMin = plan.Options.MinOffcutMm;
        var b = new StringBuilder("<style>"
            + ".bars{margin:8px 0 4px}.bars .grp{font-weight:600;margin:12px 0 4px;font-size:13px}.bars .lab{display:flex;justify-content:space-between;color:#555;font-size:11px;margin-bottom:2px}"
            + ".bars .track{display:flex;height:34px;-webkit-print-color-adjust:exact;print-color-adjust:exact}.bars .bar{display:flex;height:34px;border:1px solid #222;border-radius:3px;overflow:hidden;background:#fff}"
            + ".bars .bar.off{border-style:dashed;border-color:#7a4bb0}.bars .cut{display:flex;flex-direction:column;justify-content:center;align-items:center;overflow:hidden;white-space:nowrap;font-size:10px;line-height:1.15;color:#111;min-width:0}"
            + ".bars .cut b{font-size:11px}.bars .saw{background:#222;flex:0 0 2px}.bars .rest{flex:1 1 0;min-width:0;display:flex;align-items:center;justify-content:center;font-size:10px;color:#333;"
            + "background:repeating-linear-gradient(135deg,#e4e4e4 0 4px,#fff 4px 8px)}.bars .rest.keep{background:repeating-linear-gradient(135deg,#bfe8c4 0 4px,#f1fbf2 4px 8px);color:#1d5a26;font-weight:600}"
            + ".bars .legend{display:flex;flex-wrap:wrap;gap:4px 12px;font-size:11px;color:#444;margin:6px 0 2px}.bars .legend i{display:inline-block;width:11px;height:11px;border:1px solid #222;border-radius:2px;margin-right:4px;vertical-align:-1px;"
            + "-webkit-print-color-adjust:exact;print-color-adjust:exact}.bars .row{margin-bottom:7px;break-inside:avoid;page-break-inside:avoid}</style>"
            + "<div class=\"bars\"><h3 style=\"margin:14px 0 2px\">Cutting plan</h3>"
            + "<div class=\"legend\">"
            + string.Concat(spools.Select(s => "<span><i style=\"background:" + Colour(s) + "\"></i>" + Esc(s) + "</span>"))
            + "<span><i style=\"background:repeating-linear-gradient(135deg,#bfe8c4 0 3px,#f1fbf2 3px 6px)\"></i>offcut to keep</span>"
            + "<span><i style=\"background:repeating-linear-gradient(135deg,#e4e4e4 0 3px,#fff 3px 6px)\"></i>waste</span>"
            + "<span><i style=\"background:#222;width:2px\"></i>saw cut</span></div>");
        foreach (var group in plan.Bars.GroupBy(bar => bar.StockName))
        {
            b.Append("<div class=\"grp\">").Append(Esc(group.Key)).Append("</div>");
            foreach (var bar in group)
            {
                var width = bar.StockMm / total * 100;
                b.Append("<div class=\"row\"><div class=\"lab\"><span>Bar ").Append(bar.Number)
                    .Append(bar.FromOffcut ? " (offcut from stock)" : " (new)").Append(" &middot; ").Append(N(bar.StockMm / 1000, "0.###")).Append(" m &middot; ")
                    .Append(bar.Cuts.Count).Append(bar.Cuts.Count == 1 ? " piece" : " pieces").Append("</span><span>left ")
                    .Append(N(bar.OffcutMm, "0")).Append(" mm</span></div>")
                    .Append("<div class=\"bar").Append(bar.FromOffcut ? " off" : "").Append("\" style=\"width:").Append(N(width, "0.##")).Append("%\">");
                for (var i = 0; i < bar.Cuts.Count; i++)
                {
                    var c = bar.Cuts[i];
                    // The saw cut is at least 0.15% wide so it stays visible on a long bar. For
                    // example, a 3 mm kerf on 12000 mm would be only 0.025%. With no kerf, a plain
                    // divider still separates the pieces.
                    if (i > 0 && plan.Options.KerfMm > 0) b.Append("<div class=\"saw\" style=\"flex-basis:").Append(N(Math.Max(plan.Options.KerfMm / bar.StockMm * 100, .15), "0.##")).Append("%\"></div>");
                    else if (i > 0) b.Append("<div class=\"saw\"></div>");
                    var share = c.CutLengthMm / bar.StockMm * 100;
                    // A piece of at least 9% of the bar shows its length and short name, from 4%
                    // it shows the length only, and below that it shows nothing, so text does not
                    // overflow small boxes.
                    var wide = share >= 9;
                    b.Append("<div class=\"cut\" style=\"flex:0 0 ").Append(N(share, "0.###")).Append("%;background:").Append(Colour(c.Spool)).Append("\""
                        + " title=\"").Append(Esc(c.Part)).Append(" &middot; ").Append(Esc(c.Spool)).Append(" &middot; ").Append(N(c.CutLengthMm, "0.#")).Append(" mm\">")
                        .Append(wide ? "<b>" + N(c.CutLengthMm, "0") + "</b><span>" + Esc(ShortName(c.Part)) + "</span>" : share >= 4 ? "<b>" + N(c.CutLengthMm, "0") + "</b>" : "")
                        .Append("</div>");
                }
                // Offcuts of 0.05 mm or less are not drawn.
                if (bar.OffcutMm > .05)
                {
                    // This uses the same rule as the leftover list: at least MinOffcutMm counts as
                    // worth keeping and is drawn green.
                    var keep = bar.OffcutMm >= keepMin - 1e-9 && bar.OffcutMm > 0;
                    var share = bar.OffcutMm / bar.StockMm * 100;
                    // The number is printed only when the offcut takes at least 6% of the bar.
                    b.Append("<div class=\"rest").Append(keep ? " keep" : "").Append("\">").Append(share >= 6 ? N(bar.OffcutMm, "0") : "").Append("</div>");
                }
                b.Append("</div></div>");
            }
        }
        return b.Append("</div>").ToString();
    }

    /// <summary>The last part of a name after its last '-'  (A-12 -> 12) so that a cut box keeps its line.</summary>
    private static string ShortName(string part)
    {
        var dash = part.LastIndexOf('-');
        // The name is kept whole when the dash is its first or last character, so the result is
        // never empty.
        return dash > 0 && dash < part.Length - 1 ? part[(dash + 1)..] : part;
    }

    /// <summary>The cutting plan as its own HTML page.</summary>
    public static string PlanHtml(string title, StockPlan plan, DateTime? now = null)
    {
        var b = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(Esc(title)).Append(" - cutting plan</title>")
            .Append("<style>")
            .Append("body{font:13px/1.4 Segoe UI,Arial,sans-serif;margin:24px;color:#222}h1{font-size:20px;margin:0 0 2px}h2{font-size:15px;margin:18px 0 6px}.sub{color:#666;margin-bottom:10px}")
            .Append("table{border-collapse:collapse;width:100%}th,td{border-bottom:1px solid #ddd;padding:4px 8px;text-align:left}th{background:#f2f4f7;font-size:12px}td.n,th.n{text-align:right;font-variant-numeric:tabular-nums}")
            .Append("tr.total td{font-weight:600;border-top:2px solid #999;background:#fafafa}.field{color:#a05a00;font-weight:600}.small{color:#777;font-size:11px}@media print{body{margin:10mm}}")
            .Append("</style></head><body>")
            .Append("<h1>").Append(Esc(title)).Append(" - cutting plan</h1><div class=\"sub\">").Append(Esc((now ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm", Inv))).Append(" &middot; ").Append(plan.TotalBars).Append(" new bar(s)</div>")
            .Append(HtmlSection(plan))
            .Append("</body></html>");
        return b.ToString();
    }

    /// <summary>One label per pipe cut to length - length, bar, part, spool and stock - for taping onto the piece.</summary>
    /// <remarks>Three labels to a row; a label is never split across pages.</remarks>
    public static string LabelsHtml(string title, StockPlan plan, DateTime? now = null)
    {
        var b = new StringBuilder()
            .Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(Esc(title)).Append(" - cut labels</title>")
            .Append("<style>")
            .Append("body{font:12px/1.3 Segoe UI,Arial,sans-serif;margin:8mm;color:#111}h1{font-size:15px;margin:0 0 6px}.sub{color:#666;margin-bottom:8px;font-size:11px}")
            .Append(".grid{display:grid;grid-template-columns:repeat(3,1fr);gap:3mm}.label{border:1px solid #333;border-radius:2mm;padding:2.5mm 3mm;break-inside:avoid;page-break-inside:avoid}")
            .Append(".len{font-size:22px;font-weight:700;letter-spacing:.3px}.len small{font-size:12px;font-weight:600}.row{display:flex;justify-content:space-between;gap:6px}")
            .Append(".part{font-size:13px;font-weight:600}.mut{color:#555;font-size:10.5px}.tag{display:inline-block;border:1px solid #333;border-radius:2px;padding:0 4px;font-size:10px;margin-left:4px}")
            .Append("@media print{body{margin:6mm}}")
            .Append("</style></head><body>")
            .Append("<h1>").Append(Esc(title)).Append(" - cut labels</h1><div class=\"sub\">").Append(Esc((now ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm", Inv))).Append(" &middot; ")
            .Append(plan.Bars.Sum(bar => bar.Cuts.Count)).Append(" piece(s) &middot; ").Append(plan.TotalBars).Append(" new bar(s)</div><div class=\"grid\">");
        foreach (var bar in plan.Bars)
            for (var i = 0; i < bar.Cuts.Count; i++)
            {
                var c = bar.Cuts[i];
                b.Append("<div class=\"label\"><div class=\"row\"><div class=\"len\">").Append(N(c.CutLengthMm, "0.#")).Append(" <small>mm</small></div>")
                    .Append("<div class=\"mut\">bar ").Append(bar.Number).Append(" &middot; cut ").Append(i + 1).Append(bar.FromOffcut ? "<span class=\"tag\">offcut</span>" : "").Append("</div></div>")
                    .Append("<div class=\"part\">").Append(Esc(c.Part)).Append("</div><div>spool ").Append(Esc(c.Spool)).Append("</div>")
                    .Append("<div class=\"mut\">").Append(Esc(bar.StockName)).Append(c.CutLengthMm - c.LengthMm > .05 ? " &middot; drawing " + N(c.LengthMm, "0.#") + " mm + bend allowance" : "").Append("</div></div>");
            }
        return b.Append("</div></body></html>").ToString();
    }

    /// <summary>
    /// A bar being filled - a pipe bought new, or an offcut already in the shop. <see cref="Used"/>
    /// is what the cuts on it take of the bar, kerf included; the length of a new bar is decided
    /// only once all the pipes of the group are placed.
    /// </summary>
    private sealed class Bin(double capacity, bool fromOffcut)
    {
        public double Capacity { get; } = capacity;
        public bool FromOffcut { get; } = fromOffcut;
        public double Used { get; set; }
        public List<BarCut> Cuts { get; } = [];
    }

    private static string N(double v, string format) => v.ToString(format, Inv);
    /// <summary>
    /// A field is quoted only if it holds a comma, quote or line break; inner quotes are doubled as
    /// CSV requires.
    /// </summary>
    private static string Csv(string s) => s.IndexOfAny([',', '"', '\r', '\n']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    private static string Esc(string s) => WebUtility.HtmlEncode(s);

    /// <summary>
    /// The invariant culture keeps '.' as the decimal point in CSV, HTML and parsed input on any
    /// machine.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string[] Palette =
        ["#9ec9ff", "#ffd28a", "#a8e6a1", "#f5a3c7", "#c9b3ff", "#8fe0dc", "#f2e08a", "#f3b39a", "#b7d1a3", "#d3c1a5"];
}
