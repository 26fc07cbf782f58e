// Stand-in for the one member of HarmonyX, the Harmony fork that BepInEx ships, that the mod calls:
// it hands on to Lib.Harmony.
namespace HarmonyLib {
  public static class HarmonyXExtensions {
    // Removes every patch made under this instance's id.
    public static void UnpatchSelf(this Harmony harmony) {
      harmony.UnpatchAll(harmony.Id);
    }
  }
}
