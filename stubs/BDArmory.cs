// Stand-in for the BDArmory mod: what BDNukes patches and calls, with the exact names and
// signatures Harmony and reflection bind (NukeFX, BDModuleNuke, BDWarheadBase, ModuleWeapon,
// missiles, the registries and settings). Patched methods are kept out of line so the patches
// reach every caller.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BDArmory.Extensions
{
    public static class VectorExtensions { }
}

namespace BDArmory.Settings
{
    public static class BDArmorySettings
    {
        public static float DMG_MULTIPLIER = 1f;
        public static bool DEBUG_DAMAGE;
    }
}

namespace BDArmory.Control
{
    public class MissileFire : PartModule { }
}

namespace BDArmory.Damage
{
    public class HitpointTracker : PartModule
    {
        [KSPField] public float Armour, Diffusivity, HullMassAdjust;
    }

    /// <summary>Drains electric charge from an EMP hit; the EMP event writes it.</summary>
    public class ModuleDrainEC : PartModule
    {
        public float incomingDamage;
        public bool softEMP;
    }
}

namespace BDArmory.Utils
{
    using BDArmory.Control;

    public static class GUIUtils
    {
        /// <summary>Set by the host while the pointer is over a window or part menu.</summary>
        public static bool PointerOverWindow;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CheckMouseIsOnGui() => PointerOverWindow;
    }

    public static class VesselModuleRegistry
    {
        public static HashSet<VesselType> IgnoredVesselTypes = new HashSet<VesselType> { VesselType.Debris };

        public static MissileFire GetMissileFire(Vessel vessel, bool firstNonNull = false)
        {
            foreach (Part p in vessel.parts)
            {
                MissileFire mf = p.FindModuleImplementing<MissileFire>();
                if (mf != null) return mf;
            }
            return null;
        }

        public static List<ModuleCommand> GetModuleCommands(Vessel vessel)
        {
            var list = new List<ModuleCommand>();
            foreach (Part p in vessel.parts)
            {
                ModuleCommand c = p.FindModuleImplementing<ModuleCommand>();
                if (c != null) list.Add(c);
            }
            return list;
        }
    }
}

namespace BDArmory.FX
{
    using BDArmory.Damage;

    public enum ExplosionSourceType { Other, Missile, Bullet, Rocket, BattleDamage }

    public abstract class NukeHitEvent
    {
        public float Distance { get; set; }
        public float TimeToImpact { get; set; }
        public bool IsNegativePressure { get; set; }
    }

    internal class PartNukeHitEvent : NukeHitEvent
    {
        public Part Part;
    }

    /// <summary>
    /// A nuclear blast. CreateExplosion places one (reusing a finished one) and enables it; after the
    /// delay the blast sphere's events push, then pull, the parts in range, and an EMP is applied once.
    /// </summary>
    public class NukeFX : MonoBehaviour
    {
        const float BlastSpeed = 343f;
        static readonly List<NukeFX> pool = new List<NukeFX>();

        private float lastValidAtmDensity;
        private float EMPRadius = 100f;
        float yieldKt, delay, startTime;
        bool emp, blastStarted;
        List<NukeHitEvent> events;

        /// <summary>The stock model and sound names this blast would show and play.</summary>
        public readonly List<string> StockVisuals = new List<string>();
        /// <summary>The blast events carried out so far.</summary>
        public readonly List<NukeHitEvent> Executed = new List<NukeHitEvent>();
        public float thermalRadius { get; set; }
        public Vector3 Position { get; private set; }
        public string ReportingName { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateExplosion(Vector3 position, ExplosionSourceType explosionSourceType, string sourceVesselName,
            string sourceWeaponName = "Nuke", float delay = 0f, float blastRadius = 750f, float Yield = 0.05f, float thermalShock = 0.05f,
            bool emp = true, string blastSound = "", string flashModel = "", string shockModel = "", string blastModel = "",
            string plumeModel = "", string debrisModel = "", string ModelPath = "", string soundPath = "", Part nukePart = null,
            Part hitPart = null, Vector3 sourceVelocity = default, bool bulletHitRegistered = false)
        {
            NukeFX fx = pool.Find(f => f != null && !f.gameObject.activeSelf);
            if (fx == null)
            {
                var go = new GameObject("NukeFX");
                go.SetActive(false);
                fx = go.AddComponent<NukeFX>();
                pool.Add(fx);
            }
            // No model is loaded and no sound is played here. The names are only recorded in
            // StockVisuals, and ModelPath adds an empty placeholder mesh, whereas BDArmory loads
            // and shows these models and plays the sound.
            fx.transform.position = fx.Position = position;
            fx.ReportingName = sourceWeaponName;
            fx.thermalRadius = blastRadius;
            fx.yieldKt = Yield;
            fx.delay = delay;
            fx.emp = emp;
            fx.startTime = Time.time;
            fx.blastStarted = false;
            fx.Executed.Clear();
            fx.StockVisuals.Clear();
            foreach (string s in new[] { blastSound, flashModel, shockModel, blastModel, plumeModel, debrisModel, ModelPath, soundPath })
                if (!string.IsNullOrEmpty(s)) fx.StockVisuals.Add(s);
            if (!string.IsNullOrEmpty(ModelPath) && fx.transform.Find("StockModel") == null)
            {
                var model = new GameObject("StockModel");
                model.transform.SetParent(fx.transform, false);
                model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = ModelPath };
                model.AddComponent<MeshRenderer>();
            }
            fx.gameObject.SetActive(true);
        }

