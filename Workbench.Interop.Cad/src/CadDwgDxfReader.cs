/*
 * Reads a CAD drawing through ACadSharp and turns its model-space content into an ImportedModel of
 * layer names, loose entities, block instances and warnings. Read walks model space once. Each
 * Insert becomes one block instance: CollectBlockMembers expands its definition recursively and
 * Bake maps the members into world space, while every other entity goes through Convert on its
 * own. Convert tessellates each recognised entity kind into polylines and triangle meshes with the
 * small Add helpers, and falls back to proxy graphics for other kinds. One skipped-kind dictionary
 * is shared by every Convert call during a Read and becomes the warning list at the end. Attribute
 * rows come from text content, block attributes and extended data, and geometry descriptions are
 * added once coordinates are final.
 */
using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Entities.ProxyGraphics;
using ACadSharp.IO;
using ACadSharp.Tables;
using CSMath;

namespace Workbench.Interop.Cad;

/// <summary>
/// Imports a .dwg or .dxf with ACadSharp and walks it into plain
/// <see cref="ImportedModel"/> data. ACadSharp is a private dependency: nothing
/// outside this file sees its types.
/// </summary>
/// <remarks>
/// Nothing ships in a DXF/DWG container that maps cleanly onto the host's
/// brep-shaped model, so geometry becomes triangle soup + polylines per
/// object and metadata becomes one flat attribute list. Block definitions
/// are flattened: every nested insert is baked to world space.
/// </remarks>
public static class CadDwgDxfReader
{
    /// <summary>
    /// Segment count handed to ACadSharp's polygon approximations of arcs, circles, ellipses and
    /// splines; proxy circles and arcs use SampleCircle's own default of 32 instead.
    /// </summary>
    private const int CurveSegments = 64;

    /// <summary>
    /// Builds the whole model in one pass over model space. The reader is disposed when the using
    /// block ends, including when Read throws, and no ACadSharp object is returned.
    /// </summary>
    public static ImportedModel Read(string path)
    {
        var result = new ImportedModel();

        using (var reader = CadReaderFactory.CreateReader(path))
        {
            CadDocument document = reader.Read();

            foreach (Layer layer in document.Layers)
            {
                // Every layer in the layer table is listed, whether or not any imported entity
                // sits on it.
                result.Layers.Add(layer.Name);
            }

            // name -> count of entities that carried no geometry we recognise
            var skipped = new Dictionary<string, int>();
            // Counts inserts over the whole model space, not per block name, starting at 1: if the
            // first insert is of Window and the second of Door, the second instance is named Door
            // #2.
            int blockIndex = 0;

            foreach (Entity entity in document.ModelSpace.Entities)
            {
                if (entity is Insert insert)
                {
                    // One instance becomes one component; its nested inserts
                    // are baked into world space along the way.
                    var members = new List<ImportedEntity>();
                    CollectBlockMembers(insert.Block, members, skipped);
                    // Nested members were already moved into this block's space, so inner
                    // transforms apply first and this insert's transform last, giving world
                    // coordinates.
                    Bake(members, insert.GetTransform());

                    foreach (ImportedEntity member in members)
                    {
                        // Geometry descriptions are added only here, after the final bake, so they
                        // describe world-space coordinates; nested collection does not add them,
                        // so each member is described once.
                        member.Attributes = member.Attributes
                            .Concat(GeometryUtil.DescribeAttributes(member.Kind, member.Geometry))
                            .ToList();
                    }

                    blockIndex++;
                    var instance = new ImportedBlockInstance
                    {
                        Name = $"{insert.Block.Name} #{blockIndex}",
                        BlockName = insert.Block.Name,
                        Layer = insert.Layer?.Name,
                        Attributes = InsertAttributes(insert)
                    };
                    instance.Members.AddRange(members);
                    result.BlockInstances.Add(instance);
                    continue;
                }

                // A recognised entity whose output is degenerate, such as a one-point polyline,
                // comes back empty and is dropped here without being counted as skipped.
                ImportedGeometry geometry = Convert(entity, skipped);
                if (!geometry.IsEmpty)
                {
                    var attributes = EntityAttributes(entity)
                        .Concat(GeometryUtil.DescribeAttributes(entity.ObjectName, geometry))
                        .ToList();
                    // Loose entities get text and extended-data rows first, then geometry
                    // descriptions; their coordinates are used as read, with no transform applied.
                    result.LooseEntities.Add(new ImportedEntity
                    {
                        Name = Describe(entity),
                        Kind = entity.ObjectName,
                        Layer = entity.Layer?.Name,
                        Geometry = geometry,
                        Attributes = attributes
                    });
                }
            }

            // Kinds with the highest counts come first; a kind counted once reads as "1 X entity",
            // any other count uses "entities".
            foreach ((string name, int count) in skipped.OrderByDescending(k => k.Value))
            {
                result.Warnings.Add($"{count} {name}" +
                    $"{(count == 1 ? " entity" : " entities")} could not be read as geometry (not decoded by this importer yet).");
            }

            return result;
        }
    }

