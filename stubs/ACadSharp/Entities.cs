// Stand-in for ACadSharp (not served here): the entity classes the project reads and writes, written from those calls.
using System.Text;
using ACadSharp.Entities.ProxyGraphics;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

public abstract class Entity : CadObject
{
    protected Entity(string objectName) => ObjectName = objectName;

    /// <summary>The DXF type name, e.g. LINE, 3DFACE, POLYLINE.</summary>
    public string ObjectName { get; }
    /// <summary>
    /// A new entity has a null layer in this stub; the writer then writes layer "0". In ACadSharp a
    /// new entity is on the default layer "0".
    /// </summary>
    public Layer? Layer { get; set; }
    public LineType? LineType { get; set; }
    /// <summary>The primitives decoded from the entity's proxy graphics (groups 92/160 and 310).</summary>
    public IReadOnlyList<IProxyGeometry> ProxyGeometries { get; internal set; } = Array.Empty<IProxyGeometry>();
}

/// <summary>An entity of a kind this stand-in does not decode; it keeps its name and proxy graphics.</summary>
internal sealed class UnknownEntity(string objectName) : Entity(objectName);

public sealed class Line() : Entity("LINE")
{
    public XYZ StartPoint { get; set; }
    public XYZ EndPoint { get; set; }
}

public sealed class Point() : Entity("POINT")
{
    internal XYZ Location { get; set; }
}

public sealed class Circle() : Entity("CIRCLE")
{
    public XYZ Center { get; set; }
    public double Radius { get; set; }
    internal XYZ Normal { get; set; } = new(0, 0, 1);

    /// <summary>Points around the circle in world coordinates, one per segment (the last joins the first).</summary>
    public List<XYZ> PolygonalVertexes(int precision) => Curve.Sample(Center, Radius, Normal, 0, 2 * Math.PI, precision, false);
}

public sealed class Arc() : Entity("ARC")
{
    public XYZ Center { get; set; }
    public double Radius { get; set; }
    /// <summary>Radians, counter-clockwise about the normal.</summary>
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }
    internal XYZ Normal { get; set; } = new(0, 0, 1);

    /// <summary>The arc in world coordinates as <paramref name="precision"/> segments, both ends included.</summary>
    public List<XYZ> PolygonalVertexes(int precision)
    {
        var end = EndAngle <= StartAngle ? EndAngle + 2 * Math.PI : EndAngle;
        return Curve.Sample(Center, Radius, Normal, StartAngle, end, precision, true);
    }
}

public sealed class Ellipse() : Entity("ELLIPSE")
{
    internal XYZ Center { get; set; }
    /// <summary>End of the major axis, relative to the centre.</summary>
    internal XYZ MajorAxisEndPoint { get; set; }
    internal double RadiusRatio { get; set; } = 1;
    internal double StartParameter { get; set; }
    internal double EndParameter { get; set; } = 2 * Math.PI;
    internal XYZ Normal { get; set; } = new(0, 0, 1);

    public bool IsFullEllipse => Math.Abs(EndParameter - StartParameter - 2 * Math.PI) < 1e-9 || Math.Abs(EndParameter - StartParameter) < 1e-12;

    public List<XYZ> PolygonalVertexes(int precision)
    {
        var minor = Normal.Unit().Cross(MajorAxisEndPoint).Times(RadiusRatio);
        var full = IsFullEllipse;
        var start = full ? 0 : StartParameter;
        var end = full ? 2 * Math.PI : EndParameter <= StartParameter ? EndParameter + 2 * Math.PI : EndParameter;
        var points = new List<XYZ>();
        for (var i = 0; i < (full ? precision : precision + 1); i++)
        {
            var t = start + (end - start) * i / precision;
            points.Add(Center.Plus(MajorAxisEndPoint.Times(Math.Cos(t))).Plus(minor.Times(Math.Sin(t))));
        }
        return points;
    }
}

public sealed class Spline() : Entity("SPLINE")
{
    internal int Degree { get; set; }
    internal List<double> Knots { get; } = new();
    internal List<double> Weights { get; } = new();
    internal List<XYZ> ControlPoints { get; } = new();
    internal List<XYZ> FitPoints { get; } = new();

