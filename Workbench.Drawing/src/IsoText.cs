/*
 * Immutable text entity on a layer; rotation and oblique default to zero, anchored Left.
 */
namespace Workbench.Drawing;

public sealed record IsoText(
    string      Layer,
    Pt          At,
    string      Value,
    double      Height,
    double      Rotation = 0,
    double      Oblique  = 0,
    TextAnchor  Anchor   = TextAnchor.Left
): IsoEntity(Layer);
