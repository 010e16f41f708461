// Stand-in for the one HarmonyX member that the plugin calls, Harmony.UnpatchSelf(), handed on to the
// served Lib.Harmony's UnpatchAll for this instance's id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
