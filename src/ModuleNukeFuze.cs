/*
 * Detonates a part's BDModuleNuke through that module's public parameterless Detonate method,
 * found by reflection and matched by module name. Triggers come from collisions (impact speed or a
 * laydown countdown), from OnFixedUpdate (airburst altitude while descending, and the countdown
 * itself), from overrides of the warhead base's detonation calls, and from part destruction when
 * detonateOnDestroyed is set. An arming delay restarts whenever the part changes vessel. The fuze
 * counts as released once its vessel differs from the inherited sourcevessel, and it persists that
 * flag. FireNuke rolls the inherited failure chance once, and it retries after half a second if
 * the nuke module reports that it did not go off.
 */
using System;
using System.Reflection;
using System.Text;

using HarmonyLib;
using UnityEngine;

using KSP.Localization;

using BDArmory.Control;
using BDArmory.Utils;
using BDArmory.Settings;
using BDArmory.Weapons;
using BDArmory.Weapons.Missiles;

namespace BDNukes
{
    // A fuze fitted alongside BDArmory's nuke module. It sets off the nuke itself, by impact,
    // proximity, airburst altitude or a laydown timer after touchdown, and optionally when the
    // part is destroyed while armed.
    public class ModuleNukeFuze : BDWarheadBase
    {
        /// <summary>
        /// Zero disables the airburst check; OnStart resets the slider maximum from
        /// maxAirburstAltitude.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Airburst Altitude", guiUnits = "m"),
         UI_FloatRange(minValue = 0f, maxValue = 5000f, stepIncrement = 50f, scene = UI_Scene.All, affectSymCounterparts = UI_Scene.All)]
        public float airburstAltitude = 0f;

