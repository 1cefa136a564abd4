using System;
using BDArmory.Extensions;
using BDArmory.FX;
using HarmonyLib;
using UnityEngine;

namespace BDNukes
{
    // Routes every NukeFX.CreateExplosion in flight into the cinematic sequence and,
    // for a MIRV bus part, releases its remaining warheads around the primary blast.
    [HarmonyPatch(typeof(NukeFX), nameof(NukeFX.CreateExplosion))]
    static class Patch_NukeFX_CreateExplosion
    {
        // Set while spawning MIRV sub-warheads, so their own CreateExplosion calls
        // don't release further MIRVs.
        private static bool inMirv;

        /// <summary>
        /// The original always runs, and exceptions are caught below, so a cinematic failure never
        /// stops the stock blast. The ref strings rewrite only this call's model and sound
        /// arguments.
        /// </summary>
        static void Prefix(Vector3 position, ExplosionSourceType explosionSourceType, string sourceVesselName, string sourceWeaponName,
            float delay, float blastRadius, float Yield, float thermalShock, bool emp,
            ref string blastSound, ref string flashModel, ref string shockModel, ref string blastModel, ref string plumeModel, ref string debrisModel,
            string ModelPath, string soundPath, Part nukePart, Vector3 sourceVelocity, bool bulletHitRegistered)
        {
            try
            {
                // Outside flight, neither the MIRVs nor the cinematic run.
                if (!HighLogic.LoadedSceneIsFlight) return;
                NukeSettings cfg = NukeSettings.Current;
                // MIRV: a bus part spawns its remaining warheads at scattered footprint
                // offsets around the primary blast. Checked before the enabled check so
                // a multi-warhead bus still releases its warheads with the cinematic off.
                // The inMirv gate prevents cascades.
                if (!inMirv && cfg.mirvBus && nukePart != null)
                {
                    ModuleMIRVBus bus = nukePart.FindModuleImplementing<ModuleMIRVBus>();
                    // warheads counts the primary blast, so a value of 1 or less releases nothing
                    // extra.
                    if (bus != null && bus.warheads > 1)
                    {
                        // Set before SpawnMirv because each sub-warhead's CreateExplosion
                        // re-enters this Prefix. finally clears it even if spawning throws, so
                        // later buses still release.
                        inMirv = true;
                        // Model and sound names are passed before the blanking below. Each
                        // sub-warhead's own Prefix pass decides its visuals.
                        try { SpawnMirv(bus, position, explosionSourceType, sourceVesselName, sourceWeaponName, delay, blastRadius, Yield, thermalShock, emp,
                            blastSound, flashModel, shockModel, blastModel, plumeModel, debrisModel, ModelPath, soundPath, nukePart, sourceVelocity, bulletHitRegistered); }
                        finally { inMirv = false; }
                    }
                }
                if (!cfg.enabled) return;
                NukeCinematic.Spawn(position, Yield, delay, ModuleNukeCloudProfile.FromPart(nukePart));
                if (cfg.replaceStockVisuals)
                    blastSound = flashModel = shockModel = blastModel = plumeModel = debrisModel = "";
            }
            catch (Exception e)
            {
                Debug.LogError("[BDNukes]: Error spawning nuke cinematic: " + e);
            }
        }

        private static void SpawnMirv(ModuleMIRVBus bus, Vector3 position, ExplosionSourceType type, string vesselName, string weaponName,
            float delay, float blastRadius, float yield, float thermalShock, bool emp,
            string blastSound, string flashModel, string shockModel, string blastModel, string plumeModel, string debrisModel,
            string modelPath, string soundPath, Part nukePart, Vector3 sourceVelocity, bool bulletHitRegistered)
        {
            CelestialBody body = FlightGlobals.currentMainBody;
            if (body == null) return;
            // Scatter in lat/lon around the primary blast. Terrain altitude is
            // re-sampled at each offset point and the same relative drop above that
            // terrain is preserved, so an airburst stays an airburst and a surface
            // burst stays at the ground.
            double lat0 = body.GetLatitude(position), lon0 = body.GetLongitude(position);
            double primaryAlt = body.GetAltitude(position);
            // Example: a primary at 1200 m over 200 m terrain gives 1000 m, so a sub-warhead over
            // 500 m terrain goes off at 1500 m.
            double dropAbove = primaryAlt - GroundAlt(body, lat0, lon0);
            // Below sea level the arc radius stays at the body radius.
            double radius = body.Radius + Math.Max(0d, primaryAlt);
            // The floor keeps the longitude step finite near the poles, stretching it at most 100
            // times.
            double cosLat = Math.Max(0.01, Math.Cos(lat0 * Math.PI / 180d));
            // One fewer, because the primary blast is the first warhead.
            Vector2[] offsets = bus.FootprintOffsets(bus.warheads - 1);
            float stagger = delay;
            for (int i = 0; i < offsets.Length; ++i)
            {
                // Delays accumulate. With interval 0.6, each warhead follows the previous one by
                // 0.3 to 0.9 s. A negative interval puts them all at the primary delay.
                stagger += Mathf.Max(0f, bus.interval) * UnityEngine.Random.Range(0.5f, 1.5f);
                // Metres to degrees along the arc, e.g. 6000 m on a 600 km radius is about 0.57°.
                // Clamped short of the poles.
                double lat = Math.Max(-89.9, Math.Min(89.9, lat0 + offsets[i].y / radius * 180d / Math.PI));
                double lon = lon0 + offsets[i].x / (radius * cosLat) * 180d / Math.PI;
                double surface = GroundAlt(body, lat, lon) + dropAbove;
                Vector3 pos = body.GetWorldSurfacePosition(lat, lon, surface);
                try
                {
                    // Each warhead runs in its own try, so one failure leaves the rest of the
                    // volley intact.
                    NukeFX.CreateExplosion(pos, type, vesselName, weaponName, stagger, blastRadius, yield, thermalShock, emp,
                        blastSound, flashModel, shockModel, blastModel, plumeModel, debrisModel, modelPath, soundPath, nukePart, null, sourceVelocity, bulletHitRegistered);
                }
                catch (Exception e)
                {
                    // Numbered from 2, since the primary is warhead 1.
                    Debug.LogError("[BDNukes]: MIRV warhead " + (i + 2) + " failed: " + e);
                }
            }
            // Reports the configured spread, not the largest offset actually used.
            Debug.Log(string.Format("[BDNukes]: MIRV bus released {0} warheads over a {1:0} m footprint.",
                offsets.Length + 1, bus.spread));
        }

        private static double GroundAlt(CelestialBody body, double lat, double lon)
        {
            // Bodies without a PQS controller count as sea level.
            double alt = body.pqsController != null ? body.TerrainAltitude(lat, lon) : 0d;
            if (body.ocean && alt < 0d) alt = 0d; // altitudes are ASL; negative is underwater
            return alt;
        }
    }
}
