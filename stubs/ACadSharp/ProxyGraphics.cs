// Stand-in for ACadSharp (not served here): the proxy graphics primitives the project reads, decoded from the binary proxy graphics (groups 92/160 and 310), written from those calls.
using CSMath;

namespace ACadSharp.Entities.ProxyGraphics;

public interface IProxyGeometry;

public sealed class ProxyCircle : IProxyGeometry
{
    public XYZ Center { get; internal set; }
    public double Radius { get; internal set; }
    public XYZ Normal { get; internal set; }
}

public sealed class ProxyCircularArc : IProxyGeometry
{
    public XYZ Center { get; internal set; }
    public double Radius { get; internal set; }
    public XYZ Normal { get; internal set; }
    /// <summary>From the centre towards the arc's start.</summary>
    public XYZ StartVector { get; internal set; }
    /// <summary>Radians.</summary>
    public double SweepAngle { get; internal set; }
}

public sealed class ProxyPolyline : IProxyGeometry
{
    public List<XYZ> Points { get; } = new();
}

public sealed class ProxyPolygon : IProxyGeometry
{
    public List<XYZ> Points { get; } = new();
}

/// <summary>A grid of RowCount × ColumnCount vertices, row by row.</summary>
public sealed class ProxyMesh : IProxyGeometry
{
    public int RowCount { get; internal set; }
    public int ColumnCount { get; internal set; }
    public List<XYZ> Vertices { get; } = new();
}

/// <summary>Vertices and faces as lists of 0-based vertex indices (holes are left out).</summary>
public sealed class ProxyShell : IProxyGeometry
{
    public List<XYZ> Vertices { get; } = new();
    public List<int[]> Faces { get; } = new();
}

public sealed class ProxyLwPolyine : IProxyGeometry
{
    public LwPolyline? Entity { get; internal set; }
}

