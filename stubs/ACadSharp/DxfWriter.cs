// Stand-in for ACadSharp (not served here): an ASCII DXF writer for the document members the project calls, written from those calls.
using System.Globalization;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.IO;

/// <summary>
/// Writes a document as ASCII DXF (R2000 layout and later): HEADER, TABLES (VPORT, LTYPE, LAYER,
/// STYLE, VIEW, UCS, APPID, DIMSTYLE, BLOCK_RECORD), BLOCKS (model and paper space), ENTITIES,
/// OBJECTS (the root dictionary). Entities written: LINE, ARC, CIRCLE, SOLID, LWPOLYLINE, TEXT,
/// OLE2FRAME, MESH and 3D POLYLINE. Text is UTF-8 from R2007 (AC1021) on, code page 1252 before.
/// </summary>
public sealed class DxfWriter : IDisposable
{
    private readonly string path;
    private readonly CadDocument doc;
    private readonly StringBuilder sb = new();
    private ulong next = 1;

    public DxfWriter(string path, CadDocument document, bool binary)
    {
        // Passing binary = true throws in this stub, unlike ACadSharp, whose DxfWriter then writes
        // a binary DXF.
        if (binary) throw new NotSupportedException("Binary DXF is not written by this build's stand-in for ACadSharp; write ASCII DXF.");
        this.path = path;
        doc = document;
    }

    public void Dispose() { }

