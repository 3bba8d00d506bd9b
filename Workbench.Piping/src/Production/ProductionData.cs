/*
 * Derives production totals from spool, cut-pipe and joint lists given at construction; each
 * computed property re-enumerates its list on every access, and Hours sums ProductivityRates.Hours
 * over the spools.
 */
using System.Collections.Generic;
using System.Linq;

namespace Workbench.Piping.Production
{
    public sealed class ProductionData
    {
        public ProductionData(
            IReadOnlyList<SpoolProduction> spools,
            IReadOnlyList<CutPipe> cutPipes,
            IReadOnlyList<JointRecord> joints)
        {
            Spools    = spools;
            CutPipes  = cutPipes;
            Joints    = joints;
        }

        public IReadOnlyList<SpoolProduction> Spools { get; }
        public IReadOnlyList<CutPipe>         CutPipes { get; }
        public IReadOnlyList<JointRecord>     Joints { get; }

        public int    TotalCutPipes  => CutPipes.Count;
        public double TotalSurfaceM2 => Spools.Sum(s => s.SurfaceM2);
        public double TotalPipeLengthMm => CutPipes.Sum(p => p.LengthMm);
        public double TotalWeightKg  => Spools.Sum(s => s.WeightKg);

        /// <summary>
        /// Shop, field and other counts split the joints by Welded and Field so each joint is
        /// counted once: five joints, three welded with one in the field, give 2 shop, 1 field, 2
        /// other.
        /// </summary>
        public int ShopWelds  => Joints.Count(j => j.Welded && !j.Field);
        public int FieldWelds => Joints.Count(j => j.Welded && j.Field);
        public int OtherJoints => Joints.Count(j => !j.Welded);

        public double InchDiameter => Joints.Sum(j => j.InchDiameter);
        public double WeldLengthMm => Joints.Sum(j => j.WeldLengthMm);

        public double Hours(ProductivityRates rates) =>
            Spools.Sum(rates.Hours);
    }
}
