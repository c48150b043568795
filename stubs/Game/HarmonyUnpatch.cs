// Stand-in for the one member that the mod loader's own Harmony build adds and Lib.Harmony lacks:
// UnpatchSelf, which removes only the patches made under this instance's id.
namespace HarmonyLib
{
    public static class HarmonyUnpatch
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
