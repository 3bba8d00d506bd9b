using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.IO;
using CSMath;

namespace Workbench.Drawing;

/// <summary>Write a laid-out <see cref="IsoSheet"/> as an AutoCAD .dxf.</summary>
public static class DxfSheetWriter
{
    /// <summary>Snap to the common metric line-weight ladder.</summary>
    private static readonly int[] Weights = [0, 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211];

    /// <summary>
    /// Keep pictures beside the DXF. Such a file is not self-contained — but several interactive 3D
    /// pictures need that, and only one ever shows. Otherwise the picture is stored in the model itself.
    /// Embedded OLE objects are accepted by AutoCAD, BricsCAD, GstarCAD and ODA Teigha, but not by
    /// LibreCAD, FreeCAD or ezdxf. Choose explicitly if the target matters.
    /// </summary>
    public static void Write(IsoSheet sheet, string path, double? paperHeight = null,
        DxfPictureMode pictures = DxfPictureMode.EmbeddedOle, bool blackLines = false)
    {
        // Picture files are named from the DXF path without its extension: for out/sheet.dxf the
        // first picture becomes out/sheet_3d.png or .jpg, the second out/sheet_3d2, and so on.
        var stem = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".", Path.GetFileNameWithoutExtension(path));
        var extracted = new List<(IsoImage Raster, string? File)>();
        var n = 0;
        foreach (var raster in sheet.Entities.OfType<IsoImage>())
        {
            // Any media type containing "png" gets .png; every other type is saved under .jpg.
            var ext = raster.MediaType.Contains("png") ? ".png" : ".jpg";
            var name = stem + (++n == 1 ? "_3d" : "_3d" + n) + ext;
            if (pictures == DxfPictureMode.FileBeside)
                File.WriteAllBytes(name, raster.Data);
            extracted.Add((raster, name));
        }
        var doc = ToDocument(sheet, paperHeight, pictures, extracted, blackLines);
        if (pictures == DxfPictureMode.EmbeddedOle && extracted.Count > 0)
            doc.Header.Version = ACadVersion.AC1027;
        // The false argument asks for ASCII rather than binary DXF, which FixOleFrames depends on
        // because it edits the file as text lines; the using block closes the file before it is
        // reopened.
        using (var writer = new DxfWriter(path, doc, false)) writer.Write();
        // The frames are patched only after the whole file has been written, so this step must
        // stay after the writer is disposed.
        if (pictures == DxfPictureMode.EmbeddedOle && extracted.Count > 0) FixOleFrames(path);
    }

    /// <summary>
    /// Builds the layers first, then converts each sheet entity in order; an entity whose layer
    /// name is not among sheet.Layers throws at the dictionary lookup. Unlike Write, the default
    /// picture mode here is FileBeside, which emits a text placeholder instead of an OLE frame.
    /// </summary>
    public static CadDocument ToDocument(IsoSheet sheet, double? paperHeight = null,
        DxfPictureMode pictures = DxfPictureMode.FileBeside, IReadOnlyList<(IsoImage Raster, string? File)>? pictureFiles = null,
        bool blackLines = false)
    {
        // R2013 is the release AutoCAD 2013-2018 read best and every later release writes; R2000 or R2004
        // is for legacy gear only — R2004 also structurally excludes OLE frames and caps strings at 255 bytes.
        var doc = new CadDocument { Header = { Version = ACadVersion.AC1027 } };
        var layers = new Dictionary<string, ACadSharp.Tables.Layer>(StringComparer.Ordinal);
        foreach (var l in sheet.Layers)
        {
            // Weight is taken in millimetres and scaled to hundredths before snapping: 0.35
            // becomes 35, and 0.45 becomes 45, which ties between 40 and 50 and resolves to 40.
            var layer = new ACadSharp.Tables.Layer(l.Name) { Color = new Color((short)(blackLines ? AciColor.White : l.Color)), LineWeight = (LineWeightType)Nearest((int)Math.Round(l.Weight * 100)) };
            doc.Layers.Add(layer);
            layers[l.Name] = layer;
        }
        var lineTypes = new Dictionary<LineStyle, LineType>();
        // Caches one LineType per style, so each style is added to doc.LineTypes only once. The
        // name is the uppercased style name, for example DASHED. In a segment list a positive
        // length is a dash, a negative length is a gap and zero is a dot. Any style other than
        // Dashed or Center falls to the dotted pattern.
        LineType Style(LineStyle s)
        {
            if (lineTypes.TryGetValue(s, out var ltype)) return ltype;
            ltype = new LineType(s.ToString().ToUpperInvariant());
            switch (s)
            {
                case LineStyle.Dashed: ltype.Description = "Dashed __ __ __ __"; foreach (var l in new[] { 0.5, -0.25 }) ltype.AddSegment(new LineType.Segment { Length = l }); break;
                case LineStyle.Center: ltype.Description = "Center ____ _ ____ _ ____"; foreach (var l in new[] { 1.25, -0.25, 0.25, -0.25 }) ltype.AddSegment(new LineType.Segment { Length = l }); break;
                default: ltype.Description = "Dotted . . . . ."; foreach (var l in new[] { 0.0, -0.25 }) ltype.AddSegment(new LineType.Segment { Length = l }); break;
            }
            doc.LineTypes.Add(ltype);
            return lineTypes[s] = ltype;
        }
        // The view computes a DOWN-positive picture; flip (y → height − y) to put the drawing right-way-up.
        double Y(double y) => paperHeight is double h ? h - y : -y;
        XYZ P(Pt p) => new(p.X, Y(p.Y), 0);
        XY P2(Pt p) => new(p.X, Y(p.Y));
        // All text entities share this single style.
        var textStyle = new TextStyle("WORKBENCH") { Filename = "arial.ttf" };
        doc.TextStyles.Add(textStyle);
        foreach (var item in sheet.Entities)
        {
            var layer = layers[item.Layer];
            switch (item)
            {
                case IsoLine line:
                    var cadLine = new Line { Layer = layer, StartPoint = P(line.A), EndPoint = P(line.B) };
                    // Continuous lines keep the layer's line type, so Style is never asked for a
                    // Continuous pattern.
                    if (line.Style != LineStyle.Continuous) cadLine.LineType = Style(line.Style);
                    doc.Entities.Add(cadLine);
                    break;
                // Filled polylines with any other point count fall through to the next case and
                // are drawn as outlines only.
                case IsoPolyline pl when pl.Filled && pl.Closed && pl.Points.Count is 3 or 4:
                    // A filled closed polyline uses the old Solid primitive.
                    var corners = pl.Points;
                    // A Solid's third and fourth corners are in zig-zag order, so for a quad
                    // p0..p3 listed around its edge the third corner gets p3 and the fourth gets
                    // p2. For a triangle both take p2.
                    doc.Entities.Add(new Solid
                    {
                        Layer = layer, FirstCorner = P(corners[0]), SecondCorner = P(corners[1]),
                        ThirdCorner = P(corners.Count == 4 ? corners[3] : corners[2]), FourthCorner = P(corners[2])
                    });
                    break;
                case IsoPolyline pl:
                    var pline = new LwPolyline { Layer = layer, IsClosed = pl.Closed };
                    foreach (var p in pl.Points) pline.Vertices.Add(new LwPolyline.Vertex(P2(p)));
                    doc.Entities.Add(pline);
                    break;
                case IsoBezier b:
                    var bez = new LwPolyline { Layer = layer };
                    // Sixteen segments give 17 vertices at t = 0, 1/16 … 1. Each vertex is a point
                    // on the quadratic Bézier curve; at t = 0.5 it is 0.25·A + 0.5·Control +
                    // 0.25·B. The result is an open polyline.
                    const int bezierSegments = 16;
                    for (var i = 0; i <= bezierSegments; i++)
                    {
                        var t = i / (double)bezierSegments;
                        var s = 1 - t;
                        var quadratic = (double a, double c, double d) => s * s * a + 2 * s * t * c + t * t * d;
                        bez.Vertices.Add(new LwPolyline.Vertex(P2(new Pt(
                            quadratic(b.A.X, b.Control.X, b.B.X),
                            quadratic(b.A.Y, b.Control.Y, b.B.Y)))));
                    }
                    doc.Entities.Add(bez);
                    break;
                case IsoImage image:
                    // Because Y flips the axis, the fitted minimum corner becomes the frame's
                    // upper-left and the maximum corner its lower-right.
                    var (min, max) = image.Fitted();
                    if (pictures == DxfPictureMode.EmbeddedOle)
                    {
                        doc.Entities.Add(new Ole2Frame
                        {
                            Layer = layer, OleObjectType = OleObjectType.Embedded, SourceApplication = "Paintbrush Picture",
                            UpperLeftCorner = new XYZ(min.X, Y(min.Y), 0), LowerRightCorner = new XYZ(max.X, Y(max.Y), 0),
                            BinaryData = OlePicture.Build(image.Data, image.MediaType,
                                                              (min.X, Y(min.Y)), (max.X, Y(max.Y)))
                        });
                    }
                    else
                    {
                        // The file name is found by reference to the same raster object; when no
                        // entry matches, the placeholder names picture.jpg. The text sits one unit
                        // inside the picture's corner.
                        var onFile = pictureFiles?.FirstOrDefault(p => ReferenceEquals(p.Raster, image)).File ?? "picture.jpg";
                        doc.Entities.Add(new TextEntity
                        {
                            Layer = layer, Value = $"3D view: {Path.GetFileName(onFile)} (IMAGEATTACH)",
                            InsertPoint = new XYZ(min.X + 1, Y(max.Y) + 1, 0), Height = TextSize.MinCapMm, Style = textStyle
                        });
                    }
                    break;
                case IsoArc arc:
                    // Sheet angles are in degrees and are converted to radians, so 90° is stored
                    // as π/2.
                    doc.Entities.Add(new Arc { Layer = layer, Center = P(arc.Center), Radius = arc.Radius, StartAngle = arc.StartAngle * Math.PI / 180, EndAngle = arc.EndAngle * Math.PI / 180 });
                    break;
                case IsoCircle c when !c.Filled:
                    doc.Entities.Add(new Circle { Layer = layer, Center = P(c.Center), Radius = c.Radius });
                    break;
                case IsoCircle filled:
                    // There is no filled circular primitive, but a closed polyline accepts a half-width at each vertex.
                    var dot = new LwPolyline { Layer = layer, IsClosed = true };
                    // Two vertices at the centre ± r/2, each with bulge 1 (a half circle), trace a
                    // circle of radius r/2. A width of r adds r/2 on each side, so the band covers
                    // everything from the centre out to r. For r = 2 the vertices sit 1 unit from
                    // the centre and the disc reaches 2.
                    var half = filled.Radius / 2;
                    dot.Vertices.Add(new LwPolyline.Vertex(new XY(filled.Center.X - half, Y(filled.Center.Y))) { Bulge = 1, StartWidth = filled.Radius, EndWidth = filled.Radius });
                    dot.Vertices.Add(new LwPolyline.Vertex(new XY(filled.Center.X + half, Y(filled.Center.Y))) { Bulge = 1, StartWidth = filled.Radius, EndWidth = filled.Radius });
                    doc.Entities.Add(dot);
                    break;
                case IsoText text:
                    // A DXF text's height is its cap height, while an ISO letter height is the character cell.
                    var dxfText = new TextEntity { Layer = layer, Value = text.Value, InsertPoint = P(text.At), Height = Math.Max(text.Height * TextSize.CapRatio, TextSize.MinCapMm), Style = textStyle,
                        Rotation = text.Rotation * Math.PI / 180, ObliqueAngle = text.Oblique * Math.PI / 180 };
                    // A left text carries no horizontal alignment and needs only the InsertPoint.
                    if (text.Anchor != TextAnchor.Left)
                    {
                        // Any anchor that is neither Left nor Center is written as right-aligned.
                        // The alignment point is set to the same position as the insert point.
                        dxfText.HorizontalAlignment = text.Anchor == TextAnchor.Center ? TextHorizontalAlignment.Center : TextHorizontalAlignment.Right;
                        dxfText.AlignmentPoint = P(text.At);
                    }
                    doc.Entities.Add(dxfText);
                    break;
            }
        }
        return doc;
    }

    /// <summary>
    /// Reads and writes as Latin-1 so every byte round-trips unchanged. Group codes and values
    /// alternate line by line, so after each OLE2FRAME marker up to 59 following lines are searched
    /// for code 73, and the value on the next line is set to 2. The loop bound keeps j + 1 inside
    /// the array.
    /// </summary>
    private static void FixOleFrames(string path)
    {
        var lines = File.ReadAllLines(path, Encoding.Latin1);
        for (var i = 0; i < lines.Length; i++)
        {
            if (lines[i].Trim() != "OLE2FRAME") continue;
            for (var j = i + 1; j < Math.Min(i + 60, lines.Length - 1); j++)
            {
                if (lines[j].Trim() != "73") continue;
                lines[j + 1] = "2";
                break;
            }
        }
        File.WriteAllLines(path, lines, Encoding.Latin1);
    }

    /// <summary>
    /// OrderBy is stable, so a tie keeps the lighter weight. Values beyond the ladder snap to its
    /// ends; 300 becomes 211.
    /// </summary>
    private static int Nearest(int hundredths) => Weights.OrderBy(w => Math.Abs(w - hundredths)).First();
}
