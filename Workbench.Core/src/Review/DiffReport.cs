/*
 * Renders a ModelDiffResult as a single printable HTML page that compares an old and a new model.
 * Build writes a header with both names and their element counts, then a row of per-kind totals
 * and the unchanged count, then one table per DiffKind taken from result.Items. All model text
 * goes through Esc before it is appended, while the fixed markup around it is written raw. Dates
 * and numbers use the invariant culture, so the output does not depend on the machine's locale.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace Workbench.Core.Review;

/// <summary>
/// HTML report comparing a base model with the current one: the number of changes per kind at the top, then sections for added, removed, moved and changed elements. Unchanged elements are only counted.
/// </summary>
public static class DiffReport
{
    /// <summary>
    /// The now argument replaces the local clock in the header, so passing the same value gives the
    /// same output.
    /// </summary>
    public static string Build(ModelDiffResult result, string oldName, string newName, DateTime? now = null)
    {
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Comparison of versions</title><style>")
          .Append("body{font:13px/1.4 Segoe UI,Arial,sans-serif;margin:24px;color:#222}h1{font-size:20px;margin:0 0 2px}h2{font-size:15px;margin:18px 0 6px}.sub{color:#666;margin-bottom:12px}")
          .Append(".sum{display:flex;gap:10px;margin:10px 0}.sum div{border:1px solid #ccc;border-radius:6px;padding:6px 12px}.sum b{font-size:18px;display:block}")
          .Append("table{border-collapse:collapse;width:100%}th,td{border:1px solid #ccc;padding:4px 7px;vertical-align:top;text-align:left}th{background:#f0f0f0}")
          .Append(".added{color:#2e8b4f}.removed{color:#c0392b}.moved{color:#c77a10}.changed{color:#8a7a00}")
          .Append("@media print{body{margin:10mm}tr{page-break-inside:avoid}}")
          .Append("</style></head><body>");

        sb.Append("<h1>Comparison of versions</h1><div class=\"sub\">Old: ").Append(Esc(oldName)).Append(" (").Append(result.BaseCount).Append(" elements)")
          .Append(" &rarr; New: ").Append(Esc(newName)).Append(" (").Append(result.NewCount).Append(" elements)")
          .Append(" - ").Append(Esc((now ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))).Append("</div>");

        sb.Append("<div class=\"sum\">");
        // Lower-casing the kind gives the CSS class name, so Added becomes "added" and picks up
        // its colour rule from the style block.
        foreach (var (kind, title) in new[] { (DiffKind.Added, "New"), (DiffKind.Removed, "Gone"), (DiffKind.Moved, "Moved"), (DiffKind.Changed, "Changed") })
            sb.Append("<div class=\"").Append(kind.ToString().ToLowerInvariant()).Append("\"><b>").Append(result.Count(kind)).Append("</b>").Append(title).Append("</div>");
        sb.Append("<div><b>").Append(result.Unchanged).Append("</b>Unchanged</div></div>");

        var groups = new[] { (DiffKind.Added, "New elements"), (DiffKind.Removed, "Elements that are gone"), (DiffKind.Moved, "Elements that moved"), (DiffKind.Changed, "Elements whose properties changed") };
        for (int g = 0; g < groups.Length; g++)
        {
            var (kind, title) = groups[g];
            // Within each section, items keep their order from result.Items. A kind with no items
            // gets no heading and no table.
            var items = result.Items.Where(i => i.Kind == kind).ToList();
            if (items.Count == 0) continue;
            sb.Append("<h2 class=\"").Append(kind.ToString().ToLowerInvariant()).Append("\">").Append(title).Append(" (").Append(items.Count)
              .Append(")</h2><table><tr><th>Name</th><th>Stock name</th>");
            if (kind == DiffKind.Moved) sb.Append("<th>Moved (mm)</th>");
            // Moved rows show the distance and the property changes, while Changed rows show only
            // the changes. These header tests must match the cell tests in the loop below, or the
            // columns shift.
            if (kind is DiffKind.Changed or DiffKind.Moved) sb.Append("<th>Properties</th>");
            sb.Append("</tr>");
            foreach (var i in items)
            {
                sb.Append("<tr><td>").Append(Esc(i.Name)).Append("</td><td>").Append(Esc(i.StockName)).Append("</td>");
                // The value is shown to one decimal place: 12.34 mm prints as 12.3, and 0.04
                // prints as 0.
                if (kind == DiffKind.Moved) sb.Append("<td>").Append(i.MovedMm.ToString("0.#", CultureInfo.InvariantCulture)).Append("</td>");
                // Each part of a change is escaped on its own before the literal <br> and arrow
                // entity are added. A null old or new value prints as (none).
                if (kind is DiffKind.Changed or DiffKind.Moved)
                    sb.Append("<td>").Append(string.Join("<br>", i.Changes.Select(c => Esc(c.Name) + ": " + Esc(c.Old ?? "(none)") + " &rarr; " + Esc(c.New ?? "(none)")))).Append("</td>");
                sb.Append("</tr>");
            }
            sb.Append("</table>");
        }

        // This note depends only on Items being empty, not on the summary counts.
        if (result.Items.Count == 0) sb.Append("<p>The two versions are the same.</p>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    // Escapes text interpolated into HTML: same encoding for all of it.
    private static string Esc(string s) => WebUtility.HtmlEncode(s);
}
