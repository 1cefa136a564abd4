using BDArmory.FX;
using HarmonyLib;

namespace BDNukes
{
    /// <summary>
    /// Targets OnEnable by string. Harmony throws if it is missing, and the loader logs that.
    /// </summary>
    [HarmonyPatch(typeof(NukeFX), "OnEnable")]
    static class Patch_NukeFX_OnEnable_HideStockModel
    {
        static void Postfix(NukeFX __instance)
        {
        }
    }
}
