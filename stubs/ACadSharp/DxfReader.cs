// Stand-in for ACadSharp (not served here): an ASCII DXF reader giving the document members the project calls, written from those calls.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp.Entities;
using ACadSharp.Entities.ProxyGraphics;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.IO;

/// <summary>
/// Reads an ASCII DXF: $ACADVER, the LAYER table, the blocks with their base points and
/// entities, the model space entities (paper space ones are left out), inserts with their
/// attributes, extended data and proxy graphics. Entity kinds it does not decode keep their
/// name and proxy graphics. Text is UTF-8 from R2007 (AC1021) on, code page 1252 before.
/// </summary>
public sealed class DxfReader : IDisposable
{
    private readonly string path;
    private CadDocument doc = new();
    private readonly Dictionary<string, BlockRecord> blocks = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(Insert Insert, string Name)> inserts = new();

    internal DxfReader(string path) => this.path = path;

    public void Dispose() { }

    public CadDocument Read()
    {
        var bytes = File.ReadAllBytes(path);
        var head = Encoding.GetEncoding(28591).GetString(bytes, 0, Math.Min(bytes.Length, 4096));
        // A binary DXF is refused with NotSupportedException in this stub, unlike ACadSharp, whose
        // DxfReader reads binary DXF as well as ASCII.
        if (head.StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal))
            throw new NotSupportedException($"{Path.GetFileName(path)} is a binary DXF, which this build's stand-in does not read; save it as ASCII DXF.");
        var version = Regex.Match(head, @"\$ACADVER\s*\r?\n\s*1\r?\n(AC\d{4})") is { Success: true } m && Enum.TryParse<ACadVersion>(m.Groups[1].Value, out var v) ? v : ACadVersion.AC1009;
        var text = (version >= ACadVersion.AC1021 ? Encoding.UTF8 : Encoding.GetEncoding(1252)).GetString(bytes).TrimStart('\uFEFF');
        doc = new CadDocument(version);
        blocks[doc.ModelSpace.Name] = doc.ModelSpace;
        var records = Records(text);

