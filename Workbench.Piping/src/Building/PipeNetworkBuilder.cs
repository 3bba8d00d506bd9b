using Workbench.Piping.Model;
using Workbench.Piping.Reading;

namespace Workbench.Piping.Building;

/// <summary>
/// The pipe network built from a model, together with the issues found while building it.
/// </summary>
public sealed record PipeNetworkBuild(PipeNetwork Network, IReadOnlyList<BuildIssue> Issues);

public static class PipeNetworkBuilder
{
    /// <summary>Builds a network from the bags found in the model.</summary>
    public static PipeNetworkBuild Build(IEnumerable<PropertyBag> bags, ConnectionOptions? options = null)
    {
        var issues = new List<BuildIssue>();
        var components = new List<PipeComponent>();
        // Two parts ending up with the same name would make one of them unreachable, because every
        // connection is looked up by name. Report it instead of silently losing a part.
        var names = new HashSet<string>(StringComparer.Ordinal);

        foreach (PropertyBag bag in bags)
        {
            // The part name wins over the bag name; an empty part name is kept and then skipped as
            // unnamed.
            string id = bag["Part Name"] ?? bag.Name;
            if (string.IsNullOrWhiteSpace(id))
            {
                issues.Add(new BuildIssue($"#{bag.IfcLabel}", IssueSeverity.Warning, "The part has no name and was skipped"));
                continue;
            }
            // Names compare ordinally, so names differing only in case count as two parts.
            if (!names.Add(id))
            {
                issues.Add(new BuildIssue(id, IssueSeverity.Warning, "Two parts have this name; the first one is kept"));
                continue;
            }

            // Components are built only after the name checks, so skipped parts never reach
            // connection resolving.
            PipeComponent component = CreateComponent(id, bag);
            // Unclassified parts still join the network; the warning only reports them.
            if (component.Kind == PipeKind.Unknown)
                issues.Add(new BuildIssue(id, IssueSeverity.Warning, $"Not classified: {ComponentClassifier.Explain(bag).Reason} (stock name '{component.StockName}')"));
            components.Add(component);
        }

        // Connections are resolved once over all kept components, since a named target may come
        // later in the model.
        ConnectionResolver.Result resolved = ConnectionResolver.Resolve(components, options);
        return new PipeNetworkBuild(new PipeNetwork(components, resolved.Connections, resolved.Taps, resolved.Unresolved), issues);
    }

    /// <summary>Builds one component from a bag of properties.</summary>
    public static PipeComponent CreateComponent(string id, PropertyBag bag)
    {
        // The kind decides which port properties are read below, so it is worked out first.
        PipeKind kind = ComponentClassifier.Explain(bag).Kind;
        // A two-value diameter carries the second size, as on a reducer; a single value leaves the
        // second one empty.
        var (od, od2) = ValueParser.Pair(bag["OD"]);

        var component = new PipeComponent(id, kind, bag["Stock Name"] ?? bag.Name ?? "")
        {
            SpoolName = bag["Spool Name"],
            System = bag["SWBS"],
            Skey = bag["Skey"],
            OuterDiameterMm = od,
            OuterDiameter2Mm = od2,
            ThicknessMm = ValueParser.Pair(bag["Thickness"]).Item1,
            LengthMm = ValueParser.Millimetres(bag["Length"]),
            WeightKg = ValueParser.Kilograms(bag["Dry Weight"]),
            CenterOfGravity = ValueParser.Point(bag["CG Point"]),
            RadiusMm = ValueParser.Millimetres(bag["Radius"]),
            AngleDeg = ValueParser.Degrees(bag["Angle"]),
            AngleADeg = ValueParser.Degrees(bag["Angle A"]),
            AngleBDeg = ValueParser.Degrees(bag["Angle B"]),
            Ports = ReadPorts(kind, bag),
            BendNodes = ReadBendNodes(bag),
            Properties = bag.Values.ToDictionary(kv => kv.Key, kv => kv.Value),
            IfcLabel = bag.IfcLabel,
            IfcGlobalId = bag.GlobalId
        };
        return component;
    }

    /// <summary>Reads the connection ends of a part.</summary>
    private static IReadOnlyList<PipePort> ReadPorts(PipeKind kind, PropertyBag bag)
    {
        var ports = new List<PipePort>();

        // Tees are checked first because their ends use numbered point coordinates, unlike every
        // other kind.
        if (kind == PipeKind.Tee)
        {
            // A tee has three ends, kept in the order the file gives them.
            for (int i = 1; i <= 3; i++)
                AddPort(i, ValueParser.Point(bag[$"End {i} Point X"], bag[$"End {i} Point Y"], bag[$"End {i} Point Z"]));
            return ports;
        }

        // Valves and equipment without "Pipe End 1 Point" fall through to the start and end point
        // form.
        if (kind is PipeKind.Valve or PipeKind.Equipment && bag.Has("Pipe End 1 Point"))
        {
            for (int i = 1; i <= 2; i++)
                AddPort(i, ValueParser.Point(bag[$"Pipe End {i} Point"]));
            return ports;
        }

        // Other parts have no ends, so they can only be reached by name and never geometrically.
        if (kind == PipeKind.Other)
            return ports;

        AddPort(1, ValueParser.Point(bag["Start Point X"], bag["Start Point Y"], bag["Start Point Z"]));
        AddPort(2, ValueParser.Point(bag["End Point X"], bag["End Point Y"], bag["End Point Z"]));
        return ports;

        void AddPort(int index, Vec3? point)
        {
            // An end without a point is dropped, so a part may have fewer ports than its kind
            // suggests and the indexes may skip.
            if (point is null) return;
            string text = bag[$"End {index} Nominal Size"];
            ports.Add(new PipePort(index, point.Value, text, ValueParser.Millimetres(text), bag[$"End {index} End Treatment"], bag[$"End {index} - Conn. 1 Name"]));
        }
    }

    /// <summary>Reads the bends listed as "Bend N - ..." properties, up to the first one without a point.</summary>
    private static IReadOnlyList<BendNode> ReadBendNodes(PropertyBag bag)
    {
        var nodes = new List<BendNode>();
        // The loop has no upper bound; it stops at the first bend without a point, so any bend
        // after a gap is never read.
        for (int i = 1; ; i++)
        {
            Vec3? point = ValueParser.Point(bag[$"Bend {i} - Point X"], bag[$"Bend {i} - Point Y"], bag[$"Bend {i} - Point Z"]);
            if (point is null) break;
            nodes.Add(new BendNode(point.Value, ValueParser.Degrees(bag[$"Bend {i} - Bend Angle"]), ValueParser.Millimetres(bag[$"Bend {i} - Centerline Radius"])));
        }
        return nodes;
    }
}
