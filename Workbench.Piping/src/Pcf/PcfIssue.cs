namespace Workbench.Piping.Pcf;

public enum PcfSeverity { Info, Warning, Error }

/// <summary>
/// A finding from <see cref="PcfValidator"/>, keyed the way Spoolify reports it
/// — by zero-based record index — so a rendering failure can be traced back to
/// its source component.
/// </summary>
public sealed record PcfIssue(PcfSeverity Severity, int Record, string Keyword, string Message)
{
    /// <summary>
    /// Renders as e.g. "Error #3 ELBOW: message", the record index being zero-based.
    /// </summary>
    public override string ToString() => $"{Severity} #{Record} {Keyword}: {Message}";
}
