using Workbench.Piping.Model;

namespace Workbench.Piping.Production
{
    /// <summary>
    /// One joint of the pipework, between two parts — either a pair of pipe ends,
    /// or a weldolet / branch-weld joint drawing its own branch. The shop gives a
    /// number to each; welders consume wire and time per diameter-inch laid
    /// (00470 §2.3.3.2.1.2), so the weld-length the drawn joint carries is the
    /// quantity <see cref="Production.WirePlanner"/> and <see cref="Production.CrewPlanner"/>
    /// read.
    /// </summary>
    public sealed record JointRecord(
        string    SpoolA,                  // the upstream spool, by name
        string    PartA,                   // the part mark on its side of the joint
        string    SpoolB,                  // the downstream spool, by name
        string    PartB,                   // empty for a weldolet branch joint
        string    EndType,                 // the IDF end type, e.g. WELDED, BRANCH
        bool      Welded,                  // a welded joint
        bool      Field,                   // made on site, not in the shop
        double?   DiameterMm,              // the nominal / inside diameter of the joint
        double?   OuterMm)                 // the outside diameter, where the parts give one
    {
        /// <summary>The joint's diameter in inches — the unit welding bills in.</summary>
        public double InchDiameter => Welded && DiameterMm is { } d ? d / 25.4 : 0d;

        /// <summary>
        /// The weld length the joint carries, mm. A branch joint's weld runs round
        /// the branch — the circumference of its OD; a butt joint's runs round the
        /// pipe — the circumference of its OD. Zero where the parts give no diameter.
        /// </summary>
        public double WeldLengthMm
        {
            // Returns the weld circumference (π × diameter), not the diameter; a 60.3 mm OD gives
            // about 189.4 mm of weld.
            get
            {
                // Unwelded joints carry no weld length, so mechanical, hose and branch-only joints
                // add nothing to wire or crew totals.
                if (!Welded)
                    return 0d;
                // The outside diameter wins when the parts give one; the nominal diameter is the
                // fallback, and with neither the length is zero, not null.
                var d = OuterMm ?? DiameterMm ?? 0d;
                // Unlike InchDiameter, this is not divided by 25.4 and stays in millimetres.
                return Math.PI * d;
            }
        }

        /// <summary>True when the joint has an end in the given spool.</summary>
        public bool Involves(string spool) =>
            string.Equals(SpoolA, spool, StringComparison.Ordinal) ||
            string.Equals(SpoolB, spool, StringComparison.Ordinal);
    }
}
