/*
 * Builds an IFC2X3 model from element specs and saves it as an IFC file. Write opens a
 * database-backed xbim store and, in one transaction, creates a project in millimetres, a site
 * aggregated under it and one containment relation that every proxy joins. Each element becomes a
 * building element proxy whose Body representation holds one faceted brep per mesh, built by Brep,
 * and a "PCF" property set tied to it by its own relation. The file is written only after the
 * transaction commits.
 */
using Xbim.Common;
using Xbim.Common.Step21;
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

namespace Workbench.Piping.PcfImport;

/// <summary>
/// Writes the elements of a PCF import as an IFC2X3 model in millimetres: one building element
/// proxy per part, its meshes as faceted breps and its attributes as one property set.
/// </summary>
public static class PcfIfcWriter
{
    public static void Write(string path, string modelName, IReadOnlyList<IfcElementSpec> elements)
    {
        var credentials = new XbimEditorCredentials
        {
            ApplicationDevelopersName = "Workbench",
            ApplicationFullName = PcfToIfc.ApplicationName,
            ApplicationIdentifier = "Workbench.Piping",
            ApplicationVersion = "1.0",
            EditorsFamilyName = "Workbench",
            EditorsGivenName = "PCF import",
            EditorsOrganisationName = "Workbench",
        };
        using var ifc = IfcStore.Create(credentials, XbimSchemaVersion.Ifc2X3, XbimStoreType.EsentDatabase);
        using (var txn = ifc.BeginTransaction("PCF import"))
        {
            var project = ifc.Instances.New<IfcProject>(p => p.Name = modelName);
            // SIUnitsUK gives lengths in millimetres, the units the PCF is read in.
            project.Initialize(ProjectUnits.SIUnitsUK);
            // When the project has no model context, the first geometric representation context in
            // the store is used instead; First throws if there is none.
            var context = project.ModelContext ??
                          ifc.Instances.OfType<IfcGeometricRepresentationContext>().First();
            // Every placement sits at the origin with default axes. Passing the site makes a
            // proxy's placement relative to the site's, so proxies move with it; the site itself
            // passes null and is placed absolutely.
            IfcLocalPlacement Placement(IfcSite? relTo) => ifc.Instances.New<IfcLocalPlacement>(lp =>
            {
                if (relTo != null) lp.PlacementRelTo = relTo.ObjectPlacement;
                lp.RelativePlacement = ifc.Instances.New<IfcAxis2Placement3D>(a =>
                    a.Location = ifc.Instances.New<IfcCartesianPoint>(c => c.SetXYZ(0, 0, 0)));
            });
            var site = ifc.Instances.New<IfcSite>(s =>
            {
                s.Name = modelName;
                s.CompositionType = IfcElementCompositionEnum.ELEMENT;
                s.ObjectPlacement = Placement(null);
            });
            ifc.Instances.New<IfcRelAggregates>(r =>
            {
                r.RelatingObject = project;
                r.RelatedObjects.Add(site);
            });
            // This one relation, made before the loop, collects every proxy at the containment
            // step below, so all elements end up directly in the site.
            var contained = ifc.Instances.New<IfcRelContainedInSpatialStructure>(r => r.RelatingStructure = site);

            foreach (var element in elements)
            {
                var proxy = ifc.Instances.New<IfcBuildingElementProxy>(x =>
                {
                    x.Name = element.Name;
                    x.ObjectPlacement = Placement(site);
                    x.Representation = ifc.Instances.New<IfcProductDefinitionShape>(pds =>
                        pds.Representations.Add(ifc.Instances.New<IfcShapeRepresentation>(sr =>
                        {
                            sr.ContextOfItems = context;
                            sr.RepresentationIdentifier = "Body";
                            sr.RepresentationType = "Brep";
                            // Each mesh becomes a separate brep item; an element with no meshes
                            // still gets a Body representation, just an empty one.
                            foreach (var mesh in element.Meshes)
                                sr.Items.Add(Brep(ifc, mesh));
                        })));
                });
                contained.RelatedElements.Add(proxy);
                var set = ifc.Instances.New<IfcPropertySet>(ps =>
                {
                    ps.Name = "PCF";
                    foreach (var (name, value) in element.Properties)
                        ps.HasProperties.Add(ifc.Instances.New<IfcPropertySingleValue>(pv =>
                        {
                            pv.Name = name;
                            // Every value is written as an IfcLabel, as text, even when it holds a
                            // number.
                            pv.NominalValue = new IfcLabel(value);
                        }));
                });
                // Each proxy gets its own property relation linking it to its own set.
                ifc.Instances.New<IfcRelDefinesByProperties>(r =>
                {
                    r.RelatedObjects.Add(proxy);
                    r.RelatingPropertyDefinition = set;
                });
            }
            txn.Commit();
        }
        // The transaction is already committed and disposed here, so the saved file holds
        // everything created above.
        ifc.SaveAs(path, StorageType.Ifc);
    }

    /// <summary>
    /// The caller's transaction must still be open, because every entity here is created in the
    /// store.
    /// </summary>
    private static IfcFacetedBrep Brep(IfcStore ifc, PipeMesh mesh)
    {
        // Points are made once per mesh and shared between triangles by index, so a vertex on
        // three faces is one point. Triangle indices must fall inside Vertices or the list indexer
        // throws.
        var points = mesh.Vertices.Select(v => ifc.Instances.New<IfcCartesianPoint>(c => c.SetXYZ(v.X, v.Y, v.Z))).ToList();
        return ifc.Instances.New<IfcFacetedBrep>(b => b.Outer = ifc.Instances.New<IfcClosedShell>(shell =>
        {
            foreach (var (a, m, c) in mesh.Triangles)
                shell.CfsFaces.Add(ifc.Instances.New<IfcFace>(f => f.Bounds.Add(
                    ifc.Instances.New<IfcFaceOuterBound>(ob =>
                    {
                        // With Orientation true the loop's a, m, c order gives the face direction,
                        // so triangle winding decides which side faces out.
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
