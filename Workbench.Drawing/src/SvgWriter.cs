/*
 * Builds an SVG document as one string from a sheet. Write sets the viewBox from the sheet bounds
 * plus a margin, or from the paper size in millimetres. It then writes one group per layer, in the
 * sheet's layer order, and hands each entity on that layer to Entity. Entity picks the colour,
 * stroke weight, dash pattern and optional data attributes, then writes one element according to
 * the entity's runtime type. N formats every number and Esc escapes every piece of text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace Workbench.Drawing;

/// <summary>Emits the sheet as an SVG document: one group per layer, vector elements for
/// vectors and each image embedded as a data URI.</summary>
public static class SvgWriter
{
    public static string Write(IsoSheet sheet, SvgOptions? options = null)
    {
        options ??= new SvgOptions();
        // A sheet with no bounds falls back to a 100 by 100 box at the origin.
        var bounds = sheet.Bounds() ?? (new Pt(0, 0), new Pt(100, 100));

        // For example, bounds (10,20)-(110,70) with margin 5 give x=5, y=15, w=110 and h=60.
        var x = bounds.Item1.X - options.Margin;
        var y = bounds.Item1.Y - options.Margin;
        var w = bounds.Item2.X - bounds.Item1.X + 2 * options.Margin;
        var h = bounds.Item2.Y - bounds.Item1.Y + 2 * options.Margin;
        var unit = "";
        // A paper size replaces the computed box. With the "mm" unit, one drawing unit renders as
        // one millimetre.
        if (options.Paper is { } p)
        { (x, y, w, h) = (0, 0, p.Width, p.Height); unit = "mm"; }

        var sb = new StringBuilder();
        sb.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"{N(x)} {N(y)} {N(w)} {N(h)}\" " +
                  $"width=\"{N(w)}{unit}\" height=\"{N(h)}{unit}\"" +
                  $" fill=\"none\" stroke-linecap=\"round\" stroke-linejoin=\"round\">\n");
        if (sheet.Title is not null) sb.Append($"<title>{Esc(sheet.Title)}</title>\n");
        if (options.Background is not null)
            sb.Append($"<rect x=\"{N(x)}\" y=\"{N(y)}\" width=\"{N(w)}\" height=\"{N(h)}\" fill=\"{options.Background}\" stroke=\"none\"/>\n");

        foreach (var layer in sheet.Layers)
        {
            sb.Append($"<g id=\"layer-{Esc(layer.Name)}\" data-layer=\"{Esc(layer.Name)}\">\n");
            // Within a layer, entities keep their order in sheet.Entities. Entities whose Layer
            // matches no layer name are not written.
            foreach (var e in sheet.Entities.Where(e => e.Layer == layer.Name))
                Entity(sb, e, layer, options);
            sb.Append("</g>\n");
        }
        sb.Append("</svg>\n");
        return sb.ToString();
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Maps a layer colour index to hex. An index missing from this table, such as 7, uses the
    /// Foreground option instead.
    /// </summary>
    private static readonly Dictionary<int, string> Aci = new()
    {
        [1] = "#e00000", [2] = "#c8a400", [3] = "#00a000", [4] = "#00a0a0",
        [5] = "#0040e0", [6] = "#c000c0", [8] = "#808080", [9] = "#b0b0b0",
    };

    private static void Entity(StringBuilder sb, IsoEntity e, Layer layer, SvgOptions o)
    {
        var color = Aci.TryGetValue(layer.Color, out var c) ? c : o.Foreground!;
        if (o.Grayscale) color = Grey(color);

        // Weight in drawing units, or in non-scaling pixels with a 0.6 floor.
        var weight = o.WeightsInDrawingUnits
            ? $"stroke=\"{color}\" stroke-width=\"{N(layer.Weight)}\""
            : $"stroke=\"{color}\" stroke-width=\"{N(Math.Max(layer.Weight * o.PixelsPerWeightMm, 0.6))}\" vector-effect=\"non-scaling-stroke\"";
        // Adds data-tag and data-group only when the option is on, and leaves out each one whose
        // value is null.
        var data = o.DataAttributes
            ? (e.Tag is null ? "" : $" data-tag=\"{Esc(e.Tag)}\"") + (e.Group is null ? "" : $" data-group=\"{Esc(e.Group)}\"")
            : "";

        switch (e)
        {
            case IsoLine l:
                sb.Append($"<line x1=\"{N(l.A.X)}\" y1=\"{N(l.A.Y)}\" x2=\"{N(l.B.X)}\" y2=\"{N(l.B.Y)}\" {weight}{Dash(l.Style)}{data}/>\n");
                break;
            case IsoPolyline pl:
            {
                // Produces "x,y x,y ..." pairs.
                var pts = string.Join(" ", pl.Points.Select(q => N(q.X) + "," + N(q.Y)));
                // Closed chooses polygon over polyline. A fill is added only when Filled is set,
                // so otherwise the root's fill="none" applies.
                sb.Append($"<{(pl.Closed ? "polygon" : "polyline")} points=\"{pts}\" {weight}{(pl.Filled ? $" fill=\"{color}\"" : "")}{data}/>\n");
                break;
            }
            case IsoBezier b:
                sb.Append($"<path d=\"M{N(b.A.X)},{N(b.A.Y)} Q{N(b.Control.X)},{N(b.Control.Y)} {N(b.B.X)},{N(b.B.Y)}\" {weight}{data}/>\n");
                break;
            case IsoImage im:
            {
                // Fitted returns two corners, and width and height are their differences.
                // preserveAspectRatio="none" stretches the image to exactly that box.
                var (a, b) = im.Fitted();
                var href = "data:" + im.MediaType + ";base64," + Convert.ToBase64String(im.Data);
                sb.Append($"<image x=\"{N(a.X)}\" y=\"{N(a.Y)}\" width=\"{N(b.X - a.X)}\" height=\"{N(b.Y - a.Y)}\" " +
                          $"href=\"{href}\" preserveAspectRatio=\"none\"" +
                          $"{(o.Grayscale ? " style=\"filter:grayscale(1)\"" : "")}{data}/>\n");
                break;
            }
            case IsoArc ar:
            {
                var s0 = ar.At(ar.StartAngle); var s1 = ar.At(ar.EndAngle);
                // The large-arc flag is set for sweeps over 180 degrees. The sweep flag is always
                // 0.
                var large = ar.Sweep > 180 ? 1 : 0;
                // A full circle cannot be one SVG arc because its start and end points coincide.
                // It is drawn as two half arcs through the point 180 degrees round from the start.
                var d = ar.Sweep >= 359.999
                    ? $"M{N(s0.X)},{N(s0.Y)} A{N(ar.Radius)},{N(ar.Radius)} 0 1 0 {N(ar.At(ar.StartAngle + 180).X)},{N(ar.At(ar.StartAngle + 180).Y)} A{N(ar.Radius)},{N(ar.Radius)} 0 1 0 {N(s0.X)},{N(s0.Y)}"
                    : $"M{N(s0.X)},{N(s0.Y)} A{N(ar.Radius)},{N(ar.Radius)} 0 {large} 0 {N(s1.X)},{N(s1.Y)}";
                sb.Append($"<path d=\"{d}\" {weight}{data}/>\n");
                break;
            }
            case IsoCircle ci:
                sb.Append($"<circle cx=\"{N(ci.Center.X)}\" cy=\"{N(ci.Center.Y)}\" r=\"{N(ci.Radius)}\" {weight}{(ci.Filled ? $" fill=\"{color}\"" : "")}{data}/>\n");
                break;
            case IsoText t:
            {
                var anchor = t.Anchor switch { TextAnchor.Center => "middle", TextAnchor.Right => "end", _ => "start" };
                var transform = $"translate({N(t.At.X)} {N(t.At.Y)})";
                // Rotation and oblique are negated for SVG. Because of the transform order, the
                // skew acts in the text's rotated, translated frame.
                if (t.Rotation != 0) transform += $" rotate({N(-t.Rotation)})";
                if (t.Oblique != 0) transform += $" skewX({N(-t.Oblique)})";
                // MinTextHeight sets a floor on the font size.
                var size = Math.Max(t.Height, o.MinTextHeight);
                sb.Append($"<text transform=\"{transform}\" font-family=\"Arial, Helvetica, sans-serif\" font-size=\"{N(size)}\" " +
                          $"text-anchor=\"{anchor}\" fill=\"{color}\" stroke=\"none\"{data}>{Esc(t.Value)}</text>\n");
                break;
            }
        }
    }

    private static string Dash(LineStyle s) => s switch
    {
        LineStyle.Dashed => " stroke-dasharray=\"8 5\"",
        LineStyle.Center => " stroke-dasharray=\"14 3 3 3\"",
        LineStyle.Dotted => " stroke-dasharray=\"1.5 4\"",
        _ => "",
    };

    /// <summary>Converts a #rrggbb colour to its luma grey, capped at 120; any other
    /// string is returned unchanged.</summary>
    public static string Grey(string hex)
    {
        // Strings other than #rrggbb, such as "#fff" or "red", pass through unchanged.
        if (hex.Length != 7 || hex[0] != '#') return hex;
        var r = Convert.ToInt32(hex.Substring(1, 2), 16);
        var g = Convert.ToInt32(hex.Substring(3, 2), 16);
        var b = Convert.ToInt32(hex.Substring(5, 2), 16);
        // Worked values: #e00000 gives 0.299*224 = 66.98, rounded to 67, which is #434343. #b0b0b0
        // gives 176, which the cap reduces to 120, so #787878.
        var y = (int)Math.Min(Math.Round(0.299 * r + 0.587 * g + 0.114 * b), 120);
        return "#" + y.ToString("x2") + y.ToString("x2") + y.ToString("x2");
    }

    /// <summary>
    /// Gives at most three decimals with a '.' separator in every culture and drops trailing zeros.
    /// For example, 2.0 becomes "2" and 0.12345 becomes "0.123".
    /// </summary>
    private static string N(double v) => v.ToString("0.###", Inv);
    /// <summary>
    /// HTML-encodes the characters &lt;, &gt;, &amp; and quotes, so names and text cannot break out
    /// of an attribute or element.
    /// </summary>
    private static string Esc(string s) => WebUtility.HtmlEncode(s);
}