    /// <summary>
    /// Samples the NURBS curve (de Boor) at <paramref name="precision"/> + 1 parameters. A spline
    /// given by fit points only yields those points. False when neither is usable.
    /// </summary>
    public bool TryPolygonalVertexes(int precision, out List<XYZ> vertexes)
    {
        vertexes = new List<XYZ>();
        int n = ControlPoints.Count, p = Degree;
        if (p < 1 || n <= p || Knots.Count != n + p + 1)
        {
            if (FitPoints.Count < 2) return false;
            vertexes.AddRange(FitPoints);
            return true;
        }
        double u0 = Knots[p], u1 = Knots[n];
        if (!(u1 > u0)) return false;
        var w = Weights.Count == n ? Weights : Enumerable.Repeat(1.0, n).ToList();
        var d = new (XYZ P, double W)[p + 1];
        for (var s = 0; s <= precision; s++)
        {
            var u = u0 + (u1 - u0) * s / precision;
            var k = p;
            while (k < n - 1 && Knots[k + 1] <= u) k++;
            for (var j = 0; j <= p; j++) d[j] = (ControlPoints[j + k - p].Times(w[j + k - p]), w[j + k - p]);
            for (var r = 1; r <= p; r++)
                for (var j = p; j >= r; j--)
                {
                    var span = Knots[j + 1 + k - r] - Knots[j + k - p];
                    var a = span == 0 ? 0 : (u - Knots[j + k - p]) / span;
                    d[j] = (d[j - 1].P.Times(1 - a).Plus(d[j].P.Times(a)), d[j - 1].W * (1 - a) + d[j].W * a);
                }
            vertexes.Add(d[p].P.Times(1 / d[p].W));
        }
        return true;
    }
}

public sealed class Face3D() : Entity("3DFACE")
{
    public XYZ FirstCorner { get; internal set; }
    public XYZ SecondCorner { get; internal set; }
    public XYZ ThirdCorner { get; internal set; }
    public XYZ FourthCorner { get; internal set; }
}

public sealed class Solid() : Entity("SOLID")
{
    public XYZ FirstCorner { get; set; }
    public XYZ SecondCorner { get; set; }
    public XYZ ThirdCorner { get; set; }
    public XYZ FourthCorner { get; set; }
}

public sealed class LwPolyline() : Entity("LWPOLYLINE")
{
    public List<Vertex> Vertices { get; } = new();
    public bool IsClosed { get; set; }
    public double Elevation { get; internal set; }

    public sealed class Vertex(XY location)
    {
        public XY Location { get; } = location;
        public double Bulge { get; set; }
        public double StartWidth { get; set; }
        public double EndWidth { get; set; }
    }
}

/// <summary>A vertex of a POLYLINE (2D, 3D or mesh).</summary>
public class Vertex
{
    public XYZ Location { get; internal set; }
}

public sealed class Vertex3D : Vertex
{
    public Vertex3D(XYZ location) => Location = location;
}

/// <summary>A polyface face: 1-based vertex indices, negative where the edge is hidden, 0 where unused.</summary>
public sealed class VertexFaceRecord
{
    public short Index1 { get; internal set; }
    public short Index2 { get; internal set; }
    public short Index3 { get; internal set; }
    public short Index4 { get; internal set; }
}

public sealed class Polyline2D() : Entity("POLYLINE")
{
    public List<Vertex> Vertices { get; } = new();
    public bool IsClosed { get; internal set; }
    public double Elevation { get; internal set; }
}

public sealed class Polyline3D : Entity
{
    internal Polyline3D() : base("POLYLINE") { }
    public Polyline3D(IEnumerable<Vertex3D> vertices, bool isClosed) : this()
    {
        Vertices.AddRange(vertices);
        IsClosed = isClosed;
    }
    public List<Vertex> Vertices { get; } = new();
    public bool IsClosed { get; internal set; }
}

public sealed class PolygonMesh() : Entity("POLYLINE")
{
    public List<Vertex> Vertices { get; } = new();
    public short MVertexCount { get; internal set; }
    public short NVertexCount { get; internal set; }
}

public sealed class PolyfaceMesh() : Entity("POLYLINE")
{
    public List<Vertex> Vertices { get; } = new();
    public List<VertexFaceRecord> Faces { get; } = new();
}

/// <summary>A subdivision mesh (MESH): vertices and faces as lists of 0-based vertex indices.</summary>
public sealed class Mesh() : Entity("MESH")
{
    public List<XYZ> Vertices { get; } = new();
    public List<int[]> Faces { get; } = new();
}

[Flags]
public enum MLineFlags { Closed = 2 }

public sealed class MLine() : Entity("MLINE")
{
    public List<Vertex> Vertices { get; } = new();
    public MLineFlags Flags { get; internal set; }

    public sealed class Vertex
    {
        public XYZ Position { get; internal set; }
    }
}

