using Workbench.Piping.Model;

namespace Workbench.Piping.Isometric;

/// <summary>Slip-on flange gap detection for the isometric draftsman.</summary>
/// <remarks>
/// A flange is a component with two ports. For a slip-on, the gap is measured between
/// the flange's face port and the nearest end of the pipe connected at its other port.
/// Everything else is left alone.
/// </remarks>
public static class IsoFlange
{
    /// <summary>True for slip-on-style flanges (stock name, else Skey or port end treatment; weld-neck excluded).</summary>
    public static bool IsSlipOn(PipeComponent flange)
    {
        string name = flange.StockName;
        if (flange.Kind != PipeKind.Flange)
            return false;
        // stock name decides first; weld-neck and blind are never slip-on
        if (name.Contains("WELD NECK", StringComparison.OrdinalIgnoreCase)
            || name.Contains("WELDNECK", StringComparison.OrdinalIgnoreCase)
            || name.Contains("BLIND", StringComparison.OrdinalIgnoreCase))
            return false;
        if (name.Contains("SLIP", StringComparison.OrdinalIgnoreCase)
            || name.Contains("FLG-PL", StringComparison.OrdinalIgnoreCase)
            || name.Contains("SOFF", StringComparison.OrdinalIgnoreCase)
            || name.Contains("SORF", StringComparison.OrdinalIgnoreCase))
            return true;
        // Null Skey or end treatment counts as empty and never matches.
        return (flange.Skey ?? "").StartsWith("FLSO", StringComparison.OrdinalIgnoreCase)
            || flange.Ports.Any(p => (p.EndTreatment ?? "").Contains("FLG-PL", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Gap [mm] between the flange face and the connected pipe end, or null when the flange is not
    /// recognized as a slip-on or no matching pipe can be established.
    /// </summary>
    public static double? Gap(PipeNetwork network, PipeComponent flange)
    {
        // Fewer than two ports leaves no face port to measure against.
        if (!IsSlipOn(flange) || flange.Ports.Count < 2)
            return null;
        // The pipe is the component connected at a flange port, either by name
        // or through the network's connections.
        var byId = network.Components.ToDictionary(c => c.Id, StringComparer.Ordinal);
        foreach (var port in flange.Ports)
        {
            PipeComponent? front = null;
            // A port's connected name wins; connections are searched only when it is null or names
            // no known component.
            if (port.ConnectedName != null)
                byId.TryGetValue(port.ConnectedName, out front);
            if (front == null)
                foreach (var c in network.Connections)
                {
                    if (c.A == flange.Id && c.PortA == port.Index)
                        byId.TryGetValue(c.B, out front);
                    else if (c.B == flange.Id && c.PortB == port.Index)
                        byId.TryGetValue(c.A, out front);
                    if (front != null)
                        break;
                }
            // Only a pipe counts; otherwise the next port is tried.
            if (front == null || front.Kind != PipeKind.Pipe)
                continue;
            // the counter-side is the flange's other port
            var near = flange.Ports.First(p => p.Index != port.Index);
            // The pipe end nearest the other flange port is taken as the end inside the flange.
            var far = front.Ports.OrderBy(p => p.Point.DistanceTo(near.Point)).First();
            double seg = far.Point.DistanceTo(near.Point);
            double dNear = port.Point.DistanceTo(near.Point);
            // the pipe end must lie between the two flange ports; coincident = welded / weld-neck
            if (seg < 0.5 || seg > dNear + 0.5)
                return null;
            // the pipe end must also lie no farther from this port than the flange's own length
            if (far.Point.DistanceTo(port.Point) > dNear + 0.5)
                return null;
            // Returns the first matching port's gap, rounded to 0.1, e.g. 3.14 becomes 3.1.
            return Math.Round(seg, 1);
        }
        return null;
    }
}
