namespace Workbench.Core.Ifc;

/// <summary>What an IFC file is: its schema, how many entities it holds, how many products, and how many of those have geometry.</summary>
public sealed record IfcSummary(
	string Schema,
	long EntityCount,
	int ProductCount,
	int ProductsWithGeometry);