    public void Write()
    {
        string root = H(), groups = H(), model = H(), paper = H();
        var entities = doc.ModelSpace.Entities;
        var layers = doc.Layers.Concat(entities.Select(e => e.Layer).OfType<Layer>())
            .GroupBy(l => l.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        var lineTypes = new[] { new LineType("ByBlock"), new LineType("ByLayer"), new LineType("Continuous") }
            .Concat(doc.LineTypes.Where(t => t.Name is not ("ByBlock" or "ByLayer" or "Continuous"))).ToList();
        var styles = new[] { new TextStyle("Standard") { Filename = "txt" } }.Concat(doc.TextStyles.Where(s => s.Name != "Standard")).ToList();

        Section("TABLES");
        Table("VPORT", Array.Empty<object>(), _ => { });
        Table("LTYPE", lineTypes, t =>
        {
            Entry("LTYPE", "AcDbLinetypeTableRecord", t.Name);
            G(3, t.Description); G(72, 65); G(73, t.Segments.Count); G(40, t.Segments.Sum(s => Math.Abs(s.Length)));
            foreach (var s in t.Segments) { G(49, s.Length); G(74, 0); }
        });
        Table("LAYER", layers, l =>
        {
            Entry("LAYER", "AcDbLayerTableRecord", l.Name);
            G(62, l.Color.Index); G(6, "Continuous"); G(370, (int)l.LineWeight);
        });
        Table("STYLE", styles, s =>
        {
            Entry("STYLE", "AcDbTextStyleTableRecord", s.Name);
            G(40, 0.0); G(41, 1.0); G(50, 0.0); G(71, 0); G(42, 2.5); G(3, s.Filename); G(4, "");
        });
        Table("VIEW", Array.Empty<object>(), _ => { });
        Table("UCS", Array.Empty<object>(), _ => { });
        Table("APPID", new[] { "ACAD" }, a => Entry("APPID", "AcDbRegAppTableRecord", a));
        Table("DIMSTYLE", Array.Empty<object>(), _ => { });
        Table("BLOCK_RECORD", new[] { ("*Model_Space", model), ("*Paper_Space", paper) }, b =>
        {
            G(0, "BLOCK_RECORD"); G(5, b.Item2); G(330, tableHandle);
            G(100, "AcDbSymbolTableRecord"); G(100, "AcDbBlockTableRecord"); G(2, b.Item1);
        });
        G(0, "ENDSEC");

        Section("BLOCKS");
        // Only the model and paper space blocks are written, both empty, and only the model space
        // entities go into ENTITIES. ACadSharp's writer also writes the document's other block
        // definitions with their entities.
        foreach (var (name, owner) in new[] { ("*Model_Space", model), ("*Paper_Space", paper) })
        {
            G(0, "BLOCK"); G(5, H()); G(330, owner); G(100, "AcDbEntity");
            if (owner == paper) G(67, 1);
            G(8, "0"); G(100, "AcDbBlockBegin"); G(2, name); G(70, 0); P(10, default); G(3, name); G(1, "");
            G(0, "ENDBLK"); G(5, H()); G(330, owner); G(100, "AcDbEntity");
            if (owner == paper) G(67, 1);
            G(8, "0"); G(100, "AcDbBlockEnd");
        }
        G(0, "ENDSEC");

        Section("ENTITIES");
        // Entity handles start at 100 (hex), above those of the tables and blocks.
        next = Math.Max(next, 0x100);
        foreach (var e in entities) Entity(e, model);
        G(0, "ENDSEC");

        Section("OBJECTS");
        G(0, "DICTIONARY"); G(5, root); G(330, "0"); G(100, "AcDbDictionary"); G(281, 1); G(3, "ACAD_GROUP"); G(350, groups);
        G(0, "DICTIONARY"); G(5, groups); G(330, root); G(100, "AcDbDictionary"); G(281, 1);
        G(0, "ENDSEC");
        G(0, "EOF");

        var body = sb.ToString();
        sb.Clear();
        Section("HEADER");
        // The header here holds only $ACADVER, a fixed $DWGCODEPAGE of ANSI_1252 and $HANDSEED,
        // while ACadSharp writes the document's full set of header variables.
        G(9, "$ACADVER"); G(1, doc.Header.Version.ToString());
        G(9, "$DWGCODEPAGE"); G(3, "ANSI_1252");
        G(9, "$HANDSEED"); G(5, H());
        G(0, "ENDSEC");
        var encoding = doc.Header.Version >= ACadVersion.AC1021 ? new UTF8Encoding(false) : Encoding.GetEncoding(1252);
        File.WriteAllText(path, sb + body, encoding);
    }

    private string tableHandle = "0";

    private string H() => (next++).ToString("X");

    private void G(int code, string value) => sb.Append(code.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append("\r\n").Append(value).Append("\r\n");
    private void G(int code, int value) => G(code, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>Reals always carry a decimal point, so none reads as an integer value.</summary>
    private void G(int code, double value)
    {
        var s = value.ToString("R", CultureInfo.InvariantCulture);
        G(code, s.IndexOfAny(['.', 'E', 'N', 'I']) < 0 ? s + ".0" : s);
    }

    private void P(int code, XYZ p) { G(code, p.X); G(code + 10, p.Y); G(code + 20, p.Z); }

    private void Section(string name) { G(0, "SECTION"); G(2, name); }

    private void Table<T>(string name, IReadOnlyCollection<T> entries, Action<T> entry)
    {
        G(0, "TABLE"); G(2, name); G(5, tableHandle = H()); G(330, "0"); G(100, "AcDbSymbolTable"); G(70, entries.Count);
        if (name == "DIMSTYLE") G(100, "AcDbDimStyleTable");
        foreach (var e in entries) entry(e);
        G(0, "ENDTAB");
    }

    private void Entry(string type, string subclass, string name)
    {
        G(0, type); G(5, H()); G(330, tableHandle); G(100, "AcDbSymbolTableRecord"); G(100, subclass); G(2, name); G(70, 0);
    }

    private string Head(string type, Entity e, string owner)
    {
        var handle = H();
        G(0, type); G(5, handle); G(330, owner); G(100, "AcDbEntity"); G(8, e.Layer?.Name ?? "0");
        if (e.LineType is { } lt) G(6, lt.Name);
        return handle;
    }

    private void Entity(Entity e, string owner)
    {
        var handle = Head(e.ObjectName, e, owner);
        switch (e)
        {
            case Line l:
                G(100, "AcDbLine"); P(10, l.StartPoint); P(11, l.EndPoint);
                break;
            case Circle c:
                G(100, "AcDbCircle"); P(10, c.Center); G(40, c.Radius);
                break;
            case Arc a:
                G(100, "AcDbCircle"); P(10, a.Center); G(40, a.Radius);
                G(100, "AcDbArc"); G(50, a.StartAngle * 180 / Math.PI); G(51, a.EndAngle * 180 / Math.PI);
                break;
            case Solid s:
                G(100, "AcDbTrace"); P(10, s.FirstCorner); P(11, s.SecondCorner); P(12, s.ThirdCorner); P(13, s.FourthCorner);
                break;
            case LwPolyline pl:
                G(100, "AcDbPolyline"); G(90, pl.Vertices.Count); G(70, pl.IsClosed ? 1 : 0);
                if (pl.Elevation != 0) G(38, pl.Elevation);
                foreach (var v in pl.Vertices)
                {
                    G(10, v.Location.X); G(20, v.Location.Y);
                    if (v.StartWidth != 0 || v.EndWidth != 0) { G(40, v.StartWidth); G(41, v.EndWidth); }
                    if (v.Bulge != 0) G(42, v.Bulge);
                }
                break;
            case TextEntity t:
                G(100, "AcDbText"); P(10, t.InsertPoint); G(40, t.Height); G(1, t.Value);
                if (t.Rotation != 0) G(50, t.Rotation * 180 / Math.PI);
                if (t.ObliqueAngle != 0) G(51, t.ObliqueAngle * 180 / Math.PI);
                G(7, t.Style?.Name ?? "Standard");
                if (t.HorizontalAlignment != TextHorizontalAlignment.Left) { G(72, (int)t.HorizontalAlignment); P(11, t.AlignmentPoint); }
                G(100, "AcDbText");
                break;
            case Ole2Frame o:
                // Group 73 (written 0) comes before the data, in the first lines of the entity.
                G(100, "AcDbOle2Frame"); G(70, 2); G(3, o.SourceApplication);
                P(10, o.UpperLeftCorner); P(11, o.LowerRightCorner);
                G(71, (int)o.OleObjectType); G(72, 0); G(73, 0); G(90, o.BinaryData.Length);
                for (var i = 0; i < o.BinaryData.Length; i += 127)
                    G(310, BitConverter.ToString(o.BinaryData, i, Math.Min(127, o.BinaryData.Length - i)).Replace("-", ""));
                G(1, "OLE");
                break;
            case Mesh m:
                G(100, "AcDbSubDMesh"); G(71, 2); G(72, 0); G(91, 0); G(92, m.Vertices.Count);
                foreach (var v in m.Vertices) P(10, v);
                G(93, m.Faces.Sum(f => f.Length + 1));
                foreach (var f in m.Faces) { G(90, f.Length); foreach (var i in f) G(90, i); }
                G(94, 0); G(95, 0); G(90, 0);
                break;
            case Polyline3D p3:
                G(100, "AcDb3dPolyline"); G(66, 1); P(10, default); G(70, 8 | (p3.IsClosed ? 1 : 0));
                foreach (var v in p3.Vertices)
                {
                    Head("VERTEX", e, handle);
                    G(100, "AcDbVertex"); G(100, "AcDb3dPolylineVertex"); P(10, v.Location); G(70, 32);
                }
                Head("SEQEND", e, handle);
                break;
            default:
                // Any kind not listed above (for example POINT, ELLIPSE, SPLINE, INSERT or MTEXT)
                // throws here, whereas ACadSharp's writer writes those entities.
                throw new NotSupportedException($"{e.ObjectName} is not written by this build's stand-in for ACadSharp.");
        }
    }
}
