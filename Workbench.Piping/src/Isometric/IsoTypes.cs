using Workbench.Drawing;
using Workbench.Piping.Model;

namespace Workbench.Piping.Isometric;

/// <summary>
/// Defaults let a run be built from endpoints, factor and child alone; length, slope parts and 3D
/// points stay zero until they are set.
/// </summary>
public sealed record IsoRunInfo(
	string Key,
	string A,
	string B,
	Pt PA,
	Pt PB,
	double Factor,
	string Child,
	double Length = 0,
	Pt Across = default,
	double Rise = 0,
	double Run = 0,
	Vec3 PointA = default,
	Vec3 PointB = default);

/// <summary>
/// The pipe-end reference is optional, separate from the main reference point and distance.
/// </summary>
public sealed record IsoSleeveInfo(
	string PartId,
	Pt A,
	Pt B,
	double LengthMm,
	Pt Across,
	Pt? ReferencePoint,
	Pt? NearEnd,
	double ReferenceMm,
	Pt? PipeEndPoint = null,
	Pt? PipeEndNear = null,
	double PipeEndMm = 0);

public sealed record IsoReducerInfo(
	string PartId,
	Pt Centre,
	string Sizes,
	string Flat,
	Pt? ReferencePoint = null,
	Pt? NearEnd = null,
	double ReferenceMm = 0,
	Pt? Across = null)
{
}

/// <summary>The drawing's overall size, its run crossings and its counts.</summary>
public sealed record IsoStats(double Width, double Height, int Crossings, int Runs, int Nodes);

/// <summary>A weld on the sheet, with its walking distance from the start node.</summary>
public sealed record IsoWeldInfo(Pt P, bool Site, double PathMm);

/// <summary>The gap dimension of an end flange: from the pipe end to the flange face.</summary>
public sealed record IsoFlangeInfo(string PartId, Pt Inner, Pt Outer, double LengthMm, double GapMm, Pt Across);

/// <summary>One spool drawn: the sheet, how it was drawn, and the data its annotations need.</summary>
public sealed record IsoResult(
	IsoSheet Sheet,
	IsoView View,
	IsoMode Mode,
	IsoSkeleton Skeleton,
	IsoStats Stats,
	double SymbolUnit,
	IReadOnlyList<IsoRunInfo> Runs,
	IReadOnlyList<IsoSleeveInfo> Sleeves,
	IReadOnlyList<IsoReducerInfo> Reducers,
	IReadOnlyList<IsoFlangeInfo> Flanges,
	IReadOnlyList<IsoWeldInfo> Welds,
	Pt? Start)
{
	/// <summary>The skeleton's nodes as placed on the sheet.</summary>
	public IReadOnlyList<IsoNodeInfo> Nodes { get; } =
		Skeleton.Nodes.Select(n => new IsoNodeInfo(n.Key, n.Kind, n.P, n.Owner?.Id ?? "", n.Position)).ToList();
}