        /// <summary>
        /// Any value above zero turns on the laydown mode through LaydownActive.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Laydown Delay", guiUnits = "s"),
         UI_FloatRange(minValue = 0f, maxValue = 120f, stepIncrement = 1f, scene = UI_Scene.All, affectSymCounterparts = UI_Scene.All)]
        public float laydownDelay = 0f;

        /// <summary>
        /// Defaults to on; OnCollisionEnter reads it in both the laydown and the plain impact
        /// branches.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Impact Fuze"),
         UI_Toggle(disabledText = "Off", enabledText = "On", scene = UI_Scene.All, affectSymCounterparts = UI_Scene.All)]
        public bool impactFuze = true;

        /// <summary>
        /// Compared with the collision's relative speed in m/s.
        /// </summary>
        [KSPField]
        public float impactFuzeSpeed = 12f;

        [KSPField]
        public bool detonateOnDestroyed = true;

        /// <summary>
        /// Becomes the maximum of the inherited detonationRange slider in both the editor and
        /// flight.
        /// </summary>
        [KSPField]
        public float maxProximityRange = 3000f;

        /// <summary>
        /// Airburst slider maximum; above 5000 m the step coarsens from 50 m to 100 m.
        /// </summary>
        [KSPField]
        public float maxAirburstAltitude = 5000f;

        /// <summary>
        /// Seconds after start, or after any change of vessel, during which the airburst, laydown
        /// and collision triggers are ignored.
        /// </summary>
        [KSPField]
        public float armingDelay = 3f;

        // Impacts harder than this while the laydown mode is active detonate immediately instead
        // of arming the laydown timer (e.g. the bomb was dropped rather than laid down).
        [KSPField]
        public float laydownMaxSpeed = 60f;

        [KSPField(guiActive = false, guiActiveEditor = false, guiName = "Laydown")]
        public string laydownStatus = "";

        /// <summary>
        /// Minus one means standing by, zero or more is the countdown; because it persists, a saved
        /// countdown resumes on load.
        /// </summary>
        [KSPField(isPersistant = true)]
        public float laydownRemaining = -1;

        /// <summary>
        /// Once set, it keeps the fuze released even if sourcevessel later becomes null.
        /// </summary>
        [KSPField(isPersistant = true)]
        public bool fuzeReleased = false;

        /// <summary>
        /// These three stay null when the part has no BDModuleNuke; FireNuke then gives up
        /// permanently.
        /// </summary>
        private PartModule nukeModule;
        private MethodInfo nukeDetonate;
        private FieldInfo nukeHasDetonated;
        private MissileBase missile;
        /// <summary>
        /// Not persisted; it ensures that a retry after a non-triggering detonation does not roll
        /// the failure chance again.
        /// </summary>
        private bool fuseRolled = false;
        /// <summary>
        /// Earliest Time.time for the next FireNuke attempt; zero at first, so the first call is
        /// never held back.
        /// </summary>
        private float retryTime;

        private bool LaydownActive => laydownDelay > 0;

        // Released once the fuze's vessel has separated from its source vessel.
        private bool Released => fuzeReleased || (vessel != null && sourcevessel != null && vessel != sourcevessel);

        private float armTime;
        private Vessel lastVessel;
        /// <summary>
        /// Latched once the part is more than 150 m above the airburst height. For example, at an
        /// airburst height of 500, 700 m sets it, and this lets an unreleased part still airburst.
        /// </summary>
        private bool wasAboveAirburst;

        public override void OnStart(StartState state)
        {
            base.OnStart(state);

            // Resolved before the first trigger so that a missing nuke shows up early; FireNuke
            // looks again if it is still null.
            FindNuke();
            missile = part.FindModuleImplementing<MissileBase>();

            // Nuke yields can exceed the fixed upstream fuze range slider maximum.
            foreach (UI_Control c in new UI_Control[] {
                Fields["detonationRange"].uiControlEditor, Fields["detonationRange"].uiControlFlight })
                if (c is UI_FloatRange range)
                {
                    // The proximity slider is raised to maxProximityRange with 10 m steps.
                    range.maxValue = maxProximityRange;
                    range.stepIncrement = 10f;
                }

            foreach (UI_Control c in new UI_Control[] {
                Fields["airburstAltitude"].uiControlEditor, Fields["airburstAltitude"].uiControlFlight })
                if (c is UI_FloatRange range)
                {
                    range.maxValue = maxAirburstAltitude;
                    range.stepIncrement = maxAirburstAltitude > 5000f ? 100f : 50f;
                }

            // The slider changes apply in the editor too; everything below is flight only.
            if (!HighLogic.LoadedSceneIsFlight) return;

            // Route destruction through OnPartDestroyed so it honours detonateOnDestroyed.
            part.OnJustAboutToBeDestroyed -= DetonateIfPossible;
            // Swaps the base class's direct destruction handler for one gated by
            // detonateOnDestroyed.
            part.OnJustAboutToBeDestroyed += OnPartDestroyed;
            armTime = Time.time + armingDelay;
            lastVessel = vessel;
        }

        protected override void WarheadSpecificSetup()
        {
        }

        protected override void WarheadSpecificUISetup()
        {
            // A negative inherited range is replaced by 500 m.
            if (detonationRange < 0) detonationRange = 500f;
        }

        public override void DetonateIfPossible()
        {
            // This and Detonate share the same guards, so every trigger path ends in FireNuke.
            if (hasDetonated || !Armed) return;
            FireNuke();
        }

        protected override void Detonate()
        {
            if (hasDetonated || !Armed) return;
            FireNuke();
        }

        private void OnPartDestroyed()
        {
            if (detonateOnDestroyed) DetonateIfPossible();
        }

        private void FindNuke()
        {
            // Cached after the first match; the search takes the first module whose name matches.
            if (nukeModule != null) return;
            foreach (PartModule pm in part.Modules)
            {
                if (pm != null && pm.moduleName == "BDModuleNuke")
                {
                    nukeModule = pm;
                    // Null if the module has no public parameterless Detonate; this counts as
                    // missing in FireNuke.
                    nukeDetonate = pm.GetType().GetMethod("Detonate", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    nukeHasDetonated = pm.GetType().GetField("hasDetonated", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    return;
                }
            }
        }

        private void FireNuke()
        {
            FindNuke();
            // Setting hasDetonated stops every trigger from retrying on a part that has nothing to
            // detonate.
            if (nukeModule == null || nukeDetonate == null)
            {
                Debug.LogWarning("[BDNukes]: " + part.partInfo?.title + " has ModuleNukeFuze but no BDModuleNuke to detonate.");
                hasDetonated = true;
                return;
            }

            if (Time.time < retryTime) return;

            // Random.value is in [0,1], so a rate of 0.1 makes about one fuze in ten a dud. A dud
            // sets hasDetonated and fuseFailed, and OnUpdate then shows "Dud".
            if (!fuseRolled)
            {
                fuseRolled = true;
                if (fuseFailureRate > 0f && UnityEngine.Random.value < fuseFailureRate)
                {
                    hasDetonated = true;
                    fuseFailed = true;
                    return;
                }
            }

            // Set before invoking, so a trigger reached during the nuke's own detonation sees it
            // as already fired. An exception leaves it set, with no retry.
            hasDetonated = true;
            try { nukeDetonate.Invoke(nukeModule, null); }
            catch (Exception e) { Debug.LogError("[BDNukes]: Nuke detonation failed: " + e); return; }

            // If the nuke exposes no bool hasDetonated, the call is assumed to have worked.
            bool triggered = true;
            if (nukeHasDetonated != null)
            {
                object fieldValue = nukeHasDetonated.GetValue(nukeModule);
                if (fieldValue is bool)
                    triggered = (bool)fieldValue;
            }

            if (!triggered)
            {
                // Re-opens the fuze, and the next trigger after half a second tries again.
                hasDetonated = false;
                retryTime = Time.time + 0.5f;
            }
        }

        /// <summary>
        /// True while the fuze still rides its carrier: for a missile, until it has fired;
        /// otherwise, while the vessel has crew or a weapon manager. Airburst is blocked in that
        /// case.
        /// </summary>
        private bool OnCarrier()
        {
            if (Released) return false;
            if (missile != null)
                return !missile.HasFired;
            return vessel.GetCrewCount() > 0 || VesselModuleRegistry.GetMissileFire(vessel, true) != null;
        }

        public override void OnFixedUpdate()
        {
            base.OnFixedUpdate();

            if (!HighLogic.LoadedSceneIsFlight || hasDetonated || !Armed || vessel == null) return;

            // Example: separating at t=100 with armingDelay 3 arms the fuze again at t=103.
            if (vessel != lastVessel)
            {
                lastVessel = vessel;
                armTime = Time.time + armingDelay;
            }

            if (!fuzeReleased && sourcevessel != null && vessel != sourcevessel)
                fuzeReleased = true;

            UpdateLaydown();
            // UpdateLaydown may already have detonated this tick.
            if (hasDetonated) return;

            // Packed (on-rails) vessels skip the altitude check.
            if (airburstAltitude <= 0f || vessel.packed) return;

            double terrainAlt = vessel.terrainAltitude;
            if (vessel.mainBody.ocean && terrainAlt < 0) terrainAlt = 0;
            // Height above terrain, or above sea level on ocean worlds where terrainAltitude is
            // negative: at altitude 800 over a sea floor at -200, this gives 800.
            double prev = vessel.altitude - terrainAlt;
            if (prev > airburstAltitude + 150f) wasAboveAirburst = true;

            // Example: with an airburst of 500, a released fuze falling at 50 m/s detonates on the
            // first tick at or below 500 m. A fuze that is rising or hovering (vertical speed of
            // -1 or more) does not.
            if ((Released || wasAboveAirburst) && Time.time > armTime && vessel.verticalSpeed < -1.0
                && prev <= airburstAltitude && !OnCarrier())
            { Detonate(); }
        }

        private void UpdateLaydown()
        {
            if (!LaydownActive)
            {
                // Clears any countdown when the delay is set back to zero.
                laydownRemaining = -1;
                return;
            }

            if (laydownRemaining < 0)
            {
                // Standing by: laydown configured, but no qualifying ground contact yet.
                if (!vessel.packed && Released && Time.time > armTime && vessel.LandedOrSplashed)
                    StartLaydown();
                return;
            }

            // Counts down by the physics step. For example, a 10 s delay at 0.02 s steps takes 500
            // ticks.
            laydownRemaining -= TimeWarp.fixedDeltaTime;
            if (laydownRemaining <= 0f)
            {
                laydownRemaining = 0f;
                Detonate();
            }
        }

        private void StartLaydown()
        {
            // Repeated touchdowns do not restart a countdown that is already running.
            if (laydownRemaining >= 0) return;
            laydownRemaining = laydownDelay;
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            if (!HighLogic.LoadedSceneIsFlight) return;

            // The laydown status line is shown only while laydown is on; the checks below run in
            // priority order.
            Fields["laydownStatus"].guiActive = LaydownActive;
            if (!LaydownActive) return;

            if (hasDetonated)
                laydownStatus = fuseFailed ? "Dud" : "Detonated";
            else if (!Armed)
                laydownStatus = "Safe";
            else if (laydownRemaining >= 0)
                laydownStatus = string.Format("Detonation in {0:0.0} s", laydownRemaining);
            else if (!Released)
                laydownStatus = "Awaiting release";
            else if (Time.time < armTime)
                laydownStatus = string.Format("Arming ({0:0.0} s)", armTime - Time.time);
            else
                laydownStatus = "Awaiting touchdown";
        }

        private void OnCollisionEnter(Collision col)
        {
            if (!HighLogic.LoadedSceneIsFlight || hasDetonated || !Armed) return;
            if (vessel == null || vessel.packed || Time.time < armTime) return;

            Part otherPart = col.collider != null ? col.collider.GetComponentInParent<Part>() : null;
            // Bumps against parts of its own vessel are ignored.
            if (otherPart != null && otherPart.vessel == vessel) return;

            float impactSpeed = col.relativeVelocity.magnitude;

            if (LaydownActive && Released)
            {
                // With laydownMaxSpeed 60 and impactFuzeSpeed 12, hitting at 80 detonates and
                // hitting at 40 starts the countdown. With the impact fuze off, hitting at 80 does
                // neither.
                if (impactFuze && impactSpeed > Mathf.Max(laydownMaxSpeed, impactFuzeSpeed))
                    Detonate();
                else if (impactSpeed <= laydownMaxSpeed)
                    StartLaydown();
                return;
            }

            // The strict less-than means that an impact of exactly impactFuzeSpeed detonates.
            if (!impactFuze || impactSpeed < impactFuzeSpeed) return;
            Detonate();
        }

        public override string GetInfo()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Nuclear Fuze");
            sb.AppendLine(string.Format("Impact fuze: >{0:0} m/s", impactFuzeSpeed));
            sb.AppendLine("Proximity fuze (toggle in flight/editor)");
            sb.AppendLine("Airburst altitude fuze");
            // The 0-120 text matches the laydown slider range.
            sb.AppendLine(string.Format("Laydown fuze: 0-120 s delay after touchdown (<{0:0} m/s)", laydownMaxSpeed));
            sb.AppendLine("Detonate action group / button");
            if (detonateOnDestroyed)
                sb.AppendLine("Detonates if destroyed while armed");
            return sb.ToString();
        }
    }
}
