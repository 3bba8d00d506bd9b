namespace Workbench.Piping.Building;

/// <summary>A problem found while building the network, tied to the part that caused it.</summary>
public sealed record BuildIssue(string Component, IssueSeverity Severity, string Message);

/// <summary>How serious an issue is.</summary>
public enum IssueSeverity { Info, Warning, Error }