    /// <summary>
    /// Starts each expansion with a fresh reference-equality path set, so cycle detection compares
    /// block records by identity rather than by any equality the type may define.
    /// </summary>
    private static void CollectBlockMembers(
        BlockRecord block,
        List<ImportedEntity> into,
        Dictionary<string, int> skipped)
    {
        CollectBlockMembers(block, into, skipped, new HashSet<BlockRecord>(ReferenceEqualityComparer.Instance));
    }

    /// <summary>
    /// Walks one block definition. <paramref name="path"/> holds the blocks
    /// currently being expanded, so a block that inserts itself (directly or
    /// through other blocks) is not expanded again inside itself.
    /// </summary>
    private static void CollectBlockMembers(
        BlockRecord block,
        List<ImportedEntity> into,
        Dictionary<string, int> skipped,
        HashSet<BlockRecord> path)
    {
        // A block already on the current expansion path adds nothing, which ends a self-inserting
        // cycle at its first repeat.
        if (!path.Add(block))
        {
            return;
        }

        foreach (Entity entity in block.Entities)
        {
            if (entity is Insert nested)
            {
                var members = new List<ImportedEntity>();
                // The nested block is collected into its own list so only its members get its
                // transform before they join this block's list.
                CollectBlockMembers(nested.Block, members, skipped, path);
                Bake(members, nested.GetTransform());
                into.AddRange(members);
                continue;
            }

            ImportedGeometry geometry = Convert(entity, skipped);
            if (!geometry.IsEmpty)
            {
                into.Add(new ImportedEntity
                {
                    Name = Describe(entity),
                    Kind = entity.ObjectName,
                    Layer = entity.Layer?.Name,
                    Geometry = geometry,
                    Attributes = EntityAttributes(entity).ToList()
                });
            }
        }

        // Removing the block on the way out limits the check to the current chain, so the same
        // block inserted twice side by side is expanded both times.
        path.Remove(block);
    }

    /// <summary>
    /// Rewrites every mesh vertex and polyline point in place through the transform; each Convert
    /// call builds its own lists, so only these members' coordinates change.
    /// </summary>
    private static void Bake(List<ImportedEntity> members, Transform transform)
    {
        foreach (ImportedEntity member in members)
        {
            foreach (ImportedMesh mesh in member.Geometry.Meshes)
            {
                for (int i = 0; i < mesh.Vertices.Count; i++)
                {
                    mesh.Vertices[i] = FromXYZ(transform.ApplyTransform(ToXYZ(mesh.Vertices[i])));
                }
            }
            foreach (ImportedPolyline polyline in member.Geometry.Polylines)
            {
                for (int i = 0; i < polyline.Points.Count; i++)
                {
                    polyline.Points[i] = FromXYZ(transform.ApplyTransform(ToXYZ(polyline.Points[i])));
                }
            }
        }
    }

    /// <summary>
    /// Object name plus handle; members of repeated inserts of one block share the same names,
    /// since they come from the same definition entities.
    /// </summary>
    private static string Describe(Entity e) => $"{e.ObjectName} {e.Handle}";

