// Stand-in for the one member of HarmonyX (the mod loader's Harmony build) that the plugin calls and
// that Lib.Harmony lacks: UnpatchSelf, which removes every patch under this instance's id.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
