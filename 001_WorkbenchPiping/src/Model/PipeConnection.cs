namespace Workbench.Piping.Model;

/// <summary>How a connection was declared — and therefore how much to trust it.</summary>
public enum ConnectionSource
{
    /// <summary>Declared by a mate reference.</summary>
    MateRef,
    /// <summary>Inferred from coincident port positions.</summary>
    Coincident,
}

/// <summary>
/// A declared joint between two ports.
/// </summary>
public sealed record PipeConnection(
    string A, int PortA, string B, int PortB, ConnectionSource Source, double GapMm);
