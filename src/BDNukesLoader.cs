/*
 * At startup, runs a Harmony class processor over every type in this assembly, counting the
 * classes that patched something and those that threw. A failing class is logged and skipped so
 * later ones still run. One summary line follows, logged as an error when any class failed.
 */
using System;
using System.Reflection;
using BDArmory.FX;
using HarmonyLib;
using UnityEngine;

namespace BDNukes
{
    // Applies the Harmony patches in the assembly. A version mismatch mispatches
    // quietly, so each patch class is processed individually and the outcome logged
    // either way.
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class BDNukesLoader : MonoBehaviour
    {
        private void Awake()
        {
            Harmony harmony = new Harmony("BDNukes");
            int applied = 0, failed = 0;
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(BDNukesLoader).Assembly))
            {
                try
                {
                    var patched = harmony.CreateClassProcessor(type).Patch();
                    // Counts patch classes, not patched methods; a null or empty result, such as
                    // from a type with no patches, adds nothing.
                    if (patched != null && patched.Count > 0) applied++;
                }
                catch (Exception e)
                {
                    failed++;
                    Debug.LogError("[BDNukes]: Failed to apply Harmony patch " + type.Name + ": " + e);
                }
            }
            if (failed == 0)
                Debug.Log(string.Format("[BDNukes]: Harmony patches applied ({0}).", applied));
            else
                Debug.LogError(string.Format("[BDNukes]: {0} Harmony patch(es) failed, {1} applied. Is this the BDArmory version BDNukes was built for?", failed, applied));
        }
    }
}
