using Xbim.Ifc;
using Xbim.Ifc2x3.GeometricConstraintResource;
using Xbim.Ifc2x3.GeometricModelResource;
using Xbim.Ifc2x3.GeometryResource;
using Xbim.Ifc2x3.Kernel;
using Xbim.Ifc2x3.MeasureResource;
using Xbim.Ifc2x3.ProductExtension;
using Xbim.Ifc2x3.PropertyResource;
using Xbim.Ifc2x3.RepresentationResource;
using Xbim.Ifc2x3.TopologyResource;
using Xbim.IO;

namespace Workbench.Interop.Cad;

/// <summary>Writes an <see cref="ImportedModel"/> as an IFC2X3 model.
/// Loose entities become building element proxies grouped by layer; block instances become
/// element assemblies of proxies with their attributes as properties;
/// the layers become groups. Units are metres.</summary>
public static class InteropIfcWriter
{
    public const string ApplicationName = "Workbench CAD import";

    public static void Write(string path, string projectName, ImportedModel model)
    {
        var credentials = new XbimEditorCredentials
        {
            ApplicationDevelopersName = "Workbench",
            ApplicationFullName = ApplicationName,
            ApplicationIdentifier = "Workbench.Interop",
            ApplicationVersion = "1.0",
            EditorsFamilyName = "Workbench",
            EditorsGivenName = "CAD import",
            EditorsOrganisationName = "Workbench",
        };
        using var ifc = IfcStore.Create(credentials, Xbim.Common.Step21.XbimSchemaVersion.Ifc2X3,
            XbimStoreType.EsentDatabase);

        using (var txn = ifc.BeginTransaction("CAD import"))
        {
            var project = ifc.Instances.New<IfcProject>(p => p.Name = projectName);
            project.Initialize(Xbim.Common.ProjectUnits.SIUnitsUK);
            // SIUnitsUK sets up length in millimetres; clearing the prefix turns the length unit
            // into plain metres, so coordinates are written as metres. Other unit types keep what
            // Initialize gave them.
            foreach (var length in project.UnitsInContext.Units.OfType<IfcSIUnit>().Where(u =>
                         u.UnitType == IfcUnitEnum.LENGTHUNIT))
                length.Prefix = null;
            // Falls back to the first geometric representation context when the project gives
            // none; First throws if no context exists.
            var context = project.ModelContext ??
                          ifc.Instances.OfType<IfcGeometricRepresentationContext>().First();

            var site = ifc.Instances.New<IfcSite>(s =>
            {
                s.Name = "Imported drawing";
                s.CompositionType = IfcElementCompositionEnum.ELEMENT;
                s.ObjectPlacement = ifc.Instances.New<IfcLocalPlacement>(lp => lp.RelativePlacement = Origin(ifc));
            });
            ifc.Instances.New<IfcRelAggregates>(r =>
            {
                r.RelatingObject = project;
                r.RelatedObjects.Add(site);
            });
            var siteContainment = ifc.Instances.New<IfcRelContainedInSpatialStructure>(r => r.RelatingStructure = site);

            // layer groups collect their members
            var groupMembers = new Dictionary<string, List<IfcObjectDefinition>>(StringComparer.Ordinal);

            void GroupAdd(string layer, IfcObjectDefinition obj)
            {
                // Entities with a null or empty layer join no group; layers are matched by ordinal
                // comparison, so names differing only in case give separate groups.
                if (string.IsNullOrEmpty(layer)) return;
                if (!groupMembers.TryGetValue(layer, out var list))
                    groupMembers[layer] = list = new List<IfcObjectDefinition>();
                list.Add(obj);
            }

            foreach (var entity in model.LooseEntities)
            {
                // Loose entities pass no block name, so their property set never holds a Block
                // property.
                var proxy = Proxy(ifc, context, site, entity, null);
                siteContainment.RelatedElements.Add(proxy);
                GroupAdd(entity.Layer, proxy);
            }

            foreach (var block in model.BlockInstances)
            {
                var assembly = ifc.Instances.New<IfcElementAssembly>(a =>
                {
                    a.Name = block.Name;
                    a.ObjectPlacement = ifc.Instances.New<IfcLocalPlacement>(lp =>
                    {
                        // Assemblies and proxies are all placed at the origin relative to the
                        // site, so vertex coordinates are used as given, with no offset or
                        // rotation.
                        lp.PlacementRelTo = site.ObjectPlacement;
                        lp.RelativePlacement = Origin(ifc);
                    });
                });
                siteContainment.RelatedElements.Add(assembly);
                GroupAdd(block.Layer, assembly);

                ifc.Instances.New<IfcPropertySet>(ps =>
                {
                    ps.Name = "Workbench Import";
                    ps.HasProperties.Add(ifc.Instances.New<IfcPropertySingleValue>(pv =>
                    {
                        pv.Name = "Block";
                        pv.NominalValue = new IfcLabel(block.BlockName);
                    }));
                    // Attribute names become property names unchanged; the block name always comes
                    // first as the Block property.
                    foreach (var (name, value) in block.Attributes)
                        ps.HasProperties.Add(ifc.Instances.New<IfcPropertySingleValue>(pv =>
                        {
                            pv.Name = name;
                            pv.NominalValue = new IfcLabel(value);
                        }));
                    ifc.Instances.New<IfcRelDefinesByProperties>(r =>
                    {
                        r.RelatedObjects.Add(assembly);
                        r.RelatingPropertyDefinition = ps;
                    });
                });

                var memberProxies = block.Members
                    .Select(m => Proxy(ifc, context, site, m, block.BlockName)).ToList();
                // An assembly whose block has no members gets no aggregation relation, as the
                // relation needs at least one related object.
                if (memberProxies.Count > 0)
                    ifc.Instances.New<IfcRelAggregates>(r =>
                    {
                        r.RelatingObject = assembly;
                        foreach (var m in memberProxies)
                            r.RelatedObjects.Add(m);
                    });
                // Members and memberProxies share one index because the proxies were built from
                // Members in order with one per member; changing the projection to filter members
                // would misalign layer groups.
                for (var i = 0; i < block.Members.Count; i++)
                    GroupAdd(block.Members[i].Layer, memberProxies[i]);
            }

            // One group per layer name that received a member. Each group holds loose proxies,
            // assemblies and block member proxies alike.
            foreach (var (layer, members) in groupMembers)
            {
                var group = ifc.Instances.New<IfcGroup>(g => g.Name = layer);
                ifc.Instances.New<IfcRelAssignsToGroup>(r =>
                {
                    r.RelatingGroup = group;
                    foreach (var member in members)
                        r.RelatedObjects.Add(member);
                });
            }

            // All instances are created in one transaction, which must be committed before the
            // store is saved.
            txn.Commit();
        }

        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // The name keeps the target's base name plus eight hex digits from a new GUID, for example
        // plan.writing-3f9a0c12.ifc; a null directory falls back to the current directory.
        var temporaryPath = Path.Combine(directory ?? ".",
            Path.GetFileNameWithoutExtension(path) + ".writing-" + Guid.NewGuid().ToString("N")[..8] + ".ifc");
        // The model is saved under a unique sibling name in the same directory, so the later move
        // stays on one volume and an existing file at the target is only replaced by a complete
        // one; if saving throws, the target is left as it was.
        ifc.SaveAs(temporaryPath, StorageType.Ifc);
        File.Move(temporaryPath, path, overwrite: true);
    }

