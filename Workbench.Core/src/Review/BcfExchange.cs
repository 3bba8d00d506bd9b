using System.Globalization;
using System.Text.Json.Nodes;

namespace Workbench.Core.Review;

/// <summary>
/// The interchange between the BIM viewer's comment objects and BCF topics.
///
/// Topics hold IFC Z-up coordinates; the viewer works Y-up. The conversion between the
/// two is <see cref="ViewerToIfc"/>/<see cref="IfcToViewer"/>. A stored up vector is never
/// read: every incoming camera has its up recomputed by <see cref="UpFor"/>.
/// </summary>
public static class BcfExchange
{
    /// <summary>
    /// Viewer (x, y, z) maps to IFC (x, -z, y); for example viewer (1, 2, 3) becomes IFC (1, -3,
    /// 2), and IfcToViewer turns it back into (1, 2, 3).
    /// </summary>
    public static double[] ViewerToIfc(double[] v) => [v[0], -v[2], v[1]];
    public static double[] IfcToViewer(double[] v) => [v[0], v[2], -v[1]];

    /// The up for a view direction: world up (IFC Z) with its part along the direction
    /// removed, normalised. A direction along world up (looking straight down or up) has
    /// no such up and falls back to (0,1,0), so the result is always a finite vector.
    public static double[] UpFor(double[] direction)
    {
        // The expression computes up minus (up·d)d with up = (0,0,1), so up·d is simply
        // direction[2]; this only yields a unit result when direction is already normalised.
        double along = direction[2];
        double[] up = [-along * direction[0], -along * direction[1], 1 - along * direction[2]];
        double l = Math.Sqrt(up[0] * up[0] + up[1] * up[1] + up[2] * up[2]);
        // A direction of (0,0,±1) leaves up at zero length, so this check guards the division
        // below.
        if (l < 1e-6) return [0, 1, 0];
        return [up[0] / l, up[1] / l, up[2] / l];
    }

    static double[]? ViewerPoint(double[]? ifc) => ifc == null ? null : IfcToViewer(ifc);

    /// The image, when a viewpoint snapshot is a viewer-delivered data URL; anything else
    /// means none stored rather than failing the whole read.
    static byte[]? DataUrl(string url)
    {
        int comma = url.IndexOf(',');
        // The comma is searched before the prefix check, so a non-image URL also returns null
        // without any decoding.
        if (!url.StartsWith("data:image/", StringComparison.Ordinal) || comma < 0) return null;
        try { return Convert.FromBase64String(url[(comma + 1)..]); }
        catch (FormatException) { return null; }
    }

    static double Distance(double[] a, double[] b)
        => Math.Sqrt(Math.Pow(a[0] - b[0], 2) + Math.Pow(a[1] - b[1], 2) + Math.Pow(a[2] - b[2], 2));

    /// The topics as the viewer's comment objects, one comment each.
    public static string ToCommentsJson(IEnumerable<BcfTopic> topics)
    {
        JsonArray list = [];
        int identifier = 0;
        foreach (BcfTopic t in topics)
        {
            // An unpinned topic is placed at the origin, because the viewer row always carries a
            // position.
            double[] anchor = ViewerPoint(t.Pin) ?? new double[3];
            JsonObject row = new()
            {
                ["id"] = ++identifier,
                ["guid"] = t.Guid,
                ["text"] = t.Text,
                ["author"] = t.Author,
                ["created"] = t.Created.ToString("o"),
                ["modified"] = t.Modified?.ToString("o"),
                ["position"] = new JsonArray(anchor[0], anchor[1], anchor[2]),
                ["status"] = t.Status,
                ["priority"] = t.Priority,
                ["assignee"] = t.AssignedTo,
                ["ifcGuid"] = t.IfcGuid ?? "",
                // A binary can only cross as a data URL.
                ["snapshot"] = t.Snapshot == null ? "" : "data:image/png;base64," + Convert.ToBase64String(t.Snapshot)
            };
            if (t.Camera is { } camera)
            {
                // The camera crosses as its eye and a target along the view direction: at
                // the pin's distance (at least 1) for a pinned comment, 3 ahead otherwise.
                // A direction too short to normalise leaves the comment without a camera.
                double[] origin = IfcToViewer(camera.Position), toward = IfcToViewer(camera.Direction);
                // The distance to the anchor is measured in viewer space, since origin and anchor
                // were both converted with IfcToViewer.
                double distanceBack = t.Pin != null ? Math.Max(Distance(origin, anchor), 1) : 3;
                double length = Math.Sqrt(toward[0] * toward[0] + toward[1] * toward[1] + toward[2] * toward[2]);
                // A zero direction would divide by zero and produce NaN coordinates in the target.
                if (length > 1e-9)
                    row["camera"] = new JsonObject
                    {
                        ["p"] = new JsonArray(origin[0], origin[1], origin[2]),
                        ["t"] = new JsonArray(origin[0] + toward[0] / length * distanceBack,
                                              origin[1] + toward[1] / length * distanceBack,
                                              origin[2] + toward[2] / length * distanceBack)
                    };
            }
            list.Add(row);
        }
        return new JsonObject { ["version"] = 2, ["comments"] = list }.ToJsonString();
    }