    /// <summary>
    /// Converts one entity into renderable geometry. Unrecognised kinds are
    /// counted (the caller explains them once) and left empty rather than
    /// failing the whole import.
    /// </summary>
    private static ImportedGeometry Convert(Entity entity, Dictionary<string, int> skipped)
    {
        var geometry = new ImportedGeometry();

        switch (entity)
        {
            case Line line:
                AddPolyline(geometry, new[] { line.StartPoint, line.EndPoint }, closed: false);
                break;
            case LwPolyline lw:
                // Lightweight and 2D polylines supply only X and Y per vertex here, so the
                // entity's elevation supplies Z.
                AddPolyline(geometry,
                    lw.Vertices.Select(v => new XYZ(v.Location.X, v.Location.Y, lw.Elevation)),
                    lw.IsClosed);
                break;
            case Polyline3D p3:
                AddPolyline(geometry, p3.Vertices.Select(v => v.Location), p3.IsClosed);
                break;
            case Polyline2D p2:
                AddPolyline(geometry,
                    p2.Vertices.Select(v => new XYZ(v.Location.X, v.Location.Y, p2.Elevation)),
                    p2.IsClosed);
                break;
            case Arc arc:
                AddPolyline(geometry, arc.PolygonalVertexes(CurveSegments), closed: false);
                break;
            case Circle circle:
                AddPolyline(geometry, circle.PolygonalVertexes(CurveSegments), closed: true);
                break;
            case Ellipse ellipse:
                // Only a full ellipse is closed; a partial one stays an open curve.
                AddPolyline(geometry, ellipse.PolygonalVertexes(CurveSegments), ellipse.IsFullEllipse);
                break;
            case Spline spline:
                // If ACadSharp cannot produce points for the spline the result stays empty, and
                // because this is not the default branch it is not counted as skipped.
                if (spline.TryPolygonalVertexes(CurveSegments, out List<XYZ> vertexes))
                {
                    AddPolyline(geometry, vertexes, closed: false);
                }
                break;
            case Face3D face:
                // Equal third and fourth corners mark a triangle, so three corners are fanned
                // instead of four; a quad with corners 0 to 3 becomes triangles (0,1,2) and
                // (0,2,3).
                AddFan(geometry, face.FourthCorner == face.ThirdCorner
                    ? new[] { face.FirstCorner, face.SecondCorner, face.ThirdCorner }
                    : new[] { face.FirstCorner, face.SecondCorner, face.ThirdCorner, face.FourthCorner });
                break;
            case Solid solid:
                AddFan(geometry, solid.FourthCorner == solid.ThirdCorner
                    ? new[] { solid.FirstCorner, solid.SecondCorner, solid.ThirdCorner }
                    : new[] { solid.FirstCorner, solid.SecondCorner, solid.ThirdCorner, solid.FourthCorner });
                break;
            case MLine mline:
                AddPolyline(geometry, mline.Vertices.Select(v => v.Position), mline.Flags.HasFlag(MLineFlags.Closed));
                break;
            case Leader leader:
                AddPolyline(geometry, leader.Vertices, closed: false);
                break;
            case TextEntity text:
                // Text gets a small square at its insertion point, so the entity has geometry and
                // is kept along with its text attribute.
                AddMarker(geometry, text.InsertPoint);
                break;
            case MText mtext:
                AddMarker(geometry, mtext.InsertPoint);
                break;
            case PolygonMesh pm:
            {
                var verts = pm.Vertices.Select(v => v.Location).ToList();
                var mesh = new ImportedMesh();
                foreach (XYZ v in verts) mesh.Vertices.Add(FromXYZ(v));

                // The flag bits are unreliable on real-world files, so the
                // grid is stitched when the counts say it is one.
                AddGridFaces(mesh, pm.MVertexCount, pm.NVertexCount, verts.Count);
                if (mesh.Triangles.Count > 0)
                {
                    geometry.Meshes.Add(mesh);
                }
                break;
            }
            case PolyfaceMesh pf:
            {
                var verts = pf.Vertices.Select(v => v.Location).ToList();
                var mesh = new ImportedMesh();
                foreach (XYZ v in verts) mesh.Vertices.Add(FromXYZ(v));
                foreach (VertexFaceRecord record in pf.Faces)
                {
                    // Face records hold one-based indices whose sign only marks edge visibility,
                    // and zero means an unused corner, so (1,-2,3,0) becomes (0,1,2), a single
                    // triangle.
                    int[] corners = new[] { record.Index1, record.Index2, record.Index3, record.Index4 }
                        .Select(Math.Abs)
                        .Where(i => i > 0)
                        .Select(i => i - 1)
                        .ToArray();
                    AddFaceIndices(mesh, corners);
                }
                if (mesh.Triangles.Count > 0)
                {
                    geometry.Meshes.Add(mesh);
                }
                break;
            }
            case Mesh subdMesh:
            {
                var mesh = new ImportedMesh();
                foreach (XYZ v in subdMesh.Vertices) mesh.Vertices.Add(FromXYZ(v));
                foreach (int[] face in subdMesh.Faces)
                {
                    // Each face is fanned from its first index, so an n-sided face yields n-2
                    // triangles and faces under three indices yield none.
                    AddFaceIndices(mesh, face);
                }
                if (mesh.Triangles.Count > 0)
                {
                    geometry.Meshes.Add(mesh);
                }
                break;
            }
            // Points produce no geometry, so they are dropped without a warning.
            case Point:
                break;
            default:
                // Any other kind is tried through its proxy graphics and only counted as skipped
                // when that recovers nothing.
                if (!TryDecodeProxyGraphics(entity, geometry))
                {
                    skipped[entity.ObjectName] = skipped.GetValueOrDefault(entity.ObjectName) + 1;
                }
                break;
        }

        return geometry;
    }

