using System.Text.RegularExpressions;
using Workbench.Piping.Model;
using Workbench.Piping.Reading;

namespace Workbench.Piping.Building;

/// <summary>
/// Looks at one occurrence property bag and says what kind of part it is.
///
/// What identifies a part is whether it has a pipe <b>end</b> (equipment),
/// a <b>bend</b> (a bent pipe), three end points (a fitting), or only two
/// end points and a stock name that says pipe, valve, flange, sleeve and
/// so on.
///
/// The rules are deliberately simple and easy to see, and they return a
/// reason with the answer, because the reason is what makes a wrong
/// answer findable.
/// </summary>
public static class ComponentClassifier
{
    // A word in the stock name, rather than the substring. "SPIPE"
    // contains "PIPE", and a stock name is not always a pipe because
    // of it.
    private static Regex Word(string pattern) =>
        new(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Order matters, and it is the assumption to look at when something
    // is wrong: a name that says both valve and flange is checked for
    // flange first.
    private static readonly (Regex Pattern, PipeKind Kind)[] TwoPointRules =
    [
        (Word(@"^PIPE\b"), PipeKind.Pipe),
        (Word("SLEEVE"), PipeKind.Sleeve),
        (Word("FLANGE"), PipeKind.Flange),
        (Word("REDUC"), PipeKind.Reducer),
        (Word("UNION"), PipeKind.Union),
        (Word("COUPLING"), PipeKind.Coupling),
        (Word("VALVE"), PipeKind.Valve),
        (Word("ELBOW"), PipeKind.Elbow),

        // "PIPE" anywhere, for a stock name that is not at the beginning.
        (Word(@"\bPIPE\b"), PipeKind.Pipe),
    ];

    /// What kind of part the property bag describes.
    public static PipeKind Classify(PropertyBag bag) => Explain(bag).Kind;

    /// The kind, and the rule that chose it.
    public static (PipeKind Kind, string Reason) Explain(PropertyBag bag)
    {
        // A missing stock name falls back to the bag's name, then to the empty string, so the name
        // rules below never see null.
        string stockName = bag[Keys.StockName] ?? bag.Name ?? "";

        // Only the X keys are tested; a bag with X present is taken to have the whole point.
        bool hasTwoEnds = bag.Has(Keys.StartX) && bag.Has(Keys.EndX);

        // A bend is checked first: a bent pipe also has two end points,
        // but the bend nodes are what says it is not a straight pipe.
        if (bag.Has(Keys.BendNode1X))
        {
            // Checked before the tee and end-point tests, so a bag with bend nodes is a bent pipe
            // whatever else it carries.
            return (PipeKind.BentPipe, "has bend nodes");
        }

        if (bag.Has(Keys.TeeEnd1X))
        {
            return (PipeKind.Tee, "has three end points");
        }

        // Equipment is told by its end, not by its name — but a pipe end
        // is a valve if its stock name says valve.
        if (bag.Has(Keys.PipeEnd1))
        {
            // A plain substring test here, not a word: any stock name containing "VALVE" turns a
            // pipe end into a valve.
            return Regex.IsMatch(stockName, "VALVE", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                ? (PipeKind.Valve, "has a pipe end and 'VALVE' in the stock name")
                : (PipeKind.Equipment, "has a pipe end (equipment)");
        }

        // Two end points and a radius is an elbow whatever it is called,
        // because "302-OSGW-ELBOW 90 DEG SHORT RADIUS TYPE 7-RF-2.938".
        if (hasTwoEnds && bag.Has(Keys.Radius) && bag.Has(Keys.Angle))
        {
            // Needs both radius and angle; a radius alone falls through to the name rules.
            return (PipeKind.Elbow, "has start/end points, a radius and an angle");
        }

        if (hasTwoEnds)
        {
            // The first matching rule wins, so the order of TwoPointRules decides names that match
            // more than one.
            foreach ((Regex pattern, PipeKind kind) in TwoPointRules)
            {
                if (pattern.IsMatch(stockName))
                {
                    return (kind, $"has start/end points and the stock name matches '{pattern}'");
                }
            }

            // Unknown means two end points were found; Other below means none, and the two are
            // kept apart.
            return (PipeKind.Unknown, "has start/end points but the stock name matches no rule");
        }

        return (PipeKind.Other, "has no connection points");
    }

    /// <summary>
    /// The attribute keys the classification reads.  The names are the
    /// ones the export actually writes, which are not the readable
    /// "Start Pipe Point X" that IDF_File_Layout_Rev9 says.
    /// </summary>
    public static class Keys
    {
        /// <summary>
        /// These strings must match the exported attribute names exactly, or every part falls
        /// through to Other.
        /// </summary>
        public const string StartX = "Start Point X";
        public const string EndX = "End Point X";
        public const string TeeEnd1X = "End 1 Point X";
        public const string BendNode1X = "Bend 1 - Point X";
        public const string Radius = "Radius";
        public const string Angle = "Angle";
        public const string PipeEnd1 = "Pipe End 1 Point";
        public const string StockName = "Stock Name";
    }
}