        string section = "";
        BlockRecord? block = null;
        for (var k = 0; k < records.Count;)
        {
            var r = records[k++];
            switch (r.Type)
            {
                case "SECTION": section = r.S(2) ?? ""; continue;
                case "ENDSEC": section = ""; continue;
                case "EOF": k = records.Count; continue;
            }
            // Only the TABLES, BLOCKS and ENTITIES sections are read here, and from TABLES only
            // the LAYER entries (their name, colour and line weight). ACadSharp also fills in the
            // line types, text styles and other tables, and reads the OBJECTS section.
            if (section == "TABLES" && r.Type == "LAYER")
            {
                var layer = new Layer(r.S(2) ?? "") { Color = new Color((short)r.I(62, 7)) };
                if (r.S(370) is not null) layer.LineWeight = (LineWeightType)r.I(370);
                doc.Layers.Add(layer);
            }
            else if (section == "BLOCKS" && r.Type == "BLOCK")
            {
                var name = r.S(2) ?? "";
                if (!blocks.TryGetValue(name, out block)) blocks[name] = block = new BlockRecord(name);
                block.BasePoint = r.P(10);
            }
            else if (section == "BLOCKS" && r.Type == "ENDBLK") block = null;
            else if (section is "BLOCKS" or "ENTITIES")
            {
                var entity = Entity(r, records, ref k, version);
                // An entity flagged with group 67 = 1 (paper space) gets no owner and is dropped
                // in this stub, whereas ACadSharp keeps it in the paper space block.
                var owner = section == "BLOCKS" ? block : r.I(67) == 1 ? null : doc.ModelSpace;
                if (entity is not null) owner?.Entities.Add(entity);
            }
        }
        foreach (var (insert, name) in inserts)
            insert.Block = blocks.TryGetValue(name, out var b) ? b : new BlockRecord(name);
        return doc;
    }

    private sealed class Record(string type)
    {
        public readonly string Type = type;
        public readonly List<(int Code, string Value)> Pairs = new();

        public string? S(int code) => Pairs.FindIndex(p => p.Code == code) is var i and >= 0 ? Pairs[i].Value : null;
        public double D(int code, double fallback = 0) => S(code) is { } v ? Number(v) : fallback;
        public int I(int code, int fallback = 0) => S(code) is { } v ? int.Parse(v, NumberStyles.Integer, CultureInfo.InvariantCulture) : fallback;
        public XYZ P(int code, XYZ fallback = default) => S(code) is null ? fallback : new(D(code), D(code + 10), D(code + 20));

        /// <summary>Every point under <paramref name="code"/> in order, its Y and Z read from the pairs that follow.</summary>
        public List<XYZ> Points(int code)
        {
            var points = new List<XYZ>();
            for (var i = 0; i < Pairs.Count; i++)
                if (Pairs[i].Code == code) points.Add(PointAt(i));
            return points;
        }

        public XYZ PointAt(int i)
        {
            var code = Pairs[i].Code;
            double Next(int j, int c) => j < Pairs.Count && Pairs[j].Code == c ? Number(Pairs[j].Value) : 0;
            return new XYZ(Number(Pairs[i].Value), Next(i + 1, code + 10), Next(i + 2, code + 20));
        }
    }

    private static double Number(string v) => double.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>The group code/value pairs, cut at every group code 0.</summary>
    private List<Record> Records(string text)
    {
        var lines = text.Split('\n');
        var records = new List<Record>();
        for (var i = 0; i + 1 < lines.Length; i += 2)
        {
            if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
                throw new InvalidDataException($"{Path.GetFileName(path)} is not an ASCII DXF file: line {i + 1} is not a group code.");
            var value = lines[i + 1].TrimEnd('\r');
            if (code == 0) records.Add(new Record(value.Trim()));
            else if (records.Count > 0) records[records.Count - 1].Pairs.Add((code, value));
        }
        return records;
    }

    /// <summary>One entity from records[k - 1]; a POLYLINE takes its VERTEX records and an INSERT its ATTRIB records, up to SEQEND.</summary>
    private Entity? Entity(Record r, List<Record> records, ref int k, ACadVersion version)
    {
        var followers = new List<Record>();
        if (r.Type is "POLYLINE" or "INSERT")
        {
            var follower = r.Type == "POLYLINE" ? "VERTEX" : "ATTRIB";
            while (k < records.Count && records[k].Type == follower) followers.Add(records[k++]);
            if (k < records.Count && records[k].Type == "SEQEND") k++;
        }
        if (r.Type is "VERTEX" or "ATTRIB" or "SEQEND") return null;
        var z = new XYZ(0, 0, 1);
        Entity e = r.Type switch
        {
            "LINE" => new Line { StartPoint = r.P(10), EndPoint = r.P(11) },
            "POINT" => new Point { Location = r.P(10) },
            "CIRCLE" => new Circle { Center = r.P(10), Radius = r.D(40), Normal = r.P(210, z) },
            "ARC" => new Arc { Center = r.P(10), Radius = r.D(40), Normal = r.P(210, z), StartAngle = r.D(50) * Math.PI / 180, EndAngle = r.D(51) * Math.PI / 180 },
            "ELLIPSE" => new Ellipse { Center = r.P(10), MajorAxisEndPoint = r.P(11), Normal = r.P(210, z), RadiusRatio = r.D(40, 1), StartParameter = r.D(41), EndParameter = r.D(42, 2 * Math.PI) },
            "SPLINE" => Spline(r),
            "3DFACE" => new Face3D { FirstCorner = r.P(10), SecondCorner = r.P(11), ThirdCorner = r.P(12), FourthCorner = r.P(13, r.P(12)) },
            "SOLID" => new Solid { FirstCorner = r.P(10), SecondCorner = r.P(11), ThirdCorner = r.P(12), FourthCorner = r.P(13, r.P(12)) },
            "LWPOLYLINE" => LwPolyline(r),
            "POLYLINE" => Polyline(r, followers),
            "MLINE" => MLine(r),
            "LEADER" => Leader(r),
            "TEXT" => new TextEntity { Value = r.S(1) ?? "", InsertPoint = r.P(10), Height = r.D(40, 1) },
            "MTEXT" => new MText { InsertPoint = r.P(10), Value = string.Concat(r.Pairs.Where(p => p.Code == 3).Select(p => p.Value)) + r.S(1) },
            "MESH" => Mesh(r),
            "INSERT" => Insert(r, followers, version),
            _ => new UnknownEntity(r.Type),
        };
        Common(e, r, version);
        return e;
    }

    /// <summary>Handle, layer, proxy graphics (92 or 160, then 310 in AcDbEntity or AcDbProxyEntity) and extended data (from 1001 on).</summary>
    private void Common(Entity e, Record r, ACadVersion version)
    {
        e.Handle = r.S(5) is { } h ? ulong.Parse(h.Trim(), NumberStyles.HexNumber) : 0;
        var layerName = r.S(8) ?? "0";
        e.Layer = doc.Layers.Find(layerName);
        if (e.Layer is null) doc.Layers.Add(e.Layer = new Layer(layerName));

        var subclass = "";
        var pairs = r.Pairs;
        for (var i = 0; i < pairs.Count; i++)
        {
            var (code, value) = pairs[i];
            if (code == 100) subclass = value;
            else if (code is 92 or 160 && subclass is "AcDbEntity" or "AcDbProxyEntity" && e.ProxyGeometries.Count == 0)
            {
                var graphics = new List<byte>();
                for (; i + 1 < pairs.Count && pairs[i + 1].Code == 310; i++) graphics.AddRange(Hex(pairs[i + 1].Value));
                if (graphics.Count > 0) e.ProxyGeometries = ProxyGraphicsDecoder.Decode(graphics.ToArray(), version);
            }
            else if (code >= 1000) { ExtendedData(e, pairs, i); break; }
        }
    }

    private static void ExtendedData(Entity e, List<(int Code, string Value)> pairs, int from)
    {
        XData.ExtendedData? data = null;
        for (var i = from; i < pairs.Count; i++)
        {
            var (code, value) = pairs[i];
            object? raw = code switch
            {
                1001 => null,
                1004 => Hex(value),
                >= 1010 and <= 1013 => new XYZ(Number(value), i + 1 < pairs.Count && pairs[i + 1].Code == code + 10 ? Number(pairs[++i].Value) : 0,
                    i + 1 < pairs.Count && pairs[i + 1].Code == code + 20 ? Number(pairs[++i].Value) : 0),
                >= 1040 and <= 1042 => Number(value),
                1070 => short.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture),
                1071 => int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture),
                _ => value,
            };
            if (code == 1001) data = e.ExtendedData.Add(value);
            else data?.Records.Add(new XData.ExtendedDataRecord(raw!));
        }
    }

    private static byte[] Hex(string hex)
    {
        hex = hex.Trim();
        var bytes = new byte[hex.Length / 2];
        for (var i = 0; i < bytes.Length; i++) bytes[i] = byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber);
        return bytes;
    }

    private static Spline Spline(Record r)
    {
        var s = new Spline { Degree = r.I(71) };
        foreach (var (code, value) in r.Pairs)
            if (code == 40) s.Knots.Add(Number(value));
            else if (code == 41) s.Weights.Add(Number(value));
        s.ControlPoints.AddRange(r.Points(10));
        s.FitPoints.AddRange(r.Points(11));
        return s;
    }

    private static LwPolyline LwPolyline(Record r)
    {
        var pl = new LwPolyline { IsClosed = (r.I(70) & 1) != 0, Elevation = r.D(38) };
        foreach (var p in r.Points(10)) pl.Vertices.Add(new LwPolyline.Vertex(new XY(p.X, p.Y)));
        var n = -1;
        foreach (var (code, value) in r.Pairs)
        {
            if (code == 10) n++;
            else if (n < 0 || code is < 40 or > 42) continue;
            else if (code == 40) pl.Vertices[n].StartWidth = Number(value);
            else if (code == 41) pl.Vertices[n].EndWidth = Number(value);
            else pl.Vertices[n].Bulge = Number(value);
        }
        return pl;
    }

    /// <summary>POLYLINE flags: 1 closed, 8 3D polyline, 16 polygon mesh, 64 polyface mesh. Spline frame vertices (16) are left out.</summary>
    private static Entity Polyline(Record r, List<Record> vertices)
    {
        var flags = r.I(70);
        var closed = (flags & 1) != 0;
        IEnumerable<Vertex> Plain() => vertices.Where(v => (v.I(70) & 16) == 0).Select(v => new Vertex { Location = v.P(10) });
        if ((flags & 64) != 0)
        {
            var pf = new PolyfaceMesh();
            foreach (var v in vertices)
                if ((v.I(70) & 64) != 0) pf.Vertices.Add(new Vertex { Location = v.P(10) });
                else pf.Faces.Add(new VertexFaceRecord { Index1 = (short)v.I(71), Index2 = (short)v.I(72), Index3 = (short)v.I(73), Index4 = (short)v.I(74) });
            return pf;
        }
        if ((flags & 16) != 0)
        {
            var pm = new PolygonMesh { MVertexCount = (short)r.I(71), NVertexCount = (short)r.I(72) };
            pm.Vertices.AddRange(vertices.Select(v => new Vertex { Location = v.P(10) }));
            return pm;
        }
        if ((flags & 8) != 0)
        {
            var p3 = new Polyline3D { IsClosed = closed };
            p3.Vertices.AddRange(Plain());
            return p3;
        }
        var p2 = new Polyline2D { IsClosed = closed, Elevation = r.P(10).Z };
        p2.Vertices.AddRange(Plain());
        return p2;
    }

    private static Leader Leader(Record r)
    {
        var leader = new Leader();
        leader.Vertices.AddRange(r.Points(10));
        return leader;
    }

    private static MLine MLine(Record r)
    {
        var ml = new MLine { Flags = (MLineFlags)r.I(71) };
        ml.Vertices.AddRange(r.Points(11).Select(p => new MLine.Vertex { Position = p }));
        return ml;
    }

    /// <summary>AcDbSubDMesh: 92 vertex count, the vertices (10), 93 face list size, then per face its corner count and corners (90).</summary>
    private static Mesh Mesh(Record r)
    {
        var mesh = new Mesh();
        var pairs = r.Pairs;
        var i = pairs.FindIndex(p => p.Code == 100 && p.Value == "AcDbSubDMesh");
        i = pairs.FindIndex(Math.Max(i, 0), p => p.Code == 92);
        if (i < 0) return mesh;
        for (var n = int.Parse(pairs[i].Value.Trim(), CultureInfo.InvariantCulture); n > 0; n--)
        {
            i = pairs.FindIndex(i + 1, p => p.Code == 10);
            mesh.Vertices.Add(r.PointAt(i));
        }
        i = pairs.FindIndex(i + 1, p => p.Code == 93);
        if (i < 0) return mesh;
        var list = pairs.Skip(i + 1).Take(int.Parse(pairs[i].Value.Trim(), CultureInfo.InvariantCulture))
            .Select(p => int.Parse(p.Value.Trim(), CultureInfo.InvariantCulture)).ToList();
        for (var j = 0; j < list.Count; j += list[j] + 1)
            mesh.Faces.Add(list.Skip(j + 1).Take(list[j]).ToArray());
        return mesh;
    }

    private Insert Insert(Record r, List<Record> attributes, ACadVersion version)
    {
        var insert = new Insert
        {
            InsertPoint = r.P(10), Scale = new XYZ(r.D(41, 1), r.D(42, 1), r.D(43, 1)),
            Rotation = r.D(50) * Math.PI / 180, Normal = r.P(210, new XYZ(0, 0, 1)),
        };
        foreach (var a in attributes)
        {
            var attribute = new AttributeEntity { Tag = a.S(2) ?? "", Value = a.S(1) };
            Common(attribute, a, version);
            insert.Attributes.Add(attribute);
        }
        inserts.Add((insert, r.S(2) ?? ""));
        return insert;
    }
}
