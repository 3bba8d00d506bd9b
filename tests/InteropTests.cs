/*
 * Exercises the CAD interop layer against small ASCII DXF files written to a temporary folder for
 * each test. CadDwgDxfReader reads layers, loose entities, block inserts with attributes and proxy
 * graphics, CadToIfc turns a drawing into an IFC file beside it, and CadDwgDxfWriter output is
 * read back. xUnit builds a new instance for every test, so each test gets its own folder, and
 * Dispose deletes it with its contents. DWG input and output are checked to be refused without
 * leaving files.
 */
using Workbench.Interop.Cad;
using Xunit;

namespace Workbench.Tests;

public sealed class InteropTests : IDisposable
{
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wb-interop-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Writes an ASCII DXF from records given as "code|value|code|value…".</summary>
    string Dxf(string name, params string[] records)
    {
        var path = Path.Combine(_dir, name);
        // Swapping "|" for a newline turns each record into alternating code and value lines. The
        // records are joined with newlines, and a final newline ends the file.
        File.WriteAllText(path, string.Join("\n", records.Select(r => r.Replace('|', '\n'))) + "\n");
        return path;
    }

    /// <summary>Layers 0, Hull and Tags; a closed polyline, a quad and a triangle 3D face, a line with
    /// extended data, an unknown HATCH; a DOOR block (base 1,0) inserted scaled 2, turned 90° at
    /// (10,20) with an attribute, and a LOOP block that inserts itself.</summary>
    string Drawing(string name = "plan.dxf") => Dxf(name,
        "0|SECTION|2|HEADER|9|$ACADVER|1|AC1015|0|ENDSEC",
        "0|SECTION|2|TABLES|0|TABLE|2|LAYER|0|LAYER|2|0|70|0|62|7|0|LAYER|2|Hull|70|0|62|1|0|LAYER|2|Tags|70|0|62|2|0|ENDTAB|0|ENDSEC",
        "0|SECTION|2|BLOCKS|0|BLOCK|2|DOOR|70|2|10|1|20|0|30|0",
        "0|LINE|8|Hull|10|1|20|0|30|0|11|2|21|0|31|0|0|ENDBLK",
        "0|BLOCK|2|LOOP|70|0|10|0|20|0|30|0|0|LINE|8|0|10|0|20|0|30|0|11|1|21|0|31|0",
        "0|INSERT|8|0|2|LOOP|10|5|20|0|30|0|0|ENDBLK|0|ENDSEC",
        "0|SECTION|2|ENTITIES",
        "0|LWPOLYLINE|8|Hull|90|4|70|1|10|0|20|0|10|4|20|0|10|4|20|3|10|0|20|3",
        "0|3DFACE|8|Hull|10|0|20|0|30|0|11|1|21|0|31|0|12|1|22|1|32|1|13|0|23|1|33|1",
        "0|3DFACE|8|Hull|10|0|20|0|30|0|11|1|21|0|31|0|12|1|22|1|32|1|13|1|23|1|33|1",
        "0|LINE|8|Tags|10|0|20|0|30|0|11|0|21|5|31|0|1001|WB|1000|id-7|1040|2.5",
        "0|HATCH|8|Hull",
        "0|INSERT|8|Tags|66|1|2|DOOR|10|10|20|20|30|0|41|2|42|2|43|2|50|90",
        "0|ATTRIB|8|Tags|10|0|20|0|30|0|40|1|1|D-12|2|MARK|0|SEQEND",
        "0|INSERT|8|0|2|LOOP|10|0|20|0|30|0",
        "0|ENDSEC|0|EOF");

    static void Near(ImportedPoint expected, ImportedPoint actual)
    {
        Assert.Equal(expected.X, actual.X, 9);
        Assert.Equal(expected.Y, actual.Y, 9);
        Assert.Equal(expected.Z, actual.Z, 9);
    }

