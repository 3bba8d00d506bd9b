/*
 * Immutable record bundling proposed spool summaries, leftover pipe components and an integer
 * TooBig count.
 */
using Workbench.Piping.Model;

namespace Workbench.Piping.Spools;

public sealed record AutoSpoolResult(IReadOnlyList<SpoolSummary> Proposed,
                                     IReadOnlyList<PipeComponent> Left,
                                     int TooBig);
