using System;

namespace Workbench.Piping.Model;

/// <summary>A connection port of a component, in model units (mm).</summary>
public sealed record PipePort(int Index, Vec3 Point, string NominalSize,
    double? NominalMm, string EndTreatment, string ConnectedName);