    [Fact]
    public void DxfReadsEntitiesLayersBlocksAndAttributes()
    {
        var model = CadDwgDxfReader.Read(Drawing());

        Assert.Equal(["0", "Hull", "Tags"], model.Layers);
        // The HATCH is left out with a warning and the INSERTs become block instances, so four
        // loose entities remain, in file order.
        Assert.Equal(["LWPOLYLINE", "3DFACE", "3DFACE", "LINE"], model.LooseEntities.Select(e => e.Kind));
        var outline = Assert.Single(model.LooseEntities[0].Geometry.Polylines);
        Assert.True(outline.Closed);
        Assert.Equal(4, outline.Points.Count);
        // A quad face gives two triangles; one whose fourth corner repeats the third gives one.
        Assert.Equal(2, Assert.Single(model.LooseEntities[1].Geometry.Meshes).Triangles.Count);
        Assert.Single(Assert.Single(model.LooseEntities[2].Geometry.Meshes).Triangles);
        // Extended data after group 1001 is gathered under its application name, with its values
        // joined by spaces.
        Assert.Contains(("XData: WB", "id-7 2.5"), model.LooseEntities[3].Attributes);
        Assert.Equal("Tags", model.LooseEntities[3].Layer);
        Assert.Contains(model.Warnings, w => w.StartsWith("1 HATCH entity could not be read"));

        Assert.Equal(["DOOR #1", "LOOP #2"], model.BlockInstances.Select(b => b.Name));
        var door = model.BlockInstances[0];
        Assert.Equal(("DOOR", "Tags"), (door.BlockName, door.Layer));
        Assert.Equal([("Attribute: MARK", "D-12")], door.Attributes);
        // The block line (1,0)-(2,0) less the base point, doubled, turned a quarter and moved to (10,20).
        var line = Assert.Single(Assert.Single(door.Members).Geometry.Polylines);
        // Trace: (1,0)-(2,0) less the base (1,0) is (0,0)-(1,0). Scaling by 2 gives (0,0)-(2,0), a
        // 90° turn gives (0,0)-(0,2), and moving to (10,20) gives (10,20)-(10,22).
        Near(new(10, 20, 0), line.Points[0]);
        Near(new(10, 22, 0), line.Points[1]);
        // The block that inserts itself keeps its own line and stops there.
        Assert.Single(model.BlockInstances[1].Members);
        Assert.Equal(6, model.EntityCount);
    }

    [Fact]
    public void CadToIfcWritesProxiesAssemblyPropertiesAndLayerGroups()
    {
        var result = CadToIfc.Convert(Drawing());

        Assert.Equal(Path.Combine(_dir, "plan.ifc"), result.IfcPath);
        // Six entities as counted by the reader, the three layers of the table and the two block
        // instances.
        Assert.Equal((6, 3, 2), (result.Entities, result.Layers, result.Blocks));
        Assert.Contains(result.Issues, i => i.Contains("HATCH"));
        var ifc = File.ReadAllText(result.IfcPath!);
        // The writer's application name appears near the start of the file, within its first 2048
        // characters.
        Assert.Contains(InteropIfcWriter.ApplicationName, ifc.Substring(0, 2048));
        Assert.Equal(6, Count(ifc, "IFCBUILDINGELEMENTPROXY("));
        Assert.Equal(2, Count(ifc, "IFCELEMENTASSEMBLY("));
        foreach (var text in new[] { "'DOOR #1'", "'Attribute: MARK'", "'D-12'", "'XData: WB'", "IFCGROUP(" })
            Assert.Contains(text, ifc);
        // The number of group assignments matches the three layers reported above.
        Assert.Equal(3, Count(ifc, "IFCRELASSIGNSTOGROUP("));
        // No temporary file matching the writing-name pattern is left beside the output.
        Assert.Empty(Directory.GetFiles(_dir, "*.writing-*"));
    }

    /// <summary>
    /// Counts non-overlapping occurrences by how much the text shrinks when they are removed. A
    /// 5-character part found twice shortens it by 10, giving 2.
    /// </summary>
    static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

    [Fact]
    public void CadToIfcKeepsClearOfAForeignIfcAndReplacesItsOwn()
    {
        var source = Drawing();
        var foreign = Path.Combine(_dir, "plan.ifc");
        File.WriteAllText(foreign, "ISO-10303-21;\nsomeone else's model\n");

        var first = CadToIfc.Convert(source);
        // The foreign plan.ifc is left alone, so the first free name with a counter is used.
        Assert.Equal(Path.Combine(_dir, "plan (2).ifc"), first.IfcPath);
        Assert.Equal("ISO-10303-21;\nsomeone else's model\n", File.ReadAllText(foreign));
        // The import's own earlier IFC is the one that is replaced.
        Assert.Equal(first.IfcPath, CadToIfc.Convert(source).IfcPath);
        Assert.Equal(first.IfcPath, CadToIfc.FreeIfcPath(source));
    }

    [Fact]
    public void CadToIfcWritesNothingForADrawingWithoutGeometry()
    {
        // A POINT is the only entity, so there is no geometry to put in an IFC.
        var path = Dxf("empty.dxf", "0|SECTION|2|ENTITIES|0|POINT|8|0|10|1|20|1|30|0|0|ENDSEC|0|EOF");

        var result = CadToIfc.Convert(path);

        Assert.Null(result.IfcPath);
        Assert.Contains(result.Issues, i => i.Contains("no IFC was written"));
        Assert.False(File.Exists(Path.Combine(_dir, "empty.ifc")));
    }