    /// <summary>
    /// Results with fewer than two points are discarded, so a single-vertex entity adds no
    /// polyline.
    /// </summary>
    private static void AddPolyline(ImportedGeometry g, IEnumerable<XYZ> points, bool closed)
    {
        var polyline = new ImportedPolyline { Closed = closed };
        foreach (XYZ p in points)
        {
            polyline.Points.Add(FromXYZ(p));
        }
        if (polyline.Points.Count >= 2)
        {
            g.Polylines.Add(polyline);
        }
    }

    private static void AddFan(ImportedGeometry g, XYZ[] ring)
    {
        var mesh = new ImportedMesh();
        foreach (XYZ p in ring)
        {
            mesh.Vertices.Add(FromXYZ(p));
        }
        // Indices 0 to n-1 follow ring order; a ring of fewer than three points makes no triangle,
        // and the mesh is then not added.
        AddFaceIndices(mesh, Enumerable.Range(0, ring.Length).ToArray());
        if (mesh.Triangles.Count > 0)
        {
            g.Meshes.Add(mesh);
        }
    }

    /// <summary>
    /// Fan triangulation from idx[0]: four indices a,b,c,d give (a,b,c) and (a,c,d), and arrays
    /// shorter than three add nothing.
    /// </summary>
    private static void AddFaceIndices(ImportedMesh mesh, int[] idx)
    {
        for (int i = 1; i + 1 < idx.Length; i++)
        {
            mesh.Triangles.Add((idx[0], idx[i], idx[i + 1]));
        }
    }

    private static void AddGridFaces(ImportedMesh mesh, int m, int n, int vertexCount)
    {
        // Needs at least a 2 by 2 grid whose vertex count matches; anything else adds no faces.
        if (m <= 1 || n <= 1 || vertexCount != m * n)
        {
            return;
        }
        for (int i = 0; i + 1 < m; i++)
        {
            for (int j = 0; j + 1 < n; j++)
            {
                // Vertices are row-major with n per row; for m=2, n=3 the two cells give (0,1,4),
                // (0,4,3), (1,2,5), (1,5,4), four triangles.
                int a = i * n + j;
                int b = i * n + (j + 1);
                int c = (i + 1) * n + (j + 1);
                int d = (i + 1) * n + j;
                mesh.Triangles.Add((a, b, c));
                mesh.Triangles.Add((a, c, d));
            }
        }
    }

    /// <summary>
    /// Two triangles form a square with sides of twice halfSize (2 by default), centred on the
    /// point in its constant-Z plane, wound 0,1,2 then 0,2,3.
    /// </summary>
    private static void AddMarker(ImportedGeometry g, XYZ at, double halfSize = 1d)
    {
        var mesh = new ImportedMesh();
        mesh.Vertices.Add(FromXYZ(new XYZ(at.X - halfSize, at.Y - halfSize, at.Z)));
        mesh.Vertices.Add(FromXYZ(new XYZ(at.X + halfSize, at.Y - halfSize, at.Z)));
        mesh.Vertices.Add(FromXYZ(new XYZ(at.X + halfSize, at.Y + halfSize, at.Z)));
        mesh.Vertices.Add(FromXYZ(new XYZ(at.X - halfSize, at.Y + halfSize, at.Z)));
        mesh.Triangles.Add((0, 1, 2));
        mesh.Triangles.Add((0, 2, 3));
        g.Meshes.Add(mesh);
    }

