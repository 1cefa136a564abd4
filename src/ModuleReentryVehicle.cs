using System.Text;
using UnityEngine;

namespace BDNukes
{
    /// <summary>
    /// Dresses up a warhead as a ballistic re-entry vehicle: a superheated glowing plasma sheath over
    /// the nose, a trailing wake and a glow light once it is falling fast through atmosphere, plus
    /// optional spin stabilisation after release (the usual tumble-control of re-entry vehicles).
    ///
    /// The glow is sized from the part's own geometry so it scales with whatever warhead it is fitted
    /// to, fades in with speed and air density, and is placed on the side of the part that faces the
    /// direction of travel.
    /// </summary>
    public class ModuleReentryVehicle : PartModule
    {
        /// <summary>Roll rate (deg/s) the vehicle tries to hold after it is released.</summary>
        [KSPField] public float spinRate = 0f;

        /// <summary>Surface speed above which the sheath starts to glow. Below it the effect stays off,
        /// so the glow does not show while a ship climbs through the atmosphere.</summary>
        [KSPField] public float plasmaMinSpeed = 1500f;

        /// <summary>Extra scale applied to the sheath above the part's own size.</summary>
        [KSPField] public float plasmaScale = 1f;

        // Air density at which the density contribution to the glow reaches its maximum.
        private const float FullDensity = 0.002f;

        private Vessel startVessel;
        private bool released;

        private GameObject fx;
        private ParticleSystem sheath;
        private ParticleSystem wake;
        private Light glow;

        private Bounds localBounds;
        private float bodyRadius = 0.3f;
        private float smoothedIntensity;

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            if (!HighLogic.LoadedSceneIsFlight) return;

            // The vessel at scene start is the reference for release. A part already on its own
            // vessel at that point counts as attached until its vessel changes again.
            startVessel = vessel;
            MeasurePart();
        }

        // Estimate the warhead's size from its actual mesh, in part space so it is independent of how
        // the parent is scaled or oriented.
        private void MeasurePart()
        {
            bool any = false;
            localBounds = new Bounds(Vector3.zero, Vector3.zero);

            foreach (MeshFilter filter in part.FindModelComponents<MeshFilter>())
            {
                if (filter == null || filter.sharedMesh == null) continue;
                Bounds b = filter.sharedMesh.bounds;

                // The mesh bounds are in the mesh's own space; encapsulate the eight corners of the
                // box transformed into part space rather than assuming the mesh is axis-aligned.
                Vector3 c = b.center;
                Vector3 e = b.extents;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = c + new Vector3(
                        (i & 1) == 0 ? -e.x : e.x,
                        (i & 2) == 0 ? -e.y : e.y,
                        (i & 4) == 0 ? -e.z : e.z);
                    Vector3 worldPoint = filter.transform.TransformPoint(corner);
                    Vector3 localPoint = part.transform.InverseTransformPoint(worldPoint);

                    // The first corner seeds the box. Encapsulating into the initial zero box
                    // would always pull the part origin into the bounds.
                    if (!any)
                    {
                        localBounds = new Bounds(localPoint, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        localBounds.Encapsulate(localPoint);
                    }
                }
            }

            if (!any)
            {
                // With no usable mesh, extents of 0.3 give a bodyRadius of 0.3, matching the field
                // default.
                localBounds = new Bounds(Vector3.zero, Vector3.one * 0.6f);
            }

            // Radius taken as the average of the two smaller extents, i.e. the cross section across
            // the long axis, used to size every effect.
            Vector3 size = localBounds.extents;
            float x = size.x, y = size.y, z = size.z;
            float max = Mathf.Max(x, Mathf.Max(y, z));
            float rest = x + y + z - max;
            // For example, extents (0.3, 0.3, 1.2) give rest 0.6 and a radius of 0.3. The 0.05
            // floor keeps effects visible on a flat or degenerate mesh.
            bodyRadius = Mathf.Max(0.05f, (rest / 2f));
        }

        // The axis the vehicle spins about. ModuleProceduralModel parts can stand on their Y axis
        // instead of Z, so ask the module for the real long axis rather than assuming forward.
        private Vector3 SpinAxis()
        {
            ModuleProceduralModel pp = part.FindModuleImplementing<ModuleProceduralModel>();
            if (pp != null && pp.AxisIsY) return part.transform.up;
            return part.transform.forward;
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || vessel.packed) return;

            // Treat it as released once the part no longer belongs to the vessel it started on,
            // e.g. after a decoupler fires.
            if (!released && startVessel != null && vessel != startVessel)
                released = true;

            // Released is only ever set to true, so a decoupled vehicle keeps spinning for the
            // rest of the flight. A zero spinRate turns spin off, and a part with no rigidbody
            // gets no torque.
            if (!released || spinRate == 0 || part.rb == null) return;

