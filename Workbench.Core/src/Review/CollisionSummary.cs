namespace Workbench.Core.Review;

/// The collision check's findings: one row per pair of pieces, and the check's totals.
public sealed record CollisionRow(string PieceA, string FileA, string PieceB, string FileB,
    string Severity, double DepthMm, bool Duplicate);

/// <summary>
/// Max, Slight and None are counts that match the Severity values.
/// </summary>
public sealed record CollisionSummary(int Pieces, int Max, int Slight, int None, int Duplicates,
    IReadOnlyList<CollisionRow> Rows);