public sealed class Leader() : Entity("LEADER")
{
    public List<XYZ> Vertices { get; } = new();
}

public enum TextHorizontalAlignment { Left = 0, Center = 1, Right = 2 }

public sealed class TextEntity() : Entity("TEXT")
{
    public string Value { get; set; } = "";
    public XYZ InsertPoint { get; set; }
    /// <summary>Cap height.</summary>
    public double Height { get; set; } = 1;
    public TextStyle? Style { get; set; }
    /// <summary>Radians.</summary>
    public double Rotation { get; set; }
    /// <summary>Radians.</summary>
    public double ObliqueAngle { get; set; }
    public TextHorizontalAlignment HorizontalAlignment { get; set; }
    /// <summary>The point a non-left text is aligned on (group 11).</summary>
    public XYZ AlignmentPoint { get; set; }
}

public sealed class AttributeEntity() : Entity("ATTRIB")
{
    public string Tag { get; internal set; } = "";
    public string? Value { get; internal set; }
}

public sealed class MText() : Entity("MTEXT")
{
    public XYZ InsertPoint { get; internal set; }
    internal string Value { get; set; } = "";

    /// <summary>The text without its formatting codes: \P is a line break, \~ a space, \U+hhhh a character, stacks read a/b.</summary>
    public string PlainText
    {
        get
        {
            var s = Value;
            var sb = new StringBuilder();
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (c is '{' or '}') continue;
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                var k = s[++i];
                var stop = s.IndexOf(';', i);
                switch (k)
                {
                    case 'P': sb.Append('\n'); break;
                    case '~': sb.Append(' '); break;
                    case '\\' or '{' or '}': sb.Append(k); break;
                    case 'L' or 'l' or 'O' or 'o' or 'K' or 'k': break;
                    case 'U' when i + 5 < s.Length && s[i + 1] == '+' && int.TryParse(s.Substring(i + 2, 4), System.Globalization.NumberStyles.HexNumber, null, out var code):
                        sb.Append((char)code); i += 5; break;
                    case 'S' when stop > 0: sb.Append(s.Substring(i + 1, stop - i - 1).Replace('^', '/').Replace('#', '/')); i = stop; break;
                    default: if (stop > 0) i = stop; break;
                }
            }
            return sb.ToString();
        }
    }
}

public sealed class Insert() : Entity("INSERT")
{
    public BlockRecord Block { get; internal set; } = new("");
    public List<AttributeEntity> Attributes { get; } = new();
    internal XYZ InsertPoint { get; set; }
    internal XYZ Scale { get; set; } = new(1, 1, 1);
    /// <summary>Radians.</summary>
    internal double Rotation { get; set; }
    internal XYZ Normal { get; set; } = new(0, 0, 1);

    /// <summary>Block space to world: less the block's base point, scaled, rotated, moved to the insertion point, all in the insert's object coordinate system.</summary>
    public Transform GetTransform()
    {
        var (ax, ay, n) = Vector.Ocs(Normal);
        double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
        var x = ax.Times(c * Scale.X).Plus(ay.Times(s * Scale.X));
        var y = ax.Times(-s * Scale.Y).Plus(ay.Times(c * Scale.Y));
        var z = n.Times(Scale.Z);
        var b = Block.BasePoint;
        var t = InsertPoint.FromOcs(Normal).Minus(x.Times(b.X)).Minus(y.Times(b.Y)).Minus(z.Times(b.Z));
        return new Transform(x, y, z, t);
    }
}

public enum OleObjectType { Embedded = 2 }

public sealed class Ole2Frame() : Entity("OLE2FRAME")
{
    public OleObjectType OleObjectType { get; set; } = OleObjectType.Embedded;
    public string SourceApplication { get; set; } = "";
    public XYZ UpperLeftCorner { get; set; }
    public XYZ LowerRightCorner { get; set; }
    public byte[] BinaryData { get; set; } = Array.Empty<byte>();
}

internal static class Curve
{
    /// <summary>Points of a circle in the object coordinate system of <paramref name="normal"/>, in world coordinates.</summary>
    public static List<XYZ> Sample(XYZ center, double radius, XYZ normal, double start, double end, int segments, bool withEnd)
    {
        var points = new List<XYZ>();
        for (var i = 0; i < (withEnd ? segments + 1 : segments); i++)
        {
            var a = start + (end - start) * i / segments;
            points.Add(new XYZ(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a), center.Z).FromOcs(normal));
        }
        return points;
    }
}
