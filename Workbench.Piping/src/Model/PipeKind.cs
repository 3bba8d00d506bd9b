namespace Workbench.Piping.Model;

/// <summary>What a component of the pipe network is.</summary>
public enum PipeKind
{
    /// <summary>
    /// Left when no classifier rule matches; the builder reports such parts.
    /// </summary>
    Unknown,
    Pipe,
    BentPipe,
    Elbow,
    Tee,
    Reducer,
    Flange,
    Coupling,
    Sleeve,
    Union,
    Valve,
    Equipment,
    Other
}