    private static IfcBuildingElementProxy Proxy(IfcStore ifc, IfcGeometricRepresentationContext context, IfcSite site,
        ImportedEntity entity, string? blockName)
    {
        var proxy = ifc.Instances.New<IfcBuildingElementProxy>(x =>
        {
            x.Name = entity.Name;
            x.ObjectPlacement = ifc.Instances.New<IfcLocalPlacement>(lp =>
            {
                lp.PlacementRelTo = site.ObjectPlacement;
                lp.RelativePlacement = Origin(ifc);
            });
            x.Representation = ifc.Instances.New<IfcProductDefinitionShape>(pds =>
                pds.Representations.Add(Shape(ifc, context, entity.Geometry)));
        });
        // A property set is only created when there is something to put in it: a layer, a block
        // name or at least one attribute.
        if (entity.Layer != null || blockName != null || entity.Attributes.Count > 0)
            ifc.Instances.New<IfcPropertySet>(ps =>
            {
                ps.Name = "Workbench Import";
                if (entity.Layer != null)
                    ps.HasProperties.Add(ifc.Instances.New<IfcPropertySingleValue>(pv =>
                    {
                        pv.Name = "Layer";
                        pv.NominalValue = new IfcLabel(entity.Layer);
                    }));
                if (blockName != null)
                    ps.HasProperties.Add(ifc.Instances.New<IfcPropertySingleValue>(pv =>
                    {
                        pv.Name = "Block";
                        pv.NominalValue = new IfcLabel(blockName);
                    }));
                foreach (var (name, value) in entity.Attributes)
                    ps.HasProperties.Add(ifc.Instances.New<IfcPropertySingleValue>(pv =>
                    {
                        pv.Name = name;
                        pv.NominalValue = new IfcLabel(value);
                    }));
                ifc.Instances.New<IfcRelDefinesByProperties>(r =>
                {
                    r.RelatedObjects.Add(proxy);
                    r.RelatingPropertyDefinition = ps;
                });
            });
        return proxy;
    }

