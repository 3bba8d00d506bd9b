/*
 * Counts summarizing a pipe network, where connection counts are given in ports rather than
 * connections.
 */
namespace Workbench.Piping.Model;

public sealed class NetworkStats {
  public int Components { get; init; }
  public int Unknown { get; init; }
  public int WithoutPorts { get; init; }
  public int Ports { get; init; }
  public int ConnectedByName { get; init; }
  public int ConnectedByGeometry { get; init; }
  public int Tapped { get; init; }
  public int Free { get; init; }
  public int NamedTargetMissing { get; init; }
  public int NamedFar { get; init; }

  /// <summary>
  /// This is zero when there are no ports; for example, 2 named and 1 geometric connection over 10
  /// ports give 6/10 = 0.6.
  /// </summary>
  public double ConnectedShare
    => Ports == 0 ? 0 : (ConnectedByName + ConnectedByGeometry) / (double)Ports;
}