            // Drive the spin about the long axis towards the target rate with a torque bounded by
            // that rate, so it settles at the target rather than overshooting.
            Vector3 axis = SpinAxis();
            float target = spinRate * Mathf.Deg2Rad;
            float alreadySpinning = Vector3.Dot(part.rb.angularVelocity, axis);
            float error = target - alreadySpinning;
            // For example, 90 deg/s gives a target of 1.571 rad/s. From rest, 2 x 1.571 is clamped
            // to 1.571 rad/s², and the push becomes proportional once the error is under 0.785
            // rad/s. Abs keeps the bounds symmetric for a negative spinRate.
            float torque = Mathf.Clamp(error * 2f, -Mathf.Abs(target), Mathf.Abs(target));
            // Acceleration mode ignores mass and inertia, so the same spinRate behaves alike on
            // light and heavy warheads.
            part.rb.AddTorque(axis * torque, ForceMode.Acceleration);
        }

        // Intensity rises with speed above the threshold and with the square root of air density,
        // and is zero outside the atmosphere.
        private float Intensity()
        {
            if (vessel == null || vessel.packed || !vessel.loaded) return 0f;
            CelestialBody body = vessel.mainBody;
            if (body == null || !body.atmosphere || vessel.altitude > body.atmosphereDepth) return 0f;

            float density = (float)vessel.atmDensity;
            if (density <= 1e-7f) return 0f;

            float speed = (float)vessel.srfSpeed - plasmaMinSpeed;
            if (speed <= 0f) return 0f;

            // The ramp width is at least 500 m/s. With the default 1500 it is 900, so 1950 m/s
            // gives 0.5 and 2400 m/s or more gives full strength.
            float speedFactor = Mathf.Clamp01(speed / Mathf.Max(500f, plasmaMinSpeed * 0.6f));
            // For example, density 0.0005 gives sqrt(0.25) = 0.5. Density at or above FullDensity
            // gives 1.
            float densityFactor = Mathf.Clamp01(Mathf.Sqrt(density / FullDensity));
            return speedFactor * densityFactor;
        }

        private void LateUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;

            float target = Intensity();
            // At 2 per second, a full fade in or out takes half a second.
            float rate = Time.deltaTime * 2f;
            smoothedIntensity = Mathf.MoveTowards(smoothedIntensity, target, rate);

            // The effect is hidden rather than destroyed, so it is not rebuilt each time the glow
            // returns. It is only built once intensity first rises.
            if (smoothedIntensity <= 0.005f)
            {
                if (fx != null && fx.activeSelf) fx.SetActive(false);
                return;
            }

            if (fx == null) BuildFx();
            if (!fx.activeSelf) fx.SetActive(true);

            // Orient the effect from the direction of travel, worked out in part space so it does not
            // depend on how the part's model is oriented.
            Vector3 vel = vessel.srf_velocity;
            // The effect is already active here, so it keeps its last placement and sizing for
            // this frame.
            if (vel.sqrMagnitude < 1f) return;
            Vector3 travel = vel.normalized;

            Vector3 travelLocal = part.transform.InverseTransformDirection(travel);

            // Move the effect from the centre of the measured bounds along the direction of travel
            // until it reaches the surface of the box, so it sits on the leading face.
            Vector3 exts = localBounds.extents;
            float back = float.MaxValue;
            if (Mathf.Abs(travelLocal.x) > 1e-4f) back = Mathf.Min(back, exts.x / Mathf.Abs(travelLocal.x));
            if (Mathf.Abs(travelLocal.y) > 1e-4f) back = Mathf.Min(back, exts.y / Mathf.Abs(travelLocal.y));
            if (Mathf.Abs(travelLocal.z) > 1e-4f) back = Mathf.Min(back, exts.z / Mathf.Abs(travelLocal.z));
            // This fallback keeps the effect at the box centre instead of an infinite offset.
            if (back == float.MaxValue) back = 0f;

            Vector3 nose = part.transform.TransformPoint(localBounds.center);
            fx.transform.position = nose + travel * back;
            // The effect's forward points backwards along the path, so the wake cone emits behind
            // the vehicle.
            fx.transform.rotation = Quaternion.LookRotation(-travel);

            float i = smoothedIntensity;
            float size = bodyRadius * plasmaScale;

            var sMain = sheath.main;
            // At i = 0 the sheath is 60% of full size. For example, size 0.3 at i = 0.5 gives
            // 0.528 to 0.768.
            sMain.startSize = new ParticleSystem.MinMaxCurve(size * 2.2f * (0.6f + 0.4f * i),
                                                             size * 3.2f * (0.6f + 0.4f * i));
            var sEmit = sheath.emission;
            sEmit.rateOverTime = 120f * i;

            var wMain = wake.main;
            float speed = 90f * size * i;
            // The range is centred on speed / 0.7, ±20%, and replaces the start speed set in
            // BuildFx. For example, size 0.3 at i = 1 gives 30.9 to 46.3.
            wMain.startSpeed = new ParticleSystem.MinMaxCurve(speed / 0.7f * 0.8f, speed / 0.7f * 1.2f);
            wMain.startSize = new ParticleSystem.MinMaxCurve(size * 1.6f, size * 2.6f);
            var wEmit = wake.emission;
            wEmit.rateOverTime = 220f * i;

            glow.intensity = 2.5f * i;
            glow.range = size * 40f * (0.5f + i);
        }

        private void BuildFx()
        {
            // Init runs before NukeAssets.Glow is read for the renderers.
            NukeAssets.Init();

            // Shape radii use the size at build time only. Later plasmaScale changes reach only
            // the values LateUpdate sets.
            float size = bodyRadius * plasmaScale;

            fx = new GameObject("BDNukes_ReentryPlasma");

            // Plasma sheath around/in front of the nose.
            GameObject sheathGo = new GameObject("Sheath");
            sheathGo.transform.SetParent(fx.transform, false);
            sheath = sheathGo.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared so it is configured while idle, then started
            // by Play().
            sheath.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var sMain = sheath.main;
            sMain.loop = true;
            // Local space makes particles move with the effect, so at re-entry speed they stay
            // with the vehicle instead of being left behind.
            sMain.simulationSpace = ParticleSystemSimulationSpace.Local;
            sMain.startLifetime = new ParticleSystem.MinMaxCurve(0.08f, 0.18f);
            sMain.startSpeed = new ParticleSystem.MinMaxCurve(size * 2f, size * 6f);
            sMain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2);
            sMain.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.92f, 0.80f, 0.9f),
                new Color(1f, 0.65f, 0.30f, 0.8f));
            sMain.maxParticles = 80;

            var sShape = sheath.shape;
            sShape.shapeType = ParticleSystemShapeType.Hemisphere;
            sShape.radius = size * 0.9f;
            // The hemisphere is turned 180° about X so its dome faces local -Z, the direction of
            // travel once LateUpdate orients the effect.
            sShape.rotation = new Vector3(180f, 0f, 0f);

            var sCol = sheath.colorOverLifetime;
            sCol.enabled = true;
            sCol.color = new ParticleSystem.MinMaxGradient(
                Fade(new Color(1f, 0.95f, 0.85f), new Color(1f, 0.55f, 0.2f), 0.9f));

            var sSize = sheath.sizeOverLifetime;
            sSize.enabled = true;
            sSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.8f, 1f, 1.4f));

            var sRenderer = sheathGo.GetComponent<ParticleSystemRenderer>();
            sRenderer.sharedMaterial = NukeAssets.Glow;
            sRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            sRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            sRenderer.receiveShadows = false;

            sheath.Play();

            // Long wake trailing behind the vehicle.
            GameObject wakeGo = new GameObject("Wake");
            wakeGo.transform.SetParent(fx.transform, false);
            wake = wakeGo.AddComponent<ParticleSystem>();
            wake.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var wMain = wake.main;
            wMain.loop = true;
            wMain.simulationSpace = ParticleSystemSimulationSpace.Local;
            wMain.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.7f);
            wMain.startSpeed = size * 100f;
            wMain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2);
            wMain.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.8f, 0.55f, 0.7f),
                new Color(1f, 0.55f, 0.25f, 0.6f));
            wMain.maxParticles = 300;

            var wShape = wake.shape;
            wShape.shapeType = ParticleSystemShapeType.Cone;
            wShape.angle = 6f;
            wShape.radius = size * 0.8f;

            var wCol = wake.colorOverLifetime;
            wCol.enabled = true;
            wCol.color = new ParticleSystem.MinMaxGradient(
                Fade(new Color(1f, 0.85f, 0.6f), new Color(0.8f, 0.2f, 0.08f), 0.75f));

            var wSize = wake.sizeOverLifetime;
            wSize.enabled = true;
            wSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 3.5f));

            var wRenderer = wakeGo.GetComponent<ParticleSystemRenderer>();
            wRenderer.sharedMaterial = NukeAssets.Glow;
            wRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            wRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            wRenderer.receiveShadows = false;

            wake.Play();

            glow = fx.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.6f, 0.32f);
            glow.shadows = LightShadows.None;
            // The light starts dark; LateUpdate sets the real intensity and range in the same
            // frame.
            glow.intensity = 0f;
            glow.range = size * 20f;
        }

        private static Gradient Fade(Color hot, Color cool, float startAlpha)
        {
            Gradient g = new Gradient();
            g.SetKeys(
                new GradientColorKey[] {
                    new GradientColorKey(hot, 0f),
                    new GradientColorKey(cool, 1f)
                },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(startAlpha, 0f),
                    new GradientAlphaKey(startAlpha * 0.6f, 0.35f),
                    new GradientAlphaKey(0f, 1f)
                });
            return g;
        }

        private void OnDestroy()
        {
            // fx is created without a parent, so it would outlive the part unless destroyed here.
            if (fx != null) Destroy(fx);
        }

        public override string GetInfo()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Re-entry vehicle");
            sb.AppendLine(string.Format("Plasma sheath above {0:0} m/s in atmosphere", plasmaMinSpeed));
            if (spinRate != 0f)
                sb.AppendLine(string.Format("Spin stabilised: {0:0} deg/s after release", spinRate));
            sb.AppendLine("Use with ModuleAblator for heat shielding");
            return sb.ToString();
        }
    }
}
