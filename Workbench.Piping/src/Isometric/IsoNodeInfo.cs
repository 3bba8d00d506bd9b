using Workbench.Drawing;
using Workbench.Piping.Model;

namespace Workbench.Piping.Isometric;

/// <summary>Read-only per-node data exposed for the info panel.</summary>
public sealed record IsoNodeInfo(string Key, IsoNodeKind Kind, Pt P, string Owner, Vec3 Position = default);
