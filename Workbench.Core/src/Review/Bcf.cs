/*
 * Converts between a BCF ZIP stream and a list of BcfTopic records, in both directions. Write
 * makes one folder per topic with a markup file, plus a viewpoint and a snapshot only when the
 * topic has a camera. It maps status and priority words outward and stores the pin as a label.
 * Read walks every markup entry, maps those words back, rebuilds the text, pin, camera and
 * snapshot, and records each issue it cannot read in a problems list rather than stopping. Neither
 * method closes the caller's stream.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Workbench.Core.Review;

/// <summary>
/// Reading and writing BCF, the format issues take when they travel between programmes.
///
/// A BCF file is a ZIP: one folder per issue holding `markup.bcf` (title, status, who, when,
/// the comment), `viewpoint.bcfv` (where the camera stands), and, here, a `snapshot.png`
/// of what the camera saw.
///
/// Written with `System.IO.Compression` and `System.Xml.Linq`.
/// </summary>
public static class Bcf
{
    /// <summary>
    /// Written both as the VersionId attribute and as the DetailedVersion element of bcf.version.
    /// </summary>
    public const string Version = "2.1";

    /// <summary>
    /// All numbers and dates are written and parsed with this culture, so a machine set to a comma
    /// decimal separator still writes 1.5 rather than 1,5, which would also break the comma-split
    /// pin label.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // The markup word and our word are not the same set: BCF has "In Progress" (with a space) and
    // "Closed", we have "InProgress" and "Rejected".
    public static string StatusToBcf(string status) => status switch
    {
        "InProgress" => "In Progress",
        "Resolved" => "Resolved",
        "Rejected" => "Closed",
        _ => "Open",
    };

    /// <summary>
    /// Normalises the word by trimming it, removing spaces and hyphens and lowercasing, so "In
    /// Progress", "in-progress" and "INPROGRESS" all match "inprogress"; a null word becomes empty
    /// and so maps to "Open". Write turns Rejected into Closed plus a Rejected label, and the label
    /// check here turns that pair back into Rejected.
    /// </summary>
    public static string StatusFromBcf(string word, IEnumerable<string>? labels = null)
    {
        string w = (word ?? "").Trim().Replace(" ", "").Replace("-", "").ToLowerInvariant();
        // The comparison with true makes a null labels list count as not rejected.
        bool rejected = labels?.Any(l => string.Equals(l.Trim(), "rejected", StringComparison.OrdinalIgnoreCase)) == true;
        return w switch
        {
            "inprogress" or "assigned" or "active" => "InProgress",
            "resolved" or "fixed" or "done" => "Resolved",
            "closed" => rejected ? "Rejected" : "Resolved",     // closed without the tag = accepted the fix
            "rejected" or "wontfix" => "Rejected",
            _ => "Open",                                        // info / unknown = still to be done
        };
    }

    /// <summary>
    /// Only High and Low pass through unchanged; any other value, null included, is written as
    /// Normal.
    /// </summary>
    public static string PriorityToBcf(string priority) => priority switch
    {
        "High" => "High",
        "Low" => "Low",
        _ => "Normal",
    };

    /// <summary>
    /// Unlike the status mapping, this trims and lowercases but keeps inner spaces, so an unlisted
    /// word becomes Normal.
    /// </summary>
    public static string PriorityFromBcf(string word) => (word ?? "").Trim().ToLowerInvariant() switch
    {
        "high" or "critical" or "major" or "urgent" or "blocker" => "High",
        "minor" or "trivial" or "low" => "Low",
        _ => "Normal",
    };

    // Our pin position has no element in BCF 2.1, so it travels as a label with a prefix.
    private const string PinLabel = "wb-pin:";

    /// <summary>
    /// leaveOpen keeps the caller's stream usable after the archive is disposed; the ZIP is only
    /// complete once this method returns and the archive is disposed.
    /// </summary>
    public static void Write(Stream output, IEnumerable<BcfTopic> topics)
    {
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);

        Add(zip, "bcf.version", new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement("Version",
                new XAttribute("VersionId", Version),
                new XElement("DetailedVersion", Version))));

        foreach (var t in topics)
        {
            // The topic's own Guid names its folder and is also written as the Topic Guid, which
            // Read prefers over the folder name.
            string guid = t.Guid;
            // The viewpoint and comment ids are new on every call, so writing the same topic twice
            // gives different ids.
            string viewpointId = Guid.NewGuid().ToString();
            string commentId = Guid.NewGuid().ToString();

            var labels = new List<XElement>();
            if (t.Status == "Rejected") labels.Add(new XElement("Labels", "Rejected"));
            // The pin is written only when it has exactly three values; "R" makes each double
            // parse back to the same value, e.g. [1.5, -2, 0.25] becomes "wb-pin:1.5,-2,0.25".
            if (t.Pin is { Length: 3 })
                labels.Add(new XElement("Labels", PinLabel + string.Join(",", t.Pin.Select(v => v.ToString("R", Inv)))));

            var topic = new XElement("Topic",
                new XAttribute("Guid", t.Guid),
                new XAttribute("TopicType", "Issue"),
                new XAttribute("TopicStatus", StatusToBcf(t.Status)),
                new XElement("Title", t.Title),
                new XElement("Priority", PriorityToBcf(t.Priority)));
            foreach (var label in labels) topic.Add(label);
            topic.Add(
                new XElement("CreationDate", Date(t.Created)),
                new XElement("CreationAuthor", t.Author));
            // The topic has a single author, so it is also given as the modified author.
            if (t.Modified is { } m)
            {
                topic.Add(new XElement("ModifiedDate", Date(m)));
                topic.Add(new XElement("ModifiedAuthor", t.Author));
            }
            // A blank assignee leaves the element out; on reading, a missing AssignedTo comes back
            // as an empty string.
            if (!string.IsNullOrWhiteSpace(t.AssignedTo))
                topic.Add(new XElement("AssignedTo", t.AssignedTo));
            topic.Add(new XElement("Description", t.Text));

            // markup.bcf names the topic, holds its comment, and points at its viewpoint and
            // snapshot.
            var markup = new XElement("Markup",
                new XElement("Header"),
                topic,
                new XElement("Comment",
                    new XAttribute("Guid", commentId),
                    new XElement("Date", Date(t.Created)),
                    new XElement("Author", t.Author),
                    new XElement("Comment", t.Text),
                    new XElement("Topic", new XAttribute("Guid", t.Guid)),
                    t.Camera is not null ? new XElement("Viewpoint", new XAttribute("Guid", viewpointId)) : null),
                t.Camera is not null
                    ? new XElement("Viewpoints",
                        new XAttribute("Guid", viewpointId),
                        new XElement("Viewpoint", "viewpoint.bcfv"),
                        t.Snapshot is not null ? new XElement("Snapshot", "snapshot.png") : null)
                    : null);
            Add(zip, $"{guid}/markup.bcf", new XDocument(new XDeclaration("1.0", "UTF-8", null), markup));

            // The same viewpointId is used by the comment's Viewpoint reference, the Viewpoints
            // entry and the VisualizationInfo, which ties the three together.
            if (t.Camera is { } cam)
            {
                var components = new XElement("Components");
                // Read takes the first Component under a Selection, so this IfcGuid comes back on
                // reading.
                if (!string.IsNullOrEmpty(t.IfcGuid))
                    components.Add(new XElement("Selection",
                        new XElement("Component", new XAttribute("IfcGuid", t.IfcGuid))));
                components.Add(new XElement("Visibility", new XAttribute("DefaultVisibility", "true")));

                var info = new XElement("VisualizationInfo",
                    new XAttribute("Guid", viewpointId),
                    components,
                    new XElement("PerspectiveCamera",
                        Vec("CameraViewPoint", cam.Position),
                        Vec("CameraDirection", cam.Direction),
                        Vec("CameraUpVector", cam.Up),
                        new XElement("FieldOfView", Num(cam.FieldOfViewDeg))));
                Add(zip, $"{guid}/viewpoint.bcfv", new XDocument(new XDeclaration("1.0", "UTF-8", null), info));
            }
            // The markup names the snapshot only inside Viewpoints, which exists only with a
            // camera, so a snapshot on a topic without a camera is not written.
            if (t.Camera is not null && t.Snapshot is not null)
            {
                // Already a PNG: storing it compressed again saves nothing and costs time.
                using var stream = zip.CreateEntry($"{guid}/snapshot.png", CompressionLevel.NoCompression).Open();
                stream.Write(t.Snapshot, 0, t.Snapshot.Length);
            }
        }

        string Num(double v) => v.ToString("R", Inv);
        // Reads indexes 0 to 2, so each camera vector must have at least three values.
        XElement Vec(string name, double[] v) => new(name,
            new XElement("X", Num(v[0])), new XElement("Y", Num(v[1])), new XElement("Z", Num(v[2])));
    }

    /// <summary>
    /// Always writes UTC with milliseconds and a Z suffix; ToUniversalTime treats a DateTime of
    /// unspecified kind as local time.
    /// </summary>
    private static string Date(DateTime d) =>
        d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", Inv);

    /// <summary>
    /// UTF8Encoding(false) writes no byte order mark. The writer is disposed before the entry
    /// stream, so it flushes before the entry closes.
    /// </summary>
    private static void Add(ZipArchive zip, string name, XDocument doc)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        doc.Save(writer);
    }

    /// <summary>
    /// Only a stream that is not a ZIP, or a ZIP with no bcf.version, throws. A broken issue is
    /// skipped and described in problems. When the caller passes no list, those messages go to a
    /// local list and are lost.
    /// </summary>
    public static List<BcfTopic> Read(Stream input, List<string>? problems = null)
    {
        problems ??= [];
        ZipArchive zip;
        // The archive constructor reports a non-ZIP stream as InvalidDataException; it is rethrown
        // with a plainer message.
        try { zip = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: true); }
        catch (InvalidDataException) { throw new InvalidDataException("This is not a BCF file (it is not a ZIP)."); }

        using (zip)
        {
            // Only the presence of bcf.version is checked; its version is not read.
            if (zip.GetEntry("bcf.version") is null)
                throw new InvalidDataException("This is not a BCF file (there is no bcf.version).");

            var topics = new List<BcfTopic>();
            // Only markup files inside a folder match; a markup.bcf at the archive root has no
            // slash before it and is ignored.
            foreach (var entry in zip.Entries.Where(e => e.FullName.EndsWith("/markup.bcf", StringComparison.OrdinalIgnoreCase)))
            {
                // Keeps the trailing slash, e.g. "abc/markup.bcf" gives "abc/", so viewpoint and
                // snapshot names can be appended directly.
                string folder = entry.FullName[..^"markup.bcf".Length];
                try
                {
                    var markup = Load(entry).Root!;
                    var topicEl = markup.Element("Topic") ?? throw new InvalidDataException("no Topic");
                    // Without a Guid attribute the folder name is used, e.g. "abc/" gives "abc".
                    string guid = topicEl.Attribute("Guid")?.Value ?? folder.TrimEnd('/');
                    var labels = topicEl.Elements("Labels").Select(l => l.Value.Trim()).ToList();

                    // The text of an issue may sit in its Description, in its comments, or in
                    // both. Read them all: without a Description the first comment is the body.
                    var comments = markup.Elements("Comment")
                        .Select(c => (
                            Author: Text(c.Element("Author")),
                            Text: Text(c.Element("Comment")),
                            Date: ParseDate(Text(c.Element("Date")))))
                        .ToList();

                    string body = Text(topicEl.Element("Description"));

                    // A comment that repeats the description word for word is skipped rather than
                    // printing the question twice.
                    var others = comments.Where(c => c.Text.Length > 0 && c.Text != body).ToList();
                    // Only when there is no description is the first remaining comment promoted to
                    // the body and taken out of the list.
                    if (body.Length == 0 && others.Count > 0)
                    {
                        body = others[0].Text;
                        others.RemoveAt(0);
                    }

                    // Each other comment becomes a line of its own, e.g. body "Door clash" and a
                    // comment "Moved" by author "QA" give "Door clash\n- QA: Moved".
                    var text = new StringBuilder(body);
                    foreach (var c in others)
                        text.Append("\n- ").Append(c.Author.Length > 0 ? c.Author + ": " : "").Append(c.Text);

                    // The pin rides in the labels we wrote; if it is missing the issue still
                    // arrives, just without a marker.
                    double[]? pin = null;
                    // Only the first label with the exact, case-sensitive prefix is used.
                    if (labels.FirstOrDefault(l => l.StartsWith(PinLabel, StringComparison.Ordinal)) is { } pinLabel)
                    {
                        string[] parts = pinLabel[PinLabel.Length..].Split(',');
                        // Anything other than exactly three parseable parts leaves pin null, so
                        // the camera fallback below can still supply one.
                        if (parts.Length == 3 && parts.All(p => double.TryParse(p, NumberStyles.Float, Inv, out _)))
                            pin = parts.Select(p => double.Parse(p, Inv)).ToArray();
                    }

                    // The camera comes from the first viewpoint the markup names, or from the
                    // default file name when it names none.
                    BcfCamera? camera = null;
                    byte[]? png = null;
                    string? ifcGuid = null;

                    // The name is relative to the issue's folder; an empty Viewpoint element is
                    // skipped in favour of a later one.
                    string viewpointName = (from v in markup.Elements("Viewpoints")
                                            let name = Text(v.Element("Viewpoint"))
                                            where name.Length > 0
                                            select name).FirstOrDefault() ?? "viewpoint.bcfv";

                    // The object a viewpoint speaks of is the first component it selects or
                    // marks as selected.
                    if (zip.GetEntry(folder + viewpointName) is { } vpEntry)
                    {
                        var info = Load(vpEntry).Root!;
                        camera = ReadCamera(info);
                        // The first Component in document order wins, whether it sits under
                        // Selection or carries Selected="true".
                        ifcGuid = info.Descendants("Component")
                            .FirstOrDefault(c => c.Parent?.Name == "Selection"
                                                 || string.Equals(c.Attribute("Selected")?.Value, "true", StringComparison.OrdinalIgnoreCase))
                            ?.Attribute("IfcGuid")?.Value;
                    }

                    // Unlike the viewpoint, the snapshot has no default file name, so it is read
                    // only when the markup names one.
                    string? snapshotName = (from v in markup.Elements("Viewpoints")
                                            let name = Text(v.Element("Snapshot"))
                                            where name.Length > 0
                                            select name).FirstOrDefault();
                    if (snapshotName is not null
                        && zip.GetEntry(folder + snapshotName) is { } pngEntry
                        && pngEntry.Length is > 0 and < 20_000_000)
                    {
                        using var s = pngEntry.Open();
                        using var ms = new MemoryStream();
                        s.CopyTo(ms);
                        png = ms.ToArray();
                    }

                    // An issue without a pin but with a camera gets one three units in front of
                    // the camera.
                    if (pin is null && camera is not null)
                        pin = [.. Enumerable.Range(0, 3).Select(i => camera.Position[i] + camera.Direction[i] * 3.0)];

                    // The title falls back to the first line of the body before other comments are
                    // appended, e.g. "Gap\nat stair" gives "Gap".
                    string title = Text(topicEl.Element("Title"));
                    if (title.Length == 0)
                        title = body.Length > 0 ? body.Split('\n')[0] : "(no title)";

                    string author = Text(topicEl.Element("CreationAuthor"));

                    // A missing or unparseable creation date becomes the current UTC time, while a
                    // missing modified date stays null.
                    topics.Add(new BcfTopic(
                        Guid: guid,
                        Title: title,
                        Text: text.ToString(),
                        Status: StatusFromBcf(topicEl.Attribute("TopicStatus")?.Value ?? "", labels),
                        Priority: PriorityFromBcf(Text(topicEl.Element("Priority"))),
                        AssignedTo: Text(topicEl.Element("AssignedTo")),
                        Author: author,
                        Created: ParseDate(Text(topicEl.Element("CreationDate"))) ?? DateTime.UtcNow,
                        Modified: ParseDate(Text(topicEl.Element("ModifiedDate"))),
                        Camera: camera,
                        Pin: pin,
                        Snapshot: png,
                        IfcGuid: ifcGuid));
                }
                catch (Exception ex) when (ex is InvalidDataException or XmlException or FormatException)
                {
                    // Only these three exception types skip an issue; any other exception stops
                    // the whole read.
                    problems.Add($"Issue {folder.TrimEnd('/')} was not read: {ex.Message}");
                }
            }
            // Topics come back in the order of their entries in the ZIP.
            return topics;
        }
    }

    private static XDocument Load(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }

    /// <summary>
    /// Text with no zone is taken as UTC and text with a zone is converted, so the result is always
    /// UTC; empty text gives null.
    /// </summary>
    private static DateTime? ParseDate(string text) =>
        DateTime.TryParse(text, Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
            ? d
            : null;

    /// <summary>
    /// A missing element reads as an empty string, so callers test Length instead of null.
    /// </summary>
    internal static string Text(XElement? e) => e?.Value.Trim() ?? "";

    /// <summary>
    /// A perspective camera is preferred over an orthogonal one. An orthogonal camera normally has
    /// no FieldOfView, so it gets the default below.
    /// </summary>
    private static BcfCamera? ReadCamera(XElement info)
    {
        var cam = info.Element("PerspectiveCamera") ?? info.Element("OrthogonalCamera");
        if (cam is null) return null;

        static XElement? Vec(XElement c, string name) => c.Element(name);

        double[]? Read(XElement? v)
        {
            if (v is null) return null;
            // A missing or unparseable axis becomes NaN, and any NaN rejects the whole vector, so
            // a literal "NaN" in the file is rejected too.
            double[] r =
            [
                double.TryParse(v.Element("X")?.Value.Trim(), NumberStyles.Float, Inv, out var x) ? x : double.NaN,
                double.TryParse(v.Element("Y")?.Value.Trim(), NumberStyles.Float, Inv, out var y) ? y : double.NaN,
                double.TryParse(v.Element("Z")?.Value.Trim(), NumberStyles.Float, Inv, out var z) ? z : double.NaN,
            ];
            return r.Any(double.IsNaN) ? null : r;
        }

        var position = Read(Vec(cam, "CameraViewPoint"));
        var direction = Read(Vec(cam, "CameraDirection"));
        // A missing or unreadable up vector defaults to Z up.
        var up = Read(Vec(cam, "CameraUpVector")) ?? [0, 0, 1];
        double fov = double.TryParse(cam.Element("FieldOfView")?.Value.Trim(), NumberStyles.Float, Inv, out var f) ? f : 60.0;

        // Without both position and direction there is no camera, so Read then gives the issue no
        // camera-based pin or viewpoint.
        return position is null || direction is null
            ? null
            : new BcfCamera(position, direction, up, fov);
    }
}
