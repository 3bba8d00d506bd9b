// Stand-in for the Xbim IFC2X3 entity classes (not served here): the classes and members this project creates and sets, written from those calls.
// Each class lists its attributes in the IFC2X3 schema's order for the STEP writer; attributes no caller sets are written unset ($).
using Xbim.Common;
using Xbim.Ifc2x3.GeometricConstraintResource;
using Xbim.Ifc2x3.GeometricModelResource;
using Xbim.Ifc2x3.GeometryResource;
using Xbim.Ifc2x3.MeasureResource;
using Xbim.Ifc2x3.PropertyResource;
using Xbim.Ifc2x3.RepresentationResource;
using Xbim.Ifc2x3.TopologyResource;

namespace Xbim.Ifc2x3.Kernel
{
    public abstract class IfcRoot : PersistEntity
    {
        internal string GlobalId = "";
        internal PersistEntity? OwnerHistory;
        public string? Name { get; set; }
        internal override void Attributes(List<object?> a) => a.AddRange([GlobalId, OwnerHistory, Name, null]);
    }

    public abstract class IfcObjectDefinition : IfcRoot;

    public abstract class IfcObject : IfcObjectDefinition
    {
        internal override void Attributes(List<object?> a)
        {
            base.Attributes(a);
            a.Add(null); // ObjectType
        }
    }

    public abstract class IfcProduct : IfcObject
    {
        public IfcObjectPlacement? ObjectPlacement { get; set; }
        public IfcProductRepresentation? Representation { get; set; }
        internal override void Attributes(List<object?> a)
        {
            base.Attributes(a);
            a.AddRange([ObjectPlacement, Representation]);
        }
    }

    public class IfcProject : IfcObject
    {
        internal readonly List<IfcGeometricRepresentationContext> RepresentationContexts = [];
        public IfcUnitAssignment? UnitsInContext { get; set; }

        /// <summary>The three-dimensional "Model" context, or null when the project has none.</summary>
        public IfcGeometricRepresentationContext? ModelContext => RepresentationContexts.FirstOrDefault(c => c.ContextType == "Model");

        /// <summary>Gives the project its units and a 3D model context placed at the origin.</summary>
        public void Initialize(ProjectUnits units)
        {
            var i = Model.Instances;
            IfcSIUnit Unit(IfcUnitEnum type, IfcSIPrefix? prefix, IfcSIUnitName name) =>
                i.New<IfcSIUnit>(u => (u.UnitType, u.Prefix, u.Name) = (type, prefix, name));
            UnitsInContext = i.New<IfcUnitAssignment>(ua => ua.Units.AddRange([
                Unit(IfcUnitEnum.LENGTHUNIT, IfcSIPrefix.MILLI, IfcSIUnitName.METRE),
                Unit(IfcUnitEnum.AREAUNIT, null, IfcSIUnitName.SQUARE_METRE),
                Unit(IfcUnitEnum.VOLUMEUNIT, null, IfcSIUnitName.CUBIC_METRE),
                Unit(IfcUnitEnum.PLANEANGLEUNIT, null, IfcSIUnitName.RADIAN),
                Unit(IfcUnitEnum.MASSUNIT, IfcSIPrefix.KILO, IfcSIUnitName.GRAM),
                Unit(IfcUnitEnum.TIMEUNIT, null, IfcSIUnitName.SECOND)]));
            RepresentationContexts.Add(i.New<IfcGeometricRepresentationContext>(c =>
            {
                c.ContextType = "Model";
                c.WorldCoordinateSystem = i.New<IfcAxis2Placement3D>(a =>
                    a.Location = i.New<IfcCartesianPoint>(p => p.SetXYZ(0, 0, 0)));
            }));
        }

        internal override void Attributes(List<object?> a)
        {
            base.Attributes(a);
            a.AddRange([null, null, RepresentationContexts, UnitsInContext]); // LongName, Phase
        }
    }

    public class IfcGroup : IfcObject;

    public class IfcRelAggregates : IfcRoot
    {
        public IfcObjectDefinition? RelatingObject { get; set; }
        public List<IfcObjectDefinition> RelatedObjects { get; } = [];
        internal override void Attributes(List<object?> a)
        {
            base.Attributes(a);
            a.AddRange([RelatingObject, RelatedObjects]);
        }
    }

