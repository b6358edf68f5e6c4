// Stand-in for the one Harmony member the plug-in calls that Lib.Harmony 2.4.3 lacks: UnpatchSelf,
// which removes the patches made under this instance's own id.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
