/*
 * Computes upgrade effects from ranks read off a RunState. The rank tables give nothing at rank 0
 * or below and reuse the rank-3 value above 3. DamageFactor adds bonuses into one multiplier, and
 * ArmourDamage scales incoming damage with integer percentages.
 */
using System;

namespace CyberSurvivors
{
    /// <summary>Pure balance formulas.</summary>
    public static class UpgradeMath
    {
        public static int BloodHeal(int rank) => rank <= 0 ? 0 : rank == 1 ? 5 : rank == 2 ? 8 : 12;
        /// <summary>
        /// For example, rank 2 gives 1.5 + 0.5 × 2 = 2.5 seconds; rank 3 and above give 3.0.
        /// </summary>
        public static float RhythmDuration(int rank) => rank <= 0 ? 0 : 1.5f + .5f * Math.Min(rank, 3);
        /// <summary>
        /// Rank 1 gives 0.2 and rank 3 or more gives 0.4.
        /// </summary>
        public static float DashChance(int rank) => rank <= 0 ? 0 : .10f + .10f * Math.Min(rank, 3);
        public static float RhythmBonus(int rank) => rank <= 0 ? 0 : rank == 1 ? .25f : rank == 2 ? .35f : .45f;
        public static float AirBonus(int rank) => rank <= 0 ? 0 : rank == 1 ? .2f : rank == 2 ? .3f : .4f;
        public static float BlastBonus(int rank) => rank <= 0 ? 0 : rank == 1 ? .25f : rank == 2 ? .35f : .5f;
        public static float EdgeBonus(int rank) => rank <= 0 ? 0 : rank == 1 ? .35f : rank == 2 ? .5f : .65f;
        public static float ArmourReduction(int rank) => rank <= 0 ? 0 : rank == 1 ? .15f : rank == 2 ? .2f : .25f;

        /// <summary>
        /// Bonuses add rather than multiply; for example, rhythm at Rhythm rank 2 (.35) plus
        /// airborne at AirAce rank 1 (.2) gives 1.55. Close range reuses the AirBonus table with
        /// the CloseCombat level. With LongVow, far takes precedence over close.
        /// </summary>
        public static float DamageFactor(RunState run, bool rhythm, bool airborne, bool blast, bool edge, bool close, bool far = false)
        {
            return 1f
                + (rhythm ? RhythmBonus(run.Level(UpgradeId.Rhythm)) : 0)
                + (airborne ? AirBonus(run.Level(UpgradeId.AirAce)) : 0)
                + (blast ? BlastBonus(run.Level(UpgradeId.BlastCharge)) : 0)
                + (edge ? EdgeBonus(run.Level(UpgradeId.OnEdge)) : 0)
                + (close ? AirBonus(run.Level(UpgradeId.CloseCombat)) : 0)
                + (blast && close && run.Has(UpgradeId.Epicenter) ? .35f : 0)
                + (run.TacticalActive(UpgradeId.Assault) ? .15f : 0)
                + (run.Has(UpgradeId.GlassCannon) ? .4f : 0)
                + (run.Has(UpgradeId.Overdrive) ? .25f : 0)
                + (run.Has(UpgradeId.LongVow) ? (far ? .3f : close ? -.15f : 0) : 0);
        }

        /// <summary>
        /// Instakills and non-positive damage pass through unchanged. Percent factors are
        /// multiplied in a long and the result is rounded up, with a minimum of 1. For example, 10
        /// damage at rank 2 with shield gives 10 × 70 × 100 = 70000, which becomes 7; with glass it
        /// gives 87500, which becomes 9.
        /// </summary>
        public static int ArmourDamage(int damage, bool instakill, int rank, bool shield, bool glass = false)
        {
            if (damage <= 0 || instakill) return damage;
            int reduction = rank == 1 ? 15 : rank == 2 ? 20 : rank > 2 ? 25 : 0;
            long numerator = (long)damage * (100 - reduction - (shield ? 10 : 0)) * (glass ? 125 : 100);
            return (int)Math.Min(int.MaxValue, Math.Max(1L, (numerator + 9999L) / 10_000L));
        }
        /// <summary>
        /// The dash meter is capped at 300.
        /// </summary>
        public static float RestoreDash(float current, float amount = 100f) => Math.Min(300f, current + amount);
    }
}
