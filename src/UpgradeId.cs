/*
 * Names every upgrade; RunState uses each value's integer as an index into its level array.
 */
namespace CyberSurvivors
{
    public enum UpgradeId
    {
        Bloodlust, Rhythm, AirAce, BlastCharge, SpareDash, OnEdge, CloseCombat,
        Armour, BloodEngine, FallenAngel, Epicenter,
        Assault, FieldShield, DashReserve,
        GlassCannon, Thirst, Overdrive, LongVow,
    }
}
