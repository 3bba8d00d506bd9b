namespace Workbench.Piping.Pcf;

/// <summary>How much a problem found while writing a piping component file matters.</summary>
public enum PcfSeverity
{
    /// <summary>
    /// Problems that matter more than warnings.
    /// </summary>
    Error,

    Warning
}
