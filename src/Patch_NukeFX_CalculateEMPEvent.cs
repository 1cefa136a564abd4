using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BDArmory.Damage;
using BDArmory.FX;
using BDArmory.Settings;
using BDArmory.Utils;

namespace BDNukes
{
    /// <summary>
    /// Prefix on BDArmory.FX.NukeFX.CalculateEMPEvent. It replaces the EMP event. Every loaded,
    /// unpacked vessel inside the EMP radius takes radius / distance × 100 × DMG_MULTIPLIER.
    /// The armour along the straight line to its least-shielded command part is subtracted, and
    /// the remainder is written onto the root part's ModuleDrainEC.
    /// Any exception falls back to BDArmory's own event.
    /// </summary>
    [HarmonyPatch(typeof(NukeFX), "CalculateEMPEvent")]
    internal static class Patch_NukeFX_CalculateEMPEvent
    {
        static readonly AccessTools.FieldRef<NukeFX, float> EMPRadius =
            AccessTools.FieldRefAccess<NukeFX, float>("EMPRadius");

        // Layer mask for the shielding rays: layers 0 and 26.
        const int EMPLayerMask = (1 << 26) | 1;

        /// <summary>
        /// Harmony skips BDArmory's original method when this prefix returns false and runs it when
        /// it returns true, so only a throw lets the stock event run.
        /// </summary>
        private static bool Prefix(NukeFX __instance)
        {
            try
            {
                Apply(__instance);
            }
            catch (Exception e)
            {
                Debug.LogError("[BDNukes]: EMP fix failed, falling back to BDArmory: " + e);
                return true;
            }
            return false;
        }

        private static void Apply(NukeFX fx)
        {
            float radius = EMPRadius(fx);
            Vector3 origin = fx.Position;
            foreach (Vessel vessel in FlightGlobals.Vessels)
            {
                if (vessel == null || !vessel.loaded || vessel.packed || vessel.HoldPhysics) continue;
                if (VesselModuleRegistry.IgnoredVesselTypes.Contains(vessel.vesselType)) continue;
                float distance = Vector3.Distance(origin, vessel.CoM);
                if (distance > radius) continue;

                // Distance is floored at 1 m so a vessel at ground zero gets a finite value. For
                // example, radius 100 m, distance 50 m and multiplier 1 give 200, and any distance
                // up to 1 m gives 10000.
                float damage = radius / Mathf.Max(distance, 1f) * 100f * BDArmorySettings.DMG_MULTIPLIER;

                // the least-shielded command part decides the shielding
                float shielding = float.PositiveInfinity;
                List<ModuleCommand> commands = VesselModuleRegistry.GetModuleCommands(vessel);
                if (commands == null || commands.Count == 0)
                {
                    // A vessel without command modules gets no shielding and takes the full value.
                    shielding = 0f;
                }
                else
                {
                    foreach (ModuleCommand command in commands)
                    {
                        if (command == null || command.part == null) continue;
                        shielding = Mathf.Min(shielding, PathShielding(origin, command.part));
                    }
                    // Shielding stays infinite only if every command entry was null or had no
                    // part, and then it counts as unshielded.
                    if (float.IsInfinity(shielding)) shielding = 0f;
                }
                damage -= shielding;
                if (damage <= 0f) continue;

                var drain = vessel.rootPart.FindModuleImplementing<ModuleDrainEC>();
                if (drain == null)
                    drain = (ModuleDrainEC)vessel.rootPart.AddModule("ModuleDrainEC");
                // Vessels beyond the thermal radius get the soft variant.
                drain.softEMP = distance > fx.thermalRadius;
                drain.incomingDamage = damage;
                if (BDArmorySettings.DEBUG_DAMAGE)
                    Debug.Log($"[BDNukes]: EMP from {fx.ReportingName} hits {vessel.vesselName} at {distance:0} m: {damage:0.0} ({(drain.softEMP ? "soft" : "hard")})");
            }
        }

        /// <summary>
        /// Shielding along the straight line from the burst to a part: armour of the target
        /// vessel's parts with diffusivity above 15, plus four times the mass of hull-adjusted
        /// parts. Each part counts once.
        /// </summary>
        private static float PathShielding(Vector3 origin, Part target)
        {
            Vector3 toTarget = target.transform.position - origin;
            float distance = toTarget.magnitude;
            // A part at the burst point gives a zero-length direction that cannot be normalised.
            if (distance < 0.01f) return 0f;
            var ray = new Ray(origin, toTarget / distance);
            int n = Physics.RaycastNonAlloc(ray, hits, distance, EMPLayerMask);
            // A full buffer may mean hits were dropped, so the ray is cast again without a limit.
            // The larger result then becomes the buffer, and later casts use its length.
            if (n == hits.Length)
            {
                hits = Physics.RaycastAll(ray, distance, EMPLayerMask);
                n = hits.Length;
            }
            float shielding = 0f;
            // The set is shared static state, so it is cleared before and after each path.
            counted.Clear();
            for (int i = 0; i < n; ++i)
            {
                var part = hits[i].collider != null ? hits[i].collider.GetComponentInParent<Part>() : null;
                // A part with several colliders is hit more than once, and Add returns false after
                // its first hit.
                if (part == null || part.vessel != target.vessel || !counted.Add(part)) continue;
                var hpt = part.FindModuleImplementing<HitpointTracker>();
                if (hpt == null) continue;
                if (hpt.Diffusivity > 15f) shielding += hpt.Armour;
                if (hpt.HullMassAdjust > 0f) shielding += part.mass * 4f;
            }
            counted.Clear();
            return shielding;
        }

        static RaycastHit[] hits = new RaycastHit[100];
        static readonly HashSet<Part> counted = new HashSet<Part>();
    }
}