    /// <summary>
    /// Recovers geometry from the entity's proxy graphics records (shells,
    /// meshes, polylines, polygons, circles and arcs).
    /// Returns true if any geometry was recovered.
    /// </summary>
    private static bool TryDecodeProxyGraphics(Entity e, ImportedGeometry g)
    {
        // A null or empty proxy geometry list means nothing can be recovered.
        if (e.ProxyGeometries is not { Count: > 0 })
        {
            return false;
        }

        // Set only when a record actually adds geometry, so unmatched or degenerate records leave
        // the result false.
        var any = false;
        foreach (IProxyGeometry pg in e.ProxyGeometries)
        {
            switch (pg)
            {
                case ProxyShell shell:
                {
                    var mesh = new ImportedMesh();
                    foreach (XYZ v in shell.Vertices) mesh.Vertices.Add(FromXYZ(v));
                    foreach (int[] face in shell.Faces)
                    {
                        AddFaceIndices(mesh, face);
                    }
                    if (mesh.Triangles.Count > 0)
                    {
                        g.Meshes.Add(mesh);
                        any = true;
                    }
                    break;
                }
                case ProxyMesh pm:
                {
                    var mesh = new ImportedMesh();
                    foreach (XYZ v in pm.Vertices) mesh.Vertices.Add(FromXYZ(v));
                    // Rows and columns become AddGridFaces' m and n, with the same rule that the
                    // vertex count must match.
                    AddGridFaces(mesh, pm.RowCount, pm.ColumnCount, pm.Vertices.Count);
                    if (mesh.Triangles.Count > 0)
                    {
                        g.Meshes.Add(mesh);
                        any = true;
                    }
                    break;
                }
                case ProxyPolyline pp:
                {
                    if (pp.Points.Count >= 2) { AddPolyline(g, pp.Points, false); any = true; }
                    break;
                }
                case ProxyPolygon pg2:
                {
                    if (pg2.Points.Count >= 2) { AddPolyline(g, pg2.Points, true); any = true; }
                    break;
                }
                case ProxyLwPolyine lp:
                {
                    if (lp.Entity is { Vertices.Count: >= 2 } lw)
                    {
                        var pts = lw.Vertices.Select(v => new XYZ(v.Location.X, v.Location.Y, lw.Elevation));
                        AddPolyline(g, pts, lw.IsClosed);
                        any = true;
                    }
                    break;
                }
                case ProxyCircle pc:
                {
                    // Sampled from 0 to 360 degrees, so the last point repeats the first, and the
                    // polyline is also marked closed.
                    AddPolyline(g, SampleCircle(pc.Center, pc.Radius, pc.Normal, 0, 360), closed: true);
                    any = true;
                    break;
                }
                case ProxyCircularArc pa:
                {
                    // Proxy arc sweeps are in radians, while SampleCircle takes degrees. For
                    // example, π/2 becomes 90. The sweep starts on the arc's own start vector.
                    AddPolyline(g, SampleCircle(pa.Center, pa.Radius, pa.Normal, 0, pa.SweepAngle * 180.0 / Math.PI, startAxis: pa.StartVector), closed: false);
                    any = true;
                    break;
                }
            }
        }
        return any;
    }

    /// <summary>
    /// Yields segments+1 points from startDeg to endDeg around center, in the plane perpendicular
    /// to normal, at the given radius.
    /// </summary>
    private static IEnumerable<XYZ> SampleCircle(XYZ center, double radius, XYZ normal, double startDeg, double endDeg, int segments = 32, XYZ? startAxis = null)
    {
        // Build orthonormal axes from the normal vector.
        var n = NormalizeXYZ(normal);
        // The reference axis must not be nearly parallel to the normal, or the cross product
        // collapses toward zero. World Z is used unless the normal is mostly along Z, in which
        // case world X is used. A given start axis is angle zero instead.
        var refVec = Math.Abs(n.Z) < 0.9 ? new XYZ(0, 0, 1) : new XYZ(1, 0, 0);
        var u = startAxis is { } s ? NormalizeXYZ(s) : NormalizeXYZ(CrossXYZ(n, refVec));
        // v is the normal crossed with u, so increasing angles turn from u toward v,
        // counterclockwise when seen from the side the normal points to.
        var v = CrossXYZ(n, u);
        var start = startDeg * Math.PI / 180.0;
        var end = endDeg * Math.PI / 180.0;
        // A non-positive sweep gets a full turn added: a zero sweep becomes a full circle, and a
        // sweep of -90 degrees becomes 270.
        if (end <= start) end += Math.PI * 2;
        for (var i = 0; i <= segments; i++)
        {
            var t = start + (end - start) * i / segments;
            var cos = Math.Cos(t);
            var sin = Math.Sin(t);
            yield return new XYZ(
                center.X + (u.X * cos + v.X * sin) * radius,
                center.Y + (u.Y * cos + v.Y * sin) * radius,
                center.Z + (u.Z * cos + v.Z * sin) * radius);
        }
    }

