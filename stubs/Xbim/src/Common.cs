// Stand-in for the Xbim common types (not served here): the members this project calls, written from those calls.
namespace Xbim.Common
{
    /// <summary>An entity instance of a model, known by its label (#n in the file).</summary>
    public interface IPersistEntity
    {
        int EntityLabel { get; }
    }

    /// <summary>A written entity: its STEP name and its attributes in schema order.</summary>
    public abstract class PersistEntity : IPersistEntity
    {
        public int EntityLabel { get; internal set; }
        internal Ifc.IfcStore Model = null!;
        internal virtual string StepName => GetType().Name.ToUpperInvariant();
        internal abstract void Attributes(List<object?> a);
    }

    /// <summary>A value written as it stands: the derived marker (*) or an enumeration the writer fills in.</summary>
    internal sealed record StepToken(string Text)
    {
        public static readonly StepToken Derived = new("*");
        public static readonly StepToken NotDefined = new(".NOTDEFINED.");
    }

    /// <summary>The unit sets a project can be initialised with.</summary>
    public enum ProjectUnits
    {
        /// <summary>Lengths in millimetres, areas in square metres, volumes in cubic metres, angles in radians, masses in kilograms, times in seconds.</summary>
        SIUnitsUK,
    }
}

namespace Xbim.Common.Step21
{
    public enum XbimSchemaVersion
    {
        Ifc2X3,
    }
}

namespace Xbim.IO
{
    /// <summary>Where a created store keeps its instances; this stand-in keeps them in memory whatever is asked.</summary>
    public enum XbimStoreType
    {
        EsentDatabase,
    }

    public enum StorageType
    {
        /// <summary>STEP (ISO 10303-21) text.</summary>
        Ifc,
    }
}