    public class IfcRelDefinesByProperties : IfcRoot
    {
        public List<IfcObject> RelatedObjects { get; } = [];
        public IfcPropertySet? RelatingPropertyDefinition { get; set; }
        internal override void Attributes(List<object?> a)
        {
            base.Attributes(a);
            a.AddRange([RelatedObjects, RelatingPropertyDefinition]);
        }
    }

    public class IfcRelAssignsToGroup : IfcRoot
    {
        public List<IfcObjectDefinition> RelatedObjects { get; } = [];
        public IfcGroup? RelatingGroup { get; set; }
        internal override void Attributes(List<object?> a)
        {
            base.Attributes(a);
            a.AddRange([RelatedObjects, null, RelatingGroup]); // RelatedObjectsType
        }
    }

    public class IfcPropertySet : IfcRoot
    {
        public List<IfcPropertySingleValue> HasProperties { get; } = [];
        internal override void Attributes(List<object?> a)
        {
            base.Attributes(a);
            a.Add(HasProperties);
        }
    }
}

namespace Xbim.Ifc2x3.ProductExtension
{
    using Xbim.Ifc2x3.Kernel;

    public enum IfcElementCompositionEnum
    {
        ELEMENT,
    }

    public abstract class IfcSpatialStructureElement : IfcProduct
    {
        public IfcElementCompositionEnum CompositionType { get; set; }
        internal override void Attributes(List<object?> a)
        {
            base.Attributes(a);
            a.AddRange([null, CompositionType]); // LongName
        }
    }

    public class IfcSite : IfcSpatialStructureElement
    {
        internal override void Attributes(List<object?> a)
        {
            base.Attributes(a);
            a.AddRange([null, null, null, null, null]); // RefLatitude, RefLongitude, RefElevation, LandTitleNumber, SiteAddress
        }
    }

    public abstract class IfcElement : IfcProduct
    {
        internal override void Attributes(List<object?> a)
        {
            base.Attributes(a);
            a.Add(null); // Tag
        }
    }

    public class IfcBuildingElementProxy : IfcElement
    {
        internal override void Attributes(List<object?> a)
        {
            base.Attributes(a);
            a.Add(null); // CompositionType
        }
    }

    public class IfcElementAssembly : IfcElement
    {
        internal override void Attributes(List<object?> a)
        {
            base.Attributes(a);
            // This stub always leaves AssemblyPlace unset and writes PredefinedType as
            // .NOTDEFINED., whereas the Xbim class has settable properties for both.
            a.AddRange([null, StepToken.NotDefined]); // AssemblyPlace, PredefinedType
        }
    }

    public class IfcRelContainedInSpatialStructure : IfcRoot
    {
        public List<IfcProduct> RelatedElements { get; } = [];
        public IfcSpatialStructureElement? RelatingStructure { get; set; }
        internal override void Attributes(List<object?> a)
        {
            base.Attributes(a);
            a.AddRange([RelatedElements, RelatingStructure]);
        }
    }
}

namespace Xbim.Ifc2x3.PropertyResource
{
    public class IfcPropertySingleValue : PersistEntity
    {
        public string Name { get; set; } = "";
        public IfcValue? NominalValue { get; set; }
        internal override void Attributes(List<object?> a) => a.AddRange([Name, null, NominalValue, null]); // Description, Unit
    }
}

namespace Xbim.Ifc2x3.MeasureResource
{
    /// <summary>A value of a defined type, written typed (IFCLABEL('...')) where a select holds it.</summary>
    public interface IfcValue
    {
        object Value { get; }
    }

    public readonly struct IfcLabel(string value) : IfcValue
    {
        public object Value { get; } = value;
    }

    public enum IfcUnitEnum
    {
        LENGTHUNIT,
        AREAUNIT,
        VOLUMEUNIT,
        PLANEANGLEUNIT,
        MASSUNIT,
        TIMEUNIT,
    }

    public enum IfcSIPrefix
    {
        KILO,
        MILLI,
    }

    public enum IfcSIUnitName
    {
        METRE,
        SQUARE_METRE,
        CUBIC_METRE,
        RADIAN,
        GRAM,
        SECOND,
    }

    public class IfcSIUnit : PersistEntity
    {
        public IfcUnitEnum UnitType { get; set; }
        public IfcSIPrefix? Prefix { get; set; }
        internal IfcSIUnitName Name;
        internal override void Attributes(List<object?> a) => a.AddRange([StepToken.Derived, UnitType, Prefix, Name]); // Dimensions derived
    }

