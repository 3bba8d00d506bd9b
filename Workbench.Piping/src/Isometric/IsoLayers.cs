/*
 * Defines constant layer-name strings for an isometric drawing: one per kind of part, plus layers
 * for reducer text, welds and end points.
 */
namespace Workbench.Piping.Isometric;

/// <summary>
/// The layers the drawing puts things on.
/// </summary>
public static class IsoLayers
{
    public const string Pipe = "PIPING-PIPE";
    public const string Elbow = "PIPING-ELBOW";
    public const string Bend = "PIPING-BEND";
    public const string Tee = "PIPING-TEE";
    public const string Valve = "PIPING-VALVE";
    public const string Reducer = "PIPING-REDUCER";
    public const string Flange = "PIPING-FLANGE";
    public const string Coupling = "PIPING-COUPLING";
    public const string Sleeve = "PIPING-SLEEVE";
    /// <summary>
    /// Unlike the part layers above, these three names carry no PIPING- prefix.
    /// </summary>
    public const string ReducerText = "REDUCER-TEXT";
    public const string Welds = "WELDS";
    public const string Ends = "ENDPOINTS";
}
