/*
 * Turns a spool's work quantities into hours as a weighted sum, with each rate giving hours per
 * unit and defaulting to zero.
 */
namespace Workbench.Piping.Production
{

    /// <summary>
    /// Time allowance multipliers — hours per unit of work.
    /// </summary>
    public sealed record ProductivityRates(
        double PerCut = 0,
        double PerBend = 0,
        double PerShopInch = 0,
        double PerFieldInch = 0,
        double PerJoint = 0,
        double PerSquareMetre = 0)
    {
        public static ProductivityRates None { get; } =
            new(0, 0, 0, 0, 0, 0);

        public bool IsSet =>
            PerCut > 0 || PerBend > 0 ||
            PerShopInch > 0 || PerFieldInch > 0 ||
            PerJoint > 0 || PerSquareMetre > 0;

        /// <summary>
        /// Example: 4 cuts at 0.5 and 2 bends at 0.25 with other rates zero give 2 + 0.5 = 2.5
        /// hours.
        /// </summary>
        public double Hours(SpoolProduction s) =>
            s.CutPipes      * PerCut +
            s.Bends         * PerBend +
            s.ShopInch      * PerShopInch +
            s.FieldInchShare * PerFieldInch +
            s.JointShare    * PerJoint +
            s.SurfaceM2     * PerSquareMetre;
    }
}