    public class IfcUnitAssignment : PersistEntity
    {
        public List<PersistEntity> Units { get; } = [];
        internal override void Attributes(List<object?> a) => a.Add(Units);
    }
}

namespace Xbim.Ifc2x3.GeometryResource
{
    public abstract class IfcRepresentationItem : PersistEntity;

    public class IfcCartesianPoint : IfcRepresentationItem
    {
        internal readonly List<double> Coordinates = [];

        public void SetXYZ(double x, double y, double z)
        {
            Coordinates.Clear();
            Coordinates.AddRange([x, y, z]);
        }

        internal override void Attributes(List<object?> a) => a.Add(Coordinates);
    }

    public class IfcAxis2Placement3D : IfcRepresentationItem
    {
        public IfcCartesianPoint? Location { get; set; }
        internal override void Attributes(List<object?> a) => a.AddRange([Location, null, null]); // Axis, RefDirection
    }
}

namespace Xbim.Ifc2x3.GeometricConstraintResource
{
    public abstract class IfcObjectPlacement : PersistEntity;

    public class IfcLocalPlacement : IfcObjectPlacement
    {
        public IfcObjectPlacement? PlacementRelTo { get; set; }
        public IfcAxis2Placement3D? RelativePlacement { get; set; }
        internal override void Attributes(List<object?> a) => a.AddRange([PlacementRelTo, RelativePlacement]);
    }
}

namespace Xbim.Ifc2x3.RepresentationResource
{
    /// <summary>
    /// This stub always writes CoordinateSpaceDimension as 3 and Precision as 1e-5, and always
    /// leaves ContextIdentifier and TrueNorth unset, with no members to change any of them; the
    /// Xbim class has settable properties for all four.
    /// </summary>
    public class IfcGeometricRepresentationContext : PersistEntity
    {
        internal string? ContextType;
        internal IfcAxis2Placement3D? WorldCoordinateSystem;
        // ContextIdentifier, ContextType, CoordinateSpaceDimension, Precision, WorldCoordinateSystem, TrueNorth
        internal override void Attributes(List<object?> a) => a.AddRange([null, ContextType, 3, 1e-5, WorldCoordinateSystem, null]);
    }

    public abstract class IfcRepresentation : PersistEntity
    {
        public IfcGeometricRepresentationContext? ContextOfItems { get; set; }
        public string? RepresentationIdentifier { get; set; }
        public string? RepresentationType { get; set; }
        public List<IfcRepresentationItem> Items { get; } = [];
        internal override void Attributes(List<object?> a) => a.AddRange([ContextOfItems, RepresentationIdentifier, RepresentationType, Items]);
    }

    public class IfcShapeRepresentation : IfcRepresentation;

    public abstract class IfcProductRepresentation : PersistEntity
    {
        public List<IfcRepresentation> Representations { get; } = [];
        internal override void Attributes(List<object?> a) => a.AddRange([null, null, Representations]); // Name, Description
    }

    public class IfcProductDefinitionShape : IfcProductRepresentation;
}

namespace Xbim.Ifc2x3.GeometricModelResource
{
    public class IfcFacetedBrep : IfcRepresentationItem
    {
        public IfcClosedShell? Outer { get; set; }
        internal override void Attributes(List<object?> a) => a.Add(Outer);
    }
}

namespace Xbim.Ifc2x3.TopologyResource
{
    public class IfcClosedShell : IfcRepresentationItem
    {
        public List<IfcFace> CfsFaces { get; } = [];
        internal override void Attributes(List<object?> a) => a.Add(CfsFaces);
    }

    public class IfcFace : IfcRepresentationItem
    {
        public List<IfcFaceBound> Bounds { get; } = [];
        internal override void Attributes(List<object?> a) => a.Add(Bounds);
    }

    public class IfcFaceBound : IfcRepresentationItem
    {
        public IfcPolyLoop? Bound { get; set; }
        public bool Orientation { get; set; }
        internal override void Attributes(List<object?> a) => a.AddRange([Bound, Orientation]);
    }

    public class IfcFaceOuterBound : IfcFaceBound;

    public class IfcPolyLoop : IfcRepresentationItem
    {
        public List<IfcCartesianPoint> Polygon { get; } = [];
        internal override void Attributes(List<object?> a) => a.Add(Polygon);
    }
}
