using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Workbench.Core.Review;

/// <summary>
/// Static HTML builder with no state: each Build call parses its JSON and returns a full,
/// self-contained document.
/// </summary>
public static class CommentsReport
{
    // On larger reviews the list becomes unmanageable for the printer, so we cap how many rows the printable seam list
    // renders. The full set stays available: the caller can export a .csv of every seam.
    public const int MaxCollisionRows = 300;

    // Comment states in report order; StateNames gives the heading shown for each.
    private static readonly string[] Order = { "Open", "InProgress", "Resolved", "Rejected" };

    /// <summary>
    /// Every key in Order must be here, because rows look up their heading by the state that Status
    /// returns.
    /// </summary>
    private static readonly Dictionary<string, string> StateNames = new Dictionary<string, string>
    { ["Open"] = "Open", ["InProgress"] = "In progress", ["Resolved"] = "Resolved", ["Rejected"] = "Rejected" };

    /// <summary>Builds a printable HTML report of the comments in the "comments" array of <paramref name="commentsJson"/>.
    /// <paramref name="locate"/> turns (piece, model, position) into a readable place, otherwise the coordinates are shown.
    /// <paramref name="now"/> overrides the timestamp; <paramref name="collisions"/>, if given, adds a collision section.</summary>
    public static string Build(string commentsJson, string title, Func<string, string, double[], string> locate = null, DateTime? now = null, CollisionSummary collisions = null)
    {
        // A missing, null or non-array "comments" gives null here, and the report is then built
        // with zero comments.
        var doc = JsonNode.Parse(commentsJson)?["comments"] as JsonArray;
        // Entries that are not JSON objects are skipped, so they neither get a number nor show up
        // in the counts.
        var comments = doc?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();

        // Number the comments in load order, sort by status, then by priority, then by number
        var numbered = comments.Select((c, i) => (Idx: i + 1, C: c)).ToList();
        // The picture column is added to the whole table only if at least one comment has a usable
        // picture.
        bool anyImage = comments.Any(c => Pic(c).Length > 0);
        // Status always returns a value that is in Order, so IndexOf is never -1. Priority "High"
        // sorts as 0, "Low" as 2, and anything else (missing included) as 1. For example, #1
        // Open/Low, #2 Open/High and #3 Resolved/High come out as 2, 1, 3.
        var rows = numbered.OrderBy(x => Array.IndexOf(Order, Status(x.C)))
                           .ThenBy(x => Str(x.C, "priority") == "High" ? 0 : Str(x.C, "priority") == "Low" ? 2 : 1)
                           .ThenBy(x => x.Idx)
                           .ToList();

        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(Esc(title)).Append(" - review</title><style>")
          .Append("body{font:13px/1.4 Segoe UI,Arial,sans-serif;margin:24px;color:#222}h1{font-size:20px;margin:0 0 2px}.sub{color:#666;margin-bottom:14px}")
          .Append(".sum{display:flex;gap:10px;margin:10px 0 16px}.sum div{border:1px solid #ccc;border-radius:6px;padding:6px 12px}.sum b{font-size:18px;display:block}")
          .Append("table{border-collapse:collapse;width:100%}th,td{border:1px solid #ccc;padding:5px 7px;vertical-align:top;text-align:left}th{background:#f0f0f0}")
          .Append(".st{display:inline-block;padding:0 7px;border-radius:9px;color:#fff;font-size:11px;background:#e0902a}.st-InProgress{background:#3d8fd6}.st-Resolved{background:#3aa55d}.st-Rejected{background:#888}")
          .Append(".high{color:#c0392b;font-weight:bold}td.text{white-space:pre-wrap}img.pic{width:150px;height:auto;border:1px solid #ccc;border-radius:3px;display:block}.dupl{color:#7a4bb0;font-weight:bold}.sev-max{color:#c0392b;font-weight:bold}.sev-slight{color:#b8860b;font-weight:bold}h2{font-size:16px;margin:26px 0 6px}")
          .Append("@media print{body{margin:10mm}tr{page-break-inside:avoid}}")
          .Append("</style></head><body>");
        sb.Append("<h1>").Append(Esc(title)).Append(" - review of the model</h1><div class=\"sub\">")
          .Append(Esc((now ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))).Append(" - ").Append(comments.Count).Append(" comment(s)</div>");

        sb.Append("<div class=\"sum\">");
        // One box per state in Order, shown even when its count is 0, so the boxes add up to the
        // comment count.
        foreach (var state in Order) sb.Append("<div><b>").Append(rows.Count(x => Status(x.C) == state)).Append("</b>").Append(StateNames[state]).Append("</div>");
        sb.Append("</div>");

        if (rows.Count == 0) sb.Append("<p>There are no comments.</p>");
        else
        {
            sb.Append("<table><tr><th>#</th><th>State</th><th>Priority</th><th>Assigned to</th><th>Comment</th>")
              .Append(anyImage ? "<th>Picture</th>" : "")
              .Append("<th>Piece</th><th>Where</th><th>By</th></tr>");
            foreach (var (Idx, C) in rows)
            {
                string s = Status(C), pri = Str(C, "priority");
                // A position is used only if it is an array of exactly three entries. An entry
                // that is not a number becomes NaN, which then hides the location.
                double[] pos = C["position"] is JsonArray pa && pa.Count == 3
                    ? pa.Select(v => v is JsonValue val && val.TryGetValue<double>(out var d) ? d : double.NaN).ToArray() : null;
                string piece = Str(C, "piece"), model = Str(C, "model");
                // Without a locate callback, or when it returns null, the raw coordinates are
                // shown. For example, 1.23456 is shown as "1.235".
                string where = pos != null && !pos.Any(double.IsNaN)
                    ? (locate?.Invoke(piece, model, pos) ?? string.Join(", ", pos.Select(p => p.ToString("0.###", CultureInfo.InvariantCulture))))
                    : "";
                // A timestamp that cannot be parsed is left out. A timestamp with no zone is read
                // as UTC, and only the UTC date is shown.
                string created = DateTime.TryParse(Str(C, "created"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var cw)
                    ? cw.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
                // The state needs no escaping: Status only yields values from Order, and that also
                // keeps the StateNames lookup valid. The picture goes into src unescaped, because
                // the PictureUrl pattern allows no quotes or angle brackets.
                sb.Append("<tr><td>").Append(Idx).Append("</td><td><span class=\"st st-").Append(s).Append("\">").Append(StateNames[s]).Append("</span></td>")
                  .Append("<td>").Append(pri == "High" ? "<span class=\"high\">High</span>" : Esc(pri.Length > 0 ? pri : "Normal")).Append("</td>")
                  .Append("<td>").Append(Esc(Str(C, "assignee"))).Append("</td>")
                  .Append("<td class=\"text\">").Append(Esc(Str(C, "text"))).Append("</td>")
                  .Append(anyImage ? (Pic(C).Length > 0 ? "<td><img class=\"pic\" src=\"" + Pic(C) + "\" alt=\"View of comment " + Idx + "\"></td>" : "<td></td>") : "")
                  .Append("<td>").Append(Esc(piece)).Append(model.Length > 0 ? "<br><small>" + Esc(model) + "</small>" : "").Append("</td>")
                  .Append("<td>").Append(Esc(where)).Append("</td>")
                  .Append("<td>").Append(Esc(Str(C, "author"))).Append(created.Length > 0 ? "<br><small>" + created + "</small>" : "").Append("</td></tr>");
            }
            sb.Append("</table>");
        }

        // The collision section is left out entirely when no summary is given.
        if (collisions != null) AppendCollisions(sb, collisions);
        sb.Append("</body></html>");
        return sb.ToString();
    }

    // The collision list is appended after the comments table, on the same sheet, under its own heading - so a print gets the whole review in one document.
    // Rows are numbered from 1 in the order they are given.
    private static void AppendCollisions(StringBuilder sb, CollisionSummary c)
    {
        sb.Append("<h2>Collisions</h2><div class=\"sub\">Last collision detection: ").Append(c.Pieces).Append(" piece(s) checked.</div>")
          .Append("<div class=\"sum\">")
          .Append("<div><b>").Append(c.Max).Append("</b>Max priority</div>")
          .Append("<div><b>").Append(c.Slight).Append("</b>Possible slight</div>")
          .Append("<div><b>").Append(c.None).Append("</b>Boxes overlap, faces do not touch</div>")
          .Append("<div><b>").Append(c.Duplicates).Append("</b>Exact duplicates</div></div>");

        // Only the first MaxCollisionRows rows, in the order given.
        var rows = c.Rows.Take(MaxCollisionRows).ToList();
        // The summary boxes above are still shown when there are no rows.
        if (rows.Count == 0) { sb.Append("<p>No collisions to list.</p>"); return; }
        sb.Append("<table><tr><th>#</th><th>Kind</th><th>Piece A</th><th>Piece B</th><th>Penetration (mm)</th></tr>");
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // Duplicate takes precedence over severity. Any severity other than "max" is labelled
            // "Possible slight".
            string kind = r.Duplicate ? "<span class=\"dupl\">Duplicate</span>" : r.Severity == "max" ? "<span class=\"sev-max\">Max priority</span>" : "<span class=\"sev-slight\">Possible slight</span>";
            // Blank for duplicates and NaN depths: there is no finite penetration to show.
            string depth = r.Duplicate || double.IsNaN(r.DepthMm) ? "" : r.DepthMm.ToString("0.##", CultureInfo.InvariantCulture);
            // Numbering follows the capped list, so it runs from 1 to at most MaxCollisionRows. A
            // depth of 3.456 prints as "3.46".
            sb.Append("<tr><td>").Append(i + 1).Append("</td><td>").Append(kind).Append("</td>")
              .Append("<td>").Append(Esc(r.PieceA)).Append(r.FileA.Length > 0 ? "<br><small>" + Esc(r.FileA) + "</small>" : "").Append("</td>")
              .Append("<td>").Append(Esc(r.PieceB)).Append(r.FileB.Length > 0 ? "<br><small>" + Esc(r.FileB) + "</small>" : "").Append("</td>")
              .Append("<td>").Append(depth).Append("</td></tr>");
        }
        sb.Append("</table>");
        // Printed only when rows were cut. With 450 rows the line reads "150 more not listed".
        if (c.Rows.Count > rows.Count)
            sb.Append("<p class=\"sub\">").Append(c.Rows.Count - rows.Count).Append(" more not listed: export the collision list (.csv) for all of them.</p>");
    }

    // Escapes text interpolated into HTML: same encoding for all of it.
    private static string Esc(string s) => WebUtility.HtmlEncode(s);

    // A picture in a comment is used only if it is a JPEG or PNG base64 data URL.
    // Anything else is ignored, so an image from another source never ends up in the report.
    private static readonly Regex PictureUrl = new Regex(@"^data:image/(?:jpeg|png);base64,[A-Za-z0-9+/=]+$", RegexOptions.Compiled);

    /// <summary>
    /// Returns an empty string for a missing key, a null value or a value that is not a string, so
    /// callers can test Length without null checks.
    /// </summary>
    internal static string Str(JsonObject o, string n) => o[n] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>Status, using "Open" for a missing or unknown value.</summary>
    internal static string Status(JsonObject o)
        => Order.Contains(Str(o, "status")) ? Str(o, "status") : "Open";

    /// <summary>Picture if it is a JPEG or PNG data URL, otherwise nothing.</summary>
    internal static string Pic(JsonObject o)
    {
        string s = Str(o, "snapshot");
        // The pattern has to match the whole string, so a data URL with anything after the base64
        // is rejected.
        return s is { Length: > 0 } && PictureUrl.IsMatch(s) ? s : "";
    }
}
