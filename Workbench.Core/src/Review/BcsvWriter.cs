/*
 * Turns a model diff into smart-view XML: a header element, then one set holding an "All changes"
 * view followed by one view per change kind in the fixed order Added, Moved, Changed, Removed.
 * Build drops items without a Global ID once, reports how many through skipped, and passes each
 * group to View, which writes colouring rules of at most GuidsPerRule GUIDs in the colour the
 * Kinds table gives that kind. Every GUID written comes from hashing text that includes the
 * timestamp, so the same diff, names and now give identical output.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Workbench.Core.Review;

/// A .bcsv written from a comparison: one view per kind of change, every affected element
/// in that kind's own colour.
public static class BcsvWriter
{
    /// <summary>
    /// Written into the header's version element as invariant-culture text.
    /// </summary>
    public const int Version = 8;

    /// Coloured by IfcGUID, so it needs the Global ID the diff joined on. Items without a
    /// Global ID are left out, and counted so the caller can say why a view is short.
    public static string Build(ModelDiffResult diff, string oldName, string newName,
        DateTime? now, out int skipped)
    {
        // The stamp has whole seconds and no zone; passing now pins it and, through it, every
        // generated GUID, while a null now falls back to local time.
        string stamp = (now ?? DateTime.Now).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        skipped = 0;
        StringBuilder text = new();
        XmlWriterSettings settings = new()
        {
            ConformanceLevel = ConformanceLevel.Fragment, Indent = true, IndentChars = "    ",
            OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.Replace
        };
        // Fragment conformance allows two top-level elements, the header and SMARTVIEWSETS, with
        // no common root; the writer must be disposed before text is read so everything is flushed
        // into it.
        using (XmlWriter w = XmlWriter.Create(text, settings))
        {
            // The header is closed before the set opens, so the two stay siblings.
            w.WriteStartElement("bimcollabsmartviewfile"); // no namespace
            w.WriteElementString("version", Version.ToString(CultureInfo.InvariantCulture));
            w.WriteElementString("applicationversion", AppVersion);
            w.WriteEndElement();
            w.WriteStartElement("SMARTVIEWSETS");
            w.WriteStartElement("SMARTVIEWSET");
            w.WriteElementString("TITLE", "Workbench comparison: " + oldName + " -> " + newName);
            w.WriteElementString("DESCRIPTION", "What changed from " + oldName + " to " + newName +
                                 ": " + diff.Count(DiffKind.Added) + " new, " + diff.Count(DiffKind.Moved) + " moved, " +
                                 diff.Count(DiffKind.Changed) + " changed, " + diff.Count(DiffKind.Removed) + " gone.");
            w.WriteElementString("GUID", GuidFor("set|" + oldName + "|" + newName + "|" + stamp));
            w.WriteElementString("MODIFICATIONDATE", stamp);
            w.WriteStartElement("SMARTVIEWS");

            // Example: 10 diff items, 3 with a null or empty GlobalId, give skipped = 3, and 7
            // items reach the views.
            var located = diff.Items.Where(i => !string.IsNullOrEmpty(i.GlobalId)).ToList();
            skipped = diff.Items.Count - located.Count;
            View(w, "All changes", "Every change, each element in the colour of its kind: green new, " +
                 "orange moved, yellow changed, red gone.", stamp, located, "all");
            // Every kind gets a view even when it has no items; that view's RULES element is then
            // empty.
            foreach (DiffKind kind in new[] { DiffKind.Added, DiffKind.Moved, DiffKind.Changed, DiffKind.Removed })
            {
                var part = located.Where(i => i.Kind == kind).ToList();
                // The kind's name is the idPart, so same-sized views written with one stamp still
                // get distinct GUIDs.
                View(w, Kinds[kind].Title, Kinds[kind].Lead, stamp, part, kind.ToString());
            }
            // Closes SMARTVIEWS, SMARTVIEWSET and SMARTVIEWSETS, in that order.
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();
        }
        // The declaration was suppressed in the settings, so it is prepended here by hand.
        return "<?xml version=\"1.0\"?>\n" + text;
    }

    /// GUIDs per colouring rule, so each rule's condition stays readable.
    public const int GuidsPerRule = 100;

    /// <summary>
    /// Any kind that reaches View must be a key here, or the indexer throws KeyNotFoundException;
    /// Title and Lead name the per-kind views, and R, G, B colour their rules.
    /// </summary>
    static readonly Dictionary<DiffKind, (string Title, string Lead, int R, int G, int B)> Kinds = new()
    {
        [DiffKind.Added] = ("New elements", "Elements that are in the new version and not in the old one.", 58, 165, 93),
        [DiffKind.Moved] = ("Moved elements", "Elements that moved from the old version to the new one.", 240, 160, 48),
        [DiffKind.Changed] = ("Changed elements", "Elements whose properties changed.", 232, 212, 74),
        [DiffKind.Removed] = ("Gone elements (open the old version)", "Elements that are in the old version and not in the new one.", 214, 69, 69),
    };

    static void View(XmlWriter w, string title, string description, string stamp,
        IReadOnlyList<DiffItem> items, string idPart)
    {
        w.WriteStartElement("SMARTVIEW");
        w.WriteElementString("TITLE", title);
        w.WriteElementString("DESCRIPTION", description);
        w.WriteElementString("CREATOR", "workbench@workbench.local");
        w.WriteElementString("CREATIONDATE", stamp);
        w.WriteElementString("MODIFIER", "workbench@workbench.local");
        w.WriteElementString("MODIFICATIONDATE", stamp);
        // The GUID depends only on idPart, stamp and item count, so a view whose items change but
        // keep the same count keeps its GUID.
        w.WriteElementString("GUID", GuidFor("view|" + idPart + "|" + stamp + "|" + items.Count));
        w.WriteStartElement("RULES");
        // Kinds are ordered by enum value so rule order is stable; only the "All changes" view can
        // hold several kinds.
        foreach (DiffKind kind in items.Select(i => i.Kind).Distinct().OrderBy(k => (int)k))
        {
            var guids = items.Where(i => i.Kind == kind).Select(i => i.GlobalId).ToList();
            var (_, _, r, g, b) = Kinds[kind];
            // Example: 250 GUIDs of one kind make three rules of 100, 100 and 50.
            for (int start = 0; start < guids.Count; start += GuidsPerRule)
            {
                var batch = guids.Skip(start).Take(GuidsPerRule).ToList();
                w.WriteStartElement("RULE");
                w.WriteElementString("IFCTYPE", "Any");
                w.WriteStartElement("PROPERTY");
                w.WriteElementString("NAME", "GUID");
                w.WriteElementString("PROPERTYSETNAME", "Summary");
                w.WriteElementString("TYPE", "Summary");
                w.WriteElementString("VALUETYPE", "StringValue");
                w.WriteElementString("UNIT", "None");
                w.WriteEndElement();
                w.WriteStartElement("CONDITION");
                // A single GUID uses "Is"; larger batches use "Or" with the GUIDs joined by ", ".
                w.WriteElementString("TYPE", batch.Count == 1 ? "Is" : "Or");
                w.WriteElementString("VALUE", string.Join(", ", batch));
                w.WriteEndElement();
                w.WriteStartElement("ACTION");
                w.WriteElementString("TYPE", "AddSetColored");
                w.WriteElementString("R", r.ToString(CultureInfo.InvariantCulture));
                w.WriteElementString("G", g.ToString(CultureInfo.InvariantCulture));
                w.WriteElementString("B", b.ToString(CultureInfo.InvariantCulture));
                w.WriteElementString("A", "255");
                w.WriteEndElement();
                w.WriteEndElement();
            }
        }
        w.WriteEndElement();
        w.WriteStartElement("INFORMATIONTAKEOFF");
        w.WriteElementString("PROPERTYSETNAME", "None");
        w.WriteElementString("PROPERTYNAME", "None");
        w.WriteElementString("OPERATION", "0");
        w.WriteEndElement();
        w.WriteElementString("EXPLODEMODE", "KeepParentsAndChildren");
        w.WriteEndElement();
    }

    const string AppVersion = "Win - Version: 9.9 (build 9.9.3.0)";

    /// A stable GUID for the same text, so writing the same comparison again yields the
    /// same identifiers.
    static string GuidFor(string text)
    {
        // The 16-byte hash exactly fills a Guid, so the same text always maps to the same
        // identifier.
        return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToString();
    }
}
