// Stand-in for the Xbim IFC4 interfaces (not served here): the members this project reads, written from those reads.
using Xbim.Common;

namespace Xbim.Ifc4.Interfaces;

/// <summary>A typed value (IFCLABEL('x'), IFCREAL(1.5), IFCBOOLEAN(.T.) ...): its text, number or truth.</summary>
public interface IIfcValue
{
    object? Value { get; }
}

public interface IIfcObject : IPersistEntity
{
    string GlobalId { get; }
    string? Name { get; }
    IEnumerable<IIfcRelDefinesByProperties> IsDefinedBy { get; }
}

public interface IIfcRelDefinesByProperties : IPersistEntity
{
    IIfcPropertySetDefinitionSelect? RelatingPropertyDefinition { get; }
}

public interface IIfcPropertySetDefinitionSelect;

public interface IIfcPropertySet : IIfcPropertySetDefinitionSelect, IPersistEntity
{
    IEnumerable<IIfcProperty> HasProperties { get; }
}

public interface IIfcProperty : IPersistEntity
{
    string Name { get; }
}

public interface IIfcPropertySingleValue : IIfcProperty
{
    IIfcValue? NominalValue { get; }
}
