/*
 * Holds one BCF review topic as a positional record, with its camera, pin, optional snapshot and
 * linked IFC element.
 */
namespace Workbench.Core.Review;

/// <summary>
/// Record equality compares the Pin and Snapshot arrays by reference, not by their contents.
/// </summary>
public sealed record BcfTopic(
    string Guid,
    string Title,
    string Text,
    string Status,
    string Priority,
    string AssignedTo,
    string Author,
    DateTime Created,
    DateTime? Modified,
    BcfCamera Camera,
    double[] Pin,
    byte[]? Snapshot = null,
    string? IfcGuid = null);     // Länkad IFC-element