    [Fact]
    public void ExportedMeshAndPolylineReadBackFromDxf()
    {
        var geometry = new ImportedGeometry();
        var mesh = new ImportedMesh();
        mesh.Vertices.AddRange([new(0, 0, 0), new(1, 0, 0), new(1, 1, 0.5), new(0, 1, 0.5)]);
        mesh.Triangles.AddRange([(0, 1, 2), (0, 2, 3)]);
        geometry.Meshes.Add(mesh);
        var polyline = new ImportedPolyline { Closed = true };
        polyline.Points.AddRange([new(0, 0, 1), new(2, 0, 1.5), new(2, 3, 2)]);
        geometry.Polylines.Add(polyline);
        // The out folder does not exist yet. The final check, that it holds only piece.dxf, shows
        // the writer created it and left nothing else there.
        var path = Path.Combine(_dir, "out", "piece.dxf");

        CadDwgDxfWriter.Write(path, false, [new ExportPiece("P1", "Spool 1", geometry)]);

        var back = CadDwgDxfReader.Read(path);
        Assert.Contains("Spool 1", back.Layers);
        Assert.All(back.LooseEntities, e => Assert.Equal("Spool 1", e.Layer));
        var readMesh = Assert.Single(back.LooseEntities.Single(e => e.Kind == "MESH").Geometry.Meshes);
        // Vertices and triangles compare exactly, so every coordinate, the fractional Z values
        // included, and the triangle order survive the write and read.
        Assert.Equal(mesh.Vertices, readMesh.Vertices);
        Assert.Equal(mesh.Triangles, readMesh.Triangles);
        var readLine = Assert.Single(back.LooseEntities.Single(e => e.Kind == "POLYLINE").Geometry.Polylines);
        Assert.True(readLine.Closed);
        Assert.Equal(polyline.Points, readLine.Points);
        Assert.Equal([path], Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void ProxyGraphicsArcStartsOnItsStartVector()
    {
        // One chunk, a circular arc (type 4): centre, radius, normal, start vector, sweep.
        var chunk = new MemoryStream();
        using (var w = new BinaryWriter(chunk))
        {
            // The stream is four ints and eleven doubles: 16 + 88 = 104 bytes, the figure also
            // given with group 92. 96 is that length less the first two ints.
            w.Write(104); w.Write(1); w.Write(96); w.Write(4);
            // The array is typed double because of 1.0, so every value, the zeros too, is written
            // as an 8-byte double. In order they are: centre 0,0,0, radius 1, normal 0,0,1, start
            // vector 1,0,0 and a sweep of a quarter turn.
            foreach (var d in new[] { 0, 0, 0, 1.0, 0, 0, 1, 1, 0, 0, Math.PI / 2 }) w.Write(d);
        }
        // BitConverter gives hyphen-separated hex, and removing the hyphens leaves the single hex
        // string that group 310 carries.
        var path = Dxf("proxy.dxf", "0|SECTION|2|ENTITIES|0|ACAD_PROXY_ENTITY|8|0|100|AcDbEntity|92|104|310|"
            + BitConverter.ToString(chunk.ToArray()).Replace("-", ""), "0|ENDSEC|0|EOF");

        var arc = Assert.Single(Assert.Single(CadDwgDxfReader.Read(path).LooseEntities).Geometry.Polylines);
        Near(new(1, 0, 0), arc.Points[0]);
        // A quarter turn about +Z from (1,0,0) ends at (0,1,0).
        Near(new(0, 1, 0), arc.Points[^1]);
    }

    [Fact]
    public void DwgIsRefusedWithItsReason()
    {
        var dwg = Path.Combine(_dir, "plan.dwg");
        // Only a short byte sequence is written; the test needs just a .dwg file to exist.
        File.WriteAllBytes(dwg, [0x41, 0x43, 0x31, 0x30, 0x33, 0x32]);

        Assert.Contains("DWG is not supported", Assert.Throws<NotSupportedException>(() => CadDwgDxfReader.Read(dwg)).Message);
        var export = Path.Combine(_dir, "piece.dwg");
        Assert.Contains("save the drawing as DXF", Assert.Throws<NotSupportedException>(() =>
            CadDwgDxfWriter.Write(export, true, [new ExportPiece("P1", "0", new ImportedGeometry())])).Message);
        // Neither call created a file: the folder still holds only the .dwg written above.
        Assert.Equal([dwg], Directory.GetFiles(_dir));
    }
}
