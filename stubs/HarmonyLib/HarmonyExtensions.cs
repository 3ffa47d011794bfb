// Stand-in for HarmonyX's Harmony.UnpatchSelf (shipped with BepInEx): hands on to Lib.Harmony's
// UnpatchAll for this instance's own id.
namespace HarmonyLib {
    public static class HarmonyExtensions {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
