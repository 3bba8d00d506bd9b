namespace Workbench.Piping.Production
{
    /// <summary>
    /// One spool, reduced to the three things a plant bills it by — steel, cutting
    /// and welding. This is the unit hours, an erecting-material quantity and a
    /// wire quantity are planned from; everything else about the spool (its name, a
    /// part mark) is kept beside it for the report.
    /// </summary>
    public sealed record SpoolProduction(
        string Name,                  // the spool, as on the drawing and the cutlist
        bool   Proposed,              // proposed vs existing — costed separately
        int    Parts,                 // parts / pieces fabricated
        double WeightKg,              // whole-module steel weight, summed from the parts
        int    CutPipes,              // the number of straight cuttable pieces
        double PipeLengthMm,          // the cut pipeline it consumes
        int    Bends,                 // bends — the elbows and cut-bends it makes
        int    ShopWelds,             // shop weld joints of the spool
        int    FieldWelds,            // erection welds on site
        int    OtherJoints,           // mechanical joints, hoses, branches
        double InchDiameter,          // fillet welding, diameter-inches laid
        double WeldLengthMm,          // fillet welding, fillet length laid
        double ShopInch = 0,          // the share of InchDiameter made in the shop
        double FieldInchShare = 0,    // the share of InchDiameter made on site
        double JointShare = 0,        // the part of InchDiameter a JointRecord measured,
                                      // bead length, rather than the diameter apportioned
        double SurfaceM2 = 0);        // bare surface to prepare and coat, m²
}
