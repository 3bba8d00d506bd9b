/*
 * Immutable circle entity on a layer, outlined unless Filled is set.
 */
namespace Workbench.Drawing;

public sealed record IsoCircle(string Layer, Pt Center, double Radius, bool Filled = false):
    IsoEntity(Layer);