        private void OnEnable()
        {
            CelestialBody body = FlightGlobals.currentMainBody;
            float density = body == null ? 0f : (float)FlightGlobals.getAtmDensity(
                FlightGlobals.getStaticPressure(Position), FlightGlobals.getExternalTemperature(Position, body), body);
            if (density > 0f) lastValidAtmDensity = density;
            EMPRadius = 1000f * Mathf.Sqrt(Mathf.Max(1f, yieldKt));
        }

        private void FixedUpdate()
        {
            float elapsed = Time.time - startTime - delay;
            if (elapsed < 0f) return;
            if (!blastStarted)
            {
                blastStarted = true;
                events = ProcessingBlastSphere();
                if (emp) CalculateEMPEvent();
            }
            foreach (NukeHitEvent e in events.ToArray())
                if (e.TimeToImpact <= elapsed)
                {
                    events.Remove(e);
                    ExecutePartBlastEvent((PartNukeHitEvent)e);
                }
            if (events.Count == 0) gameObject.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<NukeHitEvent> ProcessingBlastSphere()
        {
            var list = new List<NukeHitEvent>();
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
                foreach (Part p in v.parts)
                {
                    float d = Vector3.Distance(p.transform.position, Position);
                    if (d > thermalRadius) continue;
                    list.Add(new PartNukeHitEvent { Part = p, Distance = d, TimeToImpact = d / BlastSpeed });
                    list.Add(new PartNukeHitEvent { Part = p, Distance = d, TimeToImpact = 1.5f * d / BlastSpeed, IsNegativePressure = true });
                }
            return list;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ExecutePartBlastEvent(PartNukeHitEvent eventToExecute)
        {
            Executed.Add(eventToExecute);
            Part p = eventToExecute.Part;
            if (p == null || p.rb == null) return;
            Vector3 away = (p.transform.position - Position).normalized;
            float push = 1000f * yieldKt / Mathf.Max(1f, eventToExecute.Distance);
            p.rb.AddForce(away * (eventToExecute.IsNegativePressure ? -0.3f * push : push), ForceMode.Impulse);
        }

        // The stock rule: every loaded vessel in range takes radius / distance × 100, unshielded.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CalculateEMPEvent()
        {
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                float d = Vector3.Distance(v.CoM, Position);
                if (d > EMPRadius || v.rootPart == null) continue;
                var drain = v.rootPart.FindModuleImplementing<ModuleDrainEC>() ?? (ModuleDrainEC)v.rootPart.AddModule("ModuleDrainEC");
                drain.incomingDamage = EMPRadius / Mathf.Max(d, 1f) * 100f;
            }
        }
    }
}

namespace BDArmory.Weapons
{
    using BDArmory.FX;

    public abstract class BDWarheadBase : PartModule
    {
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Detonation Range"),
         UI_FloatRange(minValue = 0f, maxValue = 100f, stepIncrement = 1f, scene = UI_Scene.All)]
        public float detonationRange = -1f;
        [KSPField] public float fuseFailureRate;
        [KSPField(isPersistant = true)] public bool Armed = true;
        public bool hasDetonated, fuseFailed;
        public Vessel sourcevessel { get; set; }

        public override void OnStart(StartState state)
        {
            if (HighLogic.LoadedSceneIsFlight)
            {
                sourcevessel = vessel;
                part.OnJustAboutToBeDestroyed += DetonateIfPossible;
            }
            WarheadSpecificSetup();
            WarheadSpecificUISetup();
        }