    /// The viewer's comment objects back as topics.
    public static List<BcfTopic> FromCommentsJson(string json)
    {
        List<BcfTopic> topics = [];
        // Invalid JSON makes JsonNode.Parse throw, while valid JSON without a comments array
        // yields an empty list.
        if (JsonNode.Parse(json)?["comments"] is not JsonArray list) return topics;
        foreach (JsonNode? node in list)
        {
            if (node is not JsonObject o) continue;
            string text = Str(o, "text");
            string first = text.Split('\n')[0].Trim();
            // A title over 80 characters is cut to 77 and given "...", so it is exactly 80 long.
            if (first.Length > 80) first = first[..77] + "...";
            double[]? position = Doubles(o["position"], 3);
            BcfCamera? camera = null;
            if (o["camera"] is JsonObject cam
                && Doubles(cam["p"], 3) is { } origin && Doubles(cam["t"], 3) is { } target)
            {
                // The stored point is the eye; the target only gives the direction. The up
                // is recomputed from that direction.
                double[] toward = { target[0] - origin[0], target[1] - origin[1], target[2] - origin[2] };
                double len = Math.Sqrt(toward[0] * toward[0] + toward[1] * toward[1] + toward[2] * toward[2]);
                // When eye and target coincide there is no direction, so the comment comes back
                // with no camera.
                if (len > 1e-9)
                    camera = new BcfCamera(ViewerToIfc(origin),
                        ViewerToIfc([toward[0] / len, toward[1] / len, toward[2] / len]), UpFor(ViewerToIfc([toward[0] / len, toward[1] / len, toward[2] / len])), 60);
            }
            string guid = Str(o, "guid");
            // A missing or empty guid gets a fresh random one, so reading the same JSON twice
            // gives different topic GUIDs.
            if (guid.Length == 0) guid = Guid.NewGuid().ToString();
            topics.Add(new BcfTopic(guid,
                first.Length > 0 ? first : "(no text)", text, Str(o, "status", "Open"),
                Str(o, "priority", "Normal"), Str(o, "assignee"), Str(o, "author"),
                Date(Str(o, "created")) ?? DateTime.UtcNow, Date(Str(o, "modified")),
                camera, position != null ? ViewerToIfc(position) : null, DataUrl(Str(o, "snapshot")),
                Str(o, "ifcGuid", "") is { Length: > 0 } g ? g : null));
        }
        return topics;
    }

    static string Str(JsonObject o, string name, string fallback = "")
        => o[name] is JsonValue v && v.TryGetValue(out string? value) ? value : fallback;

    static double[]? Doubles(JsonNode? node, int n)
    {
        // The array must have exactly n entries; a wrong length discards the whole point rather
        // than padding it.
        if (node is not JsonArray a || a.Count != n) return null;
        double[] result = new double[n];
        for (int i = 0; i < n; i++)
            if (a[i] is not JsonValue v || !v.TryGetValue(out result[i]) || double.IsNaN(result[i]) || double.IsInfinity(result[i])) return null;
        return result;
    }

    /// <summary>
    /// A text without a zone is read as UTC, and every result is converted to UTC.
    /// </summary>
    static DateTime? Date(string text) => DateTime.TryParse(text, CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime d) ? d : null;
}