/// <summary>
/// Reads proxy graphics: an Int32 total size and an Int32 count, then chunks of Int32 size
/// (header included), Int32 type and the data, all little-endian. Decoded: 2 circle, 4 circular
/// arc, 6 polyline, 7 polygon, 8 mesh, 9 shell, 33 lightweight polyline (a byte count, then the
/// polyline bit-coded as in a DWG object). Other chunks (attributes, text, matrices) are passed over.
/// </summary>
internal static class ProxyGraphicsDecoder
{
    public static List<IProxyGeometry> Decode(byte[] data, ACadVersion version)
    {
        var list = new List<IProxyGeometry>();
        for (var at = 8; at + 8 <= data.Length;)
        {
            int size = BitConverter.ToInt32(data, at), type = BitConverter.ToInt32(data, at + 4);
            if (size < 8 || at + size > data.Length) break;
            using var r = new BinaryReader(new MemoryStream(data, at + 8, size - 8));
            XYZ P() => new(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
            void Points(List<XYZ> into) { for (var n = r.ReadInt32(); n > 0; n--) into.Add(P()); }
            switch (type)
            {
                case 2:
                    list.Add(new ProxyCircle { Center = P(), Radius = r.ReadDouble(), Normal = P() });
                    break;
                case 4:
                    var arc = new ProxyCircularArc { Center = P(), Radius = r.ReadDouble(), Normal = P(), StartVector = P() };
                    arc.SweepAngle = r.ReadDouble();
                    list.Add(arc);
                    break;
                case 6:
                    var line = new ProxyPolyline();
                    Points(line.Points);
                    list.Add(line);
                    break;
                case 7:
                    var polygon = new ProxyPolygon();
                    Points(polygon.Points);
                    list.Add(polygon);
                    break;
                case 8:
                    var mesh = new ProxyMesh { RowCount = r.ReadInt32(), ColumnCount = r.ReadInt32() };
                    for (var n = mesh.RowCount * mesh.ColumnCount; n > 0; n--) mesh.Vertices.Add(P());
                    list.Add(mesh);
                    break;
                case 9:
                    var shell = new ProxyShell();
                    for (var n = r.ReadInt32(); n > 0; n--) shell.Vertices.Add(P());
                    for (int entries = r.ReadInt32(), read = 0; read < entries;)
                    {
                        // A negative count marks a hole in the face before.
                        var count = r.ReadInt32();
                        var face = new int[Math.Abs(count)];
                        for (var i = 0; i < face.Length; i++) face[i] = r.ReadInt32();
                        read += 1 + face.Length;
                        if (count > 0) shell.Faces.Add(face);
                    }
                    list.Add(shell);
                    break;
                case 33:
                    list.Add(new ProxyLwPolyine { Entity = LwPolyline(new Bits(data, at + 12), version) });
                    break;
            }
            at += size;
        }
        return list;
    }

    private static LwPolyline LwPolyline(Bits b, ACadVersion version)
    {
        var flag = b.BS();
        var pl = new LwPolyline { IsClosed = (flag & 512) != 0 };
        if ((flag & 4) != 0) b.BD();
        if ((flag & 8) != 0) pl.Elevation = b.BD();
        if ((flag & 2) != 0) b.BD();
        if ((flag & 1) != 0) { b.BD(); b.BD(); b.BD(); }
        var count = b.BL();
        var bulges = (flag & 16) != 0 ? b.BL() : 0;
        var ids = version >= ACadVersion.AC1024 && (flag & 1024) != 0 ? b.BL() : 0;
        var widths = (flag & 32) != 0 ? b.BL() : 0;
        double x = 0, y = 0;
        for (var i = 0; i < count; i++)
        {
            // From R2000 on each point after the first is stored against the one before.
            if (i == 0 || version < ACadVersion.AC1015) { x = b.RD(); y = b.RD(); }
            else { x = b.DD(x); y = b.DD(y); }
            pl.Vertices.Add(new LwPolyline.Vertex(new XY(x, y)));
        }
        for (var i = 0; i < bulges; i++) pl.Vertices[i].Bulge = b.BD();
        for (var i = 0; i < ids; i++) b.BL();
        for (var i = 0; i < widths; i++) { pl.Vertices[i].StartWidth = b.BD(); pl.Vertices[i].EndWidth = b.BD(); }
        return pl;
    }

    /// <summary>The DWG bit codes: bits are read from the high bit of each byte; multi-byte values are little-endian.</summary>
    private sealed class Bits(byte[] data, int start)
    {
        private int pos = start * 8;

        private int Bit() { var v = (data[pos >> 3] >> (7 - (pos & 7))) & 1; pos++; return v; }
        private int Code() => Bit() << 1 | Bit();
        private byte[] Bytes(int n)
        {
            var bytes = new byte[n];
            for (var i = 0; i < n; i++)
                for (var k = 0; k < 8; k++) bytes[i] = (byte)(bytes[i] << 1 | Bit());
            return bytes;
        }
        public short BS() => Code() switch { 0 => BitConverter.ToInt16(Bytes(2), 0), 1 => Bytes(1)[0], 2 => 0, _ => 256 };
        public int BL() => Code() switch { 0 => BitConverter.ToInt32(Bytes(4), 0), 1 => Bytes(1)[0], _ => 0 };
        public double RD() => BitConverter.ToDouble(Bytes(8), 0);
        public double BD() => Code() switch { 0 => RD(), 1 => 1.0, _ => 0.0 };

        /// <summary>A double stored against a default: unchanged, its low 4 bytes replaced, its bytes 5-6 and then 1-4 replaced, or whole.</summary>
        public double DD(double fallback)
        {
            var d = BitConverter.GetBytes(fallback);
            switch (Code())
            {
                case 0: return fallback;
                case 1: Bytes(4).CopyTo(d, 0); break;
                case 2: Bytes(2).CopyTo(d, 4); Bytes(4).CopyTo(d, 0); break;
                default: return RD();
            }
            return BitConverter.ToDouble(d, 0);
        }
    }
}
