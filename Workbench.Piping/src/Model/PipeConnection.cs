namespace Workbench.Piping.Model;

/// <summary>
/// A declared joint between two ports.
/// </summary>
public sealed record PipeConnection(
    string A, int PortA, string B, int PortB, ConnectionSource Source, double GapMm);
