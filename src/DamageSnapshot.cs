/*
 * Plain value type bundling one hit's flags, a generation number and a float health reading.
 */
namespace CyberSurvivors
{
    internal struct DamageSnapshot
    {
        public bool Eligible;
        public bool Melee;
        public int Generation;
        public bool Angel;
        public bool Epicenter;
        public float HealthBefore;
        public bool Airborne;
    }
}
