using BDArmory.FX;
using HarmonyLib;
using UnityEngine;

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
            // BDArmory reuses NukeFX objects, so the stock model is shown again when the cinematic
            // doesn't replace it.
            bool hide = NukeSettings.Current.enabled && NukeSettings.Current.replaceStockVisuals;
            foreach (Renderer r in __instance.GetComponentsInChildren<Renderer>(true))
                r.enabled = !hide;
        }
    }
}