        // Proximity, once off the vessel it came from: any part of another vessel, other than that one, within range.
        public override void OnFixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || hasDetonated || !Armed || detonationRange <= 0f || vessel == null || vessel == sourcevessel) return;
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == vessel || v == sourcevessel) continue;
                foreach (Part p in v.parts)
                    if (Vector3.Distance(p.transform.position, part.transform.position) <= detonationRange) { Detonate(); return; }
            }
        }

        [KSPEvent(guiActive = true, guiName = "Detonate")]
        public void DetonateEvent() { Detonate(); }

        [KSPAction("Detonate")]
        public void DetonateAction(KSPActionParam param) { Detonate(); }

        protected abstract void Detonate();
        public abstract void DetonateIfPossible();
        protected abstract void WarheadSpecificSetup();
        protected abstract void WarheadSpecificUISetup();
    }

    /// <summary>The nuclear warhead: Detonate sets off a NukeFX at the part, once, and destroys it.</summary>
    internal class BDModuleNuke : PartModule
    {
        [KSPField(isPersistant = true)] public float yield = 0.05f, thermalRadius = 750f, fluence = 0.05f;
        [KSPField] public bool isEMP;
        [KSPField] public string flashModelPath = "BDArmory/Models/explosion/nuke/nukeFlash",
            shockModelPath = "BDArmory/Models/explosion/nuke/nukeShock",
            blastModelPath = "BDArmory/Models/explosion/nuke/nukeBlast",
            plumeModelPath = "BDArmory/Models/explosion/nuke/nukePlume",
            debrisModelPath = "BDArmory/Models/explosion/nuke/nukeScatter",
            modelPath = "BDArmory/Models/explosion/nuke/nukeModel",
            blastSoundPath = "BDArmory/Models/explosion/nuke/nukeBoom";
        private bool hasDetonated;

        public void Detonate()
        {
            if (hasDetonated || part == null) return;
            hasDetonated = true;
            NukeFX.CreateExplosion(part.transform.position, ExplosionSourceType.Missile, vessel?.vesselName, part.partInfo.title, 0f,
                thermalRadius, yield, fluence, isEMP, blastSoundPath, flashModelPath, shockModelPath, blastModelPath, plumeModelPath,
                debrisModelPath, modelPath, "", part, null, vessel != null ? (Vector3)vessel.srf_velocity : Vector3.zero, false);
            part.explode();
        }
    }

    public class ModuleWeapon : PartModule
    {
        public enum WeaponStates { Disabled, PoweringUp, Enabled, PoweringDown, Locked }
        [KSPField] public double ammoCount = 10;
        [KSPField] public float roundsPerMinute = 6f;
        public bool isReloading, pointingAtSelf;
        public WeaponStates weaponState = WeaponStates.Disabled;
        public float timeSinceFired { get; private set; } = 1000f;
        private bool agHoldFiring;

        public void EnableWeapon(bool secondaryFiring = false) { weaponState = WeaponStates.Enabled; }

        // Fires while the fire hold is set and the pointer is not over a GUI, as ammo and rate allow.
        public override void OnFixedUpdate()
        {
            timeSinceFired += TimeWarp.fixedDeltaTime;
            if (weaponState != WeaponStates.Enabled || !agHoldFiring || pointingAtSelf || isReloading) return;
            if (Utils.GUIUtils.CheckMouseIsOnGui() || ammoCount < 1 || timeSinceFired < 60f / roundsPerMinute) return;
            ammoCount--;
            timeSinceFired = 0f;
            Debug.Log("[ModuleWeapon] " + part.partInfo.title + " fired a round");
        }
    }
}

namespace BDArmory.Weapons.Missiles
{
    public abstract class MissileBase : PartModule
    {
        public enum MissileStates { Idle, Drop, Boost, Cruise, PostThrust }
        [KSPField] public string shortName = "Missile";
        public bool HasFired { get; protected set; }
        public MissileStates MissileState { get; protected set; } = MissileStates.Idle;
        public bool TargetAcquired { get; set; }
        public Vector3 TargetPosition { get; set; }
    }

    /// <summary>Firing decouples it and runs boost, then cruise; thrust × Throttle pushes along the part.</summary>
    public class MissileLauncher : MissileBase
    {
        [KSPField] public float thrust = 30f, cruiseThrust = 5f, boostTime = 3f, cruiseTime = 30f;
        [KSPField] public string homingType = "agm", missileType = "missile";
        public float Throttle { get; set; } = 1f;
        float fireTime;

        [KSPEvent(guiActive = true, guiName = "Fire Missile")]
        public void FireMissile()
        {
            if (HasFired) return;
            HasFired = true;
            fireTime = Time.time;
            MissileState = MissileStates.Boost;
            part.decouple();
        }

        public override void OnFixedUpdate()
        {
            if (!HasFired) return;
            float t = Time.time - fireTime;
            MissileState = t < boostTime ? MissileStates.Boost : t < boostTime + cruiseTime ? MissileStates.Cruise : MissileStates.PostThrust;
            if (MissileState == MissileStates.PostThrust) return;
            if (homingType.ToLowerInvariant() == "agmballistic") AGMBallisticGuidance();
            part.rb.AddForce(part.transform.forward * ((MissileState == MissileStates.Boost ? thrust : cruiseThrust) * Throttle));
        }

        // Full throttle toward the target; the flight path is left to the launch attitude.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AGMBallisticGuidance() { Throttle = 1f; }
    }
}