    private static IfcAxis2Placement3D Origin(IfcStore ifc) => ifc.Instances.New<IfcAxis2Placement3D>(a =>
        a.Location = ifc.Instances.New<IfcCartesianPoint>(p => p.SetXYZ(0, 0, 0)));

    private static IfcShapeRepresentation Shape(IfcStore ifc, IfcGeometricRepresentationContext context, ImportedGeometry geometry) =>
        ifc.Instances.New<IfcShapeRepresentation>(sr =>
        {
            sr.ContextOfItems = context;
            sr.RepresentationIdentifier = "Body";
            sr.RepresentationType = "Brep";
            foreach (var mesh in geometry.Meshes)
                sr.Items.Add(Brep(ifc, mesh));
            foreach (var polyline in geometry.Polylines)
            {
                var points = polyline.Points.ToList();
                // A closed polyline repeats its first point at the end so the tube also covers the
                // closing segment. A single point gets nothing appended, since a one-point loop
                // has no segment to close.
                if (polyline.Closed && points.Count > 1) points.Add(points[0]);
                // Every polyline becomes a tube of fixed size 0.25 in model units, which are
                // metres here, made into the same faceted brep form as the meshes.
                sr.Items.Add(Brep(ifc, GeometryUtil.TubeMesh(points, GeometryUtil.DefaultWireHalfWidth)));
            }
        });

    /// <summary>Triangles only (they're what entity geometry is made of).</summary>
    private static IfcFacetedBrep Brep(IfcStore ifc, ImportedMesh mesh)
    {
        // Each vertex is created once and shared by every triangle that indexes it; triangle
        // indices must fall within the vertex count or the lookup throws.
        var points = new IfcCartesianPoint[mesh.Vertices.Count];
        for (var i = 0; i < points.Length; i++)
        {
            var p = mesh.Vertices[i];
            points[i] = ifc.Instances.New<IfcCartesianPoint>(c => c.SetXYZ(p.X, p.Y, p.Z));
        }
        return ifc.Instances.New<IfcFacetedBrep>(b => b.Outer = ifc.Instances.New<IfcClosedShell>(shell =>
        {
            foreach (var (a, m, c) in mesh.Triangles)
                shell.CfsFaces.Add(ifc.Instances.New<IfcFace>(f => f.Bounds.Add(
                    ifc.Instances.New<IfcFaceOuterBound>(ob =>
                    {
                        // Every face keeps the winding of its triangle as given, so facing depends
                        // on the mesh's own vertex order.
                        ob.Orientation = true;
                        ob.Bound = ifc.Instances.New<IfcPolyLoop>(pl =>
                        {
                            pl.Polygon.Add(points[a]);
                            pl.Polygon.Add(points[m]);
                            pl.Polygon.Add(points[c]);
                        });
                    }))));
        }));
    }
}
