namespace Workbench.Piping.Pcf;

/// <summary>
/// How strictly a piping-component file's records are written.
/// </summary>
public enum PcfStyle
{
    /// <summary>Written in the form Isogen reads.</summary>
    Isogen,

    /// <summary>Plain space-separated records with no per-element padding.</summary>
    Misator
}
