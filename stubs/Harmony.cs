// Stand-in for HarmonyX's Harmony.UnpatchSelf, which the served Lib.Harmony lacks: it hands on
// to Lib.Harmony's UnpatchAll for this instance's ID.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
