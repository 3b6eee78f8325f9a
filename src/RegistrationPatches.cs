/*
 * Harmony postfixes pass the game's item database to FestiveItems once it has run Awake or
 * CopyOtherDB, and the network scene once it has run Awake, so the festive gear is registered in
 * each.
 */
using HarmonyLib;

namespace UglyYuleSweaters
{
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_Patch
    {
        /// <summary>
        /// Harmony runs a postfix after the patched method returns, so registration sees the
        /// database as Awake left it.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            FestiveItems.RegisterInObjectDB(__instance);
        }
    }


    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_Patch
    {
        private static void Postfix(ObjectDB __instance)
        {
            FestiveItems.RegisterInObjectDB(__instance);
        }
    }


    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Patch
    {
        private static void Postfix(ZNetScene __instance)
        {
            FestiveItems.RegisterInZNetScene(__instance);
        }
    }
}
