/*
 * Holds a pipe network's components, connections, taps and unresolved links, and indexes the
 * components by id for lookup. FreePorts gathers every port that is referenced by a connection end
 * or a tap branch, and yields each remaining port as free. Stats derives its summary counts from
 * these lists and from FreePorts.
 */
namespace Workbench.Piping.Model;

public sealed class PipeNetwork {
  private readonly Dictionary<string, PipeComponent> _byId;

  public PipeNetwork(
    IEnumerable<PipeComponent> components, IEnumerable<PipeConnection> connections,
    IEnumerable<PipeTap> taps, IEnumerable<UnresolvedConnection> unresolved) {
    Components = components.ToList();
    _byId = new Dictionary<string, PipeComponent>(StringComparer.Ordinal);
    // A later component with a duplicate id replaces the earlier one in the index, while
    // Components still keeps both.
    foreach (var c in Components) _byId[c.Id] = c;
    Connections = connections.ToList();
    Taps = taps.ToList();
    Unresolved = unresolved.ToList();
  }

  public IReadOnlyList<PipeComponent> Components { get; }
  public IReadOnlyList<PipeConnection> Connections { get; }
  public IReadOnlyList<PipeTap> Taps { get; }
  public IReadOnlyList<UnresolvedConnection> Unresolved { get; }

  public PipeComponent? Find(string id) => _byId.TryGetValue(id, out var c) ? c : null;

  public IEnumerable<(PipeComponent Component, PipePort Port)> FreePorts() {
    var used = new HashSet<(string, int)>();
    // Ports are keyed by component id and port index, so a port used by several connections counts
    // once.
    foreach (var c in Connections) { used.Add((c.A, c.PortA)); used.Add((c.B, c.PortB)); }
    // Only the branch side of a tap marks a port as used.
    foreach (var t in Taps) used.Add((t.Branch, t.BranchPort));
    foreach (var comp in Components)
      foreach (var p in comp.Ports)
        if (!used.Contains((comp.Id, p.Index))) yield return (comp, p);
  }

  /// <summary>
  /// Connected counts double each connection because it joins two ports. NamedFar counts named
  /// connections whose gap exceeds farGapMm, which is 50 by default.
  /// </summary>
  public NetworkStats Stats(double farGapMm = 50.0) => new() {
    Components = Components.Count,
    Unknown = Components.Count(c => c.Kind == PipeKind.Unknown),
    WithoutPorts = Components.Count(c => !c.HasPorts),
    Ports = Components.Sum(c => c.Ports.Count),
    ConnectedByName = Connections.Count(c => c.Source == ConnectionSource.Named) * 2,
    ConnectedByGeometry = Connections.Count(c => c.Source == ConnectionSource.Geometric) * 2,
    Tapped = Taps.Count,
    Free = FreePorts().Count(),
    NamedTargetMissing = Unresolved.Count(u =>
      u.Reason == UnresolvedReasons.TargetNotInModel),
    NamedFar = Connections.Count(c =>
      c.Source == ConnectionSource.Named && c.GapMm > farGapMm)
  };
}