    private static XYZ CrossXYZ(XYZ a, XYZ b) => new(
        a.Y * b.Z - a.Z * b.Y,
        a.Z * b.X - a.X * b.Z,
        a.X * b.Y - a.Y * b.X);

    private static XYZ NormalizeXYZ(XYZ a)
    {
        var len = Math.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);
        // Vectors shorter than 1e-12 are returned unchanged instead of being divided by a
        // near-zero length.
        if (len < 1e-12) return a;
        return new XYZ(a.X / len, a.Y / len, a.Z / len);
    }

    private static XYZ ToXYZ(ImportedPoint p) => new(p.X, p.Y, p.Z);
    private static ImportedPoint FromXYZ(XYZ p) => new(p.X, p.Y, p.Z);

    /// <summary>
    /// Per-object metadata: layer-independent text, which is what outside
    /// tooling reads IDs and materials out of.
    /// </summary>
    private static IEnumerable<(string, string)> EntityAttributes(Entity entity)
    {
        switch (entity)
        {
            case TextEntity text:
                // Text content comes before any extended-data rows for the same entity.
                yield return ("Text", text.Value);
                break;
            case MText mtext:
                yield return ("Text", mtext.PlainText);
                break;
        }

        foreach ((string, string) pair in XDataAttributes(entity))
        {
            yield return pair;
        }
    }

    private static List<(string, string)> InsertAttributes(Insert insert)
    {
        var result = new List<(string, string)>();
        foreach (AttributeEntity attribute in insert.Attributes)
        {
            // Attributes with an empty tag are skipped; a null value is kept as an empty string
            // under the key "Attribute: " plus the tag.
            if (!string.IsNullOrEmpty(attribute.Tag))
            {
                result.Add(($"Attribute: {attribute.Tag}", attribute.Value ?? ""));
            }
        }
        // XData appended on the INSERT itself (registered / application-specific
        // tag strings, handles, points). Often where tools stash identifiers when
        // block attributes are empty.
        result.AddRange(XDataAttributes(insert));
        return result;
    }

    /// <summary>
    /// One row per registered application name (for example ACAD or a custom
    /// tag), with every non-empty data record on the entity concatenated in order.
    /// </summary>
    private static IEnumerable<(string, string)> XDataAttributes(CadObject obj)
    {
        // An object with no extended data yields no rows.
        if (obj.ExtendedData is null)
        {
            yield break;
        }
        foreach (KeyValuePair<string, ACadSharp.XData.ExtendedData> entry in obj.ExtendedData.GetExtendedDataByName())
        {
            // Records that format to empty text, such as nulls and byte arrays, are left out of
            // the join, and an application whose records all format empty yields no row.
            string joined = string.Join(
                " ",
                entry.Value.Records.Select(r => FormatXDataValue(r.RawValue))
                    .Where(s => s.Length > 0));
            if (joined.Length > 0)
            {
                yield return ($"XData: {entry.Key}", joined);
            }
        }
    }

    /// <summary>
    /// Numbers get at most three decimals in the invariant culture, so 1.23456 becomes 1.235, 2.0
    /// becomes 2, and a point becomes (1,2.5,0); byte arrays format as empty.
    /// </summary>
    private static string FormatXDataValue(object? raw) => raw switch
    {
        null => "",
        XYZ point => $"({point.X.ToString("0.###", CultureInfo.InvariantCulture)},{point.Y.ToString("0.###", CultureInfo.InvariantCulture)},{point.Z.ToString("0.###", CultureInfo.InvariantCulture)})",
        double d => d.ToString("0.###", CultureInfo.InvariantCulture),
        byte[] => "",
        _ => raw.ToString() ?? ""
    };
}
