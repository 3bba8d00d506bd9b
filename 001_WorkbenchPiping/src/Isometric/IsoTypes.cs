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
