/*
 * Simulates lingering fallout for one burst: an instance anchors a local north-facing frame to the
 * burst's ground point, and destroys itself when its lifetime ends, the main body changes or a
 * scene load is requested. Release turns four uniform draws into a release time, source point,
 * descent duration and ring radius, and Air turns those into a position at a later time. Both the
 * 64 frozen model puffs behind DoseRate and the visible plume particles go through Release and
 * Air, so the dose follows what is drawn. Each LateUpdate re-anchors, refreshes some ground
 * samples, then fills the plume layer before the streak layer, which reads the plume's cached
 * positions, alphas and sizes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BDNukes
{
    /// <summary>
    /// Lingering fallout after a burst. A descending, wind-drifted plume with wash-out streaks is
    /// shown. A closed-form dose rate is computed from the same release model the particles
    /// follow, plus a frozen 64-puff deposition model.
    /// </summary>
    internal class NukeFallout : MonoBehaviour
    {
        // ---- public surface -------------------------------------------------------------------

        public static readonly List<NukeFallout> Active = new List<NukeFallout>();

        /// <summary>
        /// Scales falloutDuration by (W/20)^0.15, clamped to 0.6..2.5. For example, W = 20 gives a
        /// factor of 1, W = 2000 gives about 2.0, and W = 0 is clamped up to 0.6.
        /// </summary>
        public static float Lifetime(NukeSettings s, float W)
            => s.falloutDuration * Mathf.Clamp(Mathf.Pow(W / 20f, 0.15f), 0.6f, 2.5f);

        public static int BaseParticles(NukeSettings s)
            => s.falloutCloud ? 440 : 0;

        /// <summary>
        /// Setup registers the new instance in Active, so a spawned fallout can be found for dose
        /// queries from its first frame.
        /// </summary>
        public static void Spawn(NukeAftermathParams p)
        {
            var go = new GameObject("BDNukes_Fallout");
            go.AddComponent<NukeFallout>().Setup(p);
        }

        // ---- model constants ------------------------------------------------------------------

        private const int ModelPuffs = 64;   // frozen deposition model
        private const float RefTime = 60f;   // dose decay is referenced to t = 60 s

        private NukeAftermathParams p;
        private NukeSettings s;

        private float life;          // lifetime, s
        private float relStart;      // release window (start, duration)
        private float relDur;
        private float t;             // time since the burst, this frame
        private float peakRate;      // dose rate scale at t = 60 s
        private float gzSigma;       // width of the ground-zero term
        private float depWeight;     // deposition sum → dose

        // frozen draws of the deposition model
        private float[] mR0, mR1, mR2, mR3;
        /// <summary>
        /// depPos holds each puff's settled point on the local ground plane (y = 0), depTime the
        /// time after which it counts as deposit, and depSigma its Gaussian width.
        /// </summary>
        private Vector3[] depPos; private float[] depTime, depSigma;

        // ---- rendering state ------------------------------------------------------------------

        private NukeCinematic.Layer plume;
        private NukeCinematic.Layer streaks;
        /// <summary>
        /// These per-particle caches are written by UpdatePlume and read by UpdateStreaks in the
        /// same frame; plumeA is non-zero only for airborne particles.
        /// </summary>
        private Vector3[] plumePos;
        private float[] plumeA, plumeSize, plumeGround;
        /// <summary>
        /// Round-robin index into plumeGround, advanced by UpdateGroundCache.
        /// </summary>
        private int groundCursor;
        private Vector3 sunL;        // sun direction in the local frame, normalised
        private float daylight;      // 0..1

        private void Setup(NukeAftermathParams prm)
        {
            p = prm;
            s = NukeSettings.Current;

            life = Lifetime(s, p.W);
            // Release begins 30% of the way through the rise after t0 and spans 45% of the
            // lifetime.
            relStart = p.t0 + 0.3f * p.riseTime;
            relDur = 0.45f * life;
            // W is floored at 0.01 so the quarter power never zeroes the rate. For example, W = 16
            // gives a factor of 2 before falloutK.
            peakRate = s.falloutDoseRate * Mathf.Pow(Mathf.Max(p.W, 0.01f), 0.25f) * p.falloutK;
            gzSigma = Mathf.Max(1.5f * p.R, 0.3f * p.srcR1);

            // Keep the local frame over the target.
            Anchor();

            // Frozen draws, one set per model puff.
            var rng = new System.Random(Random.Range(0, 100000));
            mR0 = new float[ModelPuffs]; mR1 = new float[ModelPuffs]; mR2 = new float[ModelPuffs]; mR3 = new float[ModelPuffs];
            depPos = new Vector3[ModelPuffs]; depTime = new float[ModelPuffs]; depSigma = new float[ModelPuffs];
            for (int i = 0; i < ModelPuffs; i++)
            {
                mR0[i] = (float)rng.NextDouble();
                mR1[i] = (float)rng.NextDouble();
                mR2[i] = (float)rng.NextDouble();
                mR3[i] = (float)rng.NextDouble();
                // Each puff's four draws are kept, so DoseRate can replay the same Release during
                // flight.
                Release(mR0[i], mR1[i], mR2[i], mR3[i], out float tau, out Vector3 src, out float fall, out float radius);
                depTime[i] = tau + fall;                                                // fully settled after this
                // Air with q = 1 at tau + fall gives the landing point; y is then zeroed so the
                // deposit map lies on the local ground plane.
                depPos[i] = Air(src, tau, tau + fall, 1f, mR1[i], mR3[i], radius);
                depPos[i].y = 0f;
                depSigma[i] = 0.5f * radius + 0.2f * p.srcR1;
            }
            // Normalise so the highest settled deposition level is 0.6.
            float depMax = 0.001f;
            // This pairwise sum costs 64 × 64 Gauss evaluations, run once. The floor of 0.001 on
            // depMax prevents a division by zero.
            for (int i = 0; i < ModelPuffs; i++)
            {
                float level = 0f;
                // The level is sampled only at the 64 landing points, so the sum between them may
                // slightly exceed 0.6.
                for (int j = 0; j < ModelPuffs; j++)
                    level += Gauss((depPos[i] - depPos[j]).sqrMagnitude, depSigma[j]);
                depMax = Mathf.Max(depMax, level);
            }
            depWeight = 0.6f / depMax;

            if (s.falloutCloud)
            {
                int seed = Random.Range(0, 100000);
                // Particle counts follow particleScale but never drop below 8. For example, a
                // particleScale of 0.5 gives 140 plume particles.
                int gen = Mathf.Max(8, Mathf.RoundToInt(280f * p.particleScale));
                plume = new NukeCinematic.Layer(transform, "FalloutPlume", NukeAssets.Smoke, gen, seed, false, 0f);
                // The seed is offset by one so the streak draws differ from the plume's.
                streaks = new NukeCinematic.Layer(transform,
                    "FalloutStreaks", NukeAssets.Mist,
                    Mathf.Max(8, Mathf.RoundToInt(160f * p.particleScale)), seed + 1, false, 7f);
                plumePos = new Vector3[gen]; plumeA = new float[gen]; plumeSize = new float[gen]; plumeGround = new float[gen];
                // NaN marks a particle whose ground has not been sampled yet; readers treat it as
                // ground height 0.
                for (int i = 0; i < gen; i++) plumeGround[i] = float.NaN;
            }

            Active.Add(this);
            // The handler added here is removed in OnDestroy, together with the Active entry,
            // whatever destroyed the object.
            GameEvents.onGameSceneLoadRequested.Add(OnSceneChange);
        }

        private void OnSceneChange(GameScenes scene)
        {
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            Active.Remove(this);
            GameEvents.onGameSceneLoadRequested.Remove(OnSceneChange);
        }

        /// <summary>
        /// Takes a squared distance: at a distance of sigma it gives e^-1 ≈ 0.37, and it falls
        /// below 0.02 at 2 sigma.
        /// </summary>
        private static float Gauss(float d2, float sigma) => Mathf.Exp(-d2 / (sigma * sigma));

        /// <summary>
        /// Smoothstep between a and b, clamped to 0..1. For example, SS(0, 12, 6) is 0.5.
        /// </summary>
        private static float SS(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        // ---- the shared release model ---------------------------------------------------------
        // Both the frozen model and the particles draw from this.

        private float Rise(float time)
            => 1f - Mathf.Exp(-Mathf.Max(0f, time - p.t0) / Mathf.Max(0.5f, p.tauRise));

        private void Release(float r0, float r1, float r2, float r3,
                             out float tau, out Vector3 src, out float stemDescent, out float ringRadius)
        {
            // Raising r0 to the power 1.4 pulls draws toward the window start: r0 = 0.5 lands 38%
            // of the way in.
            tau = relStart + relDur * Mathf.Pow(r0, 1.4f); // front-loaded over the window
            float riseFrac = Rise(tau);
            // The ring widens from srcR0 to srcR1 as the rise term goes from 0 toward 1.
            ringRadius = Mathf.Lerp(p.srcR0, p.srcR1, riseFrac);
            // The stem top climbs from hb toward srcTop with the rise, but never sits below R.
            float stemTop = Mathf.Max(p.R, p.hb + (p.srcTop - p.hb) * riseFrac);
            // The base sits 0.25 to 0.7 ring radii below the stem top, but never below 30% of it.
            float baseH = Mathf.Max(0.3f * stemTop, stemTop - ringRadius * (0.25f + 0.45f * r2));
            src = p.wind.Hi(tau) + new Vector3(0f, baseH, 0f);
            // Descent lasts 8% to 40% of the lifetime. It mixes r0 with a scrambled copy of r3,
            // since r3 alone also sets the puff's angle in Air.
            stemDescent = life * (0.08f + 0.32f * (0.35f * r0 + 0.65f * Mathf.Repeat(r3 * 7.31f, 1f)));
        }

        // Position at `time` of a puff released at tau, a q fraction of the way down.
        private Vector3 Air(Vector3 src, float tau, float time, float q, float r1, float r3, float radius)
        {
            float theta = r3 * 2f * Mathf.PI;
            // The square root of r1 spreads puffs evenly over a disc, and the disc widens by up to
            // 60% as the puff descends (q = 1).
            float spread = radius * 0.75f * Mathf.Sqrt(r1) * (1f + 0.6f * q);
            // Only the wind displacement accumulated since release moves the puff, so at time =
            // tau the drift is zero.
            Vector3 drift = p.wind.At(time, 0.5f) - p.wind.At(tau, 0.5f);
            Vector3 pos = src + drift + new Vector3(Mathf.Cos(theta) * spread, 0f, Mathf.Sin(theta) * spread);
            // Height falls linearly with q and is measured above the local ground plane, not the
            // terrain.
            pos.y = src.y * (1f - q); // descended a q fraction of the way to the ground
            return pos;
        }

        // Keep the local frame on the target's ground point, facing north.
        private void Anchor()
        {
            CelestialBody body = p.body;
            Vector3 pos = (Vector3)body.GetWorldSurfacePosition(p.lat, p.lon, p.groundAlt);
            transform.position = pos;
            Vector3 up = (pos - (Vector3)body.position).normalized;
            // North is taken from the body centre toward latitude 90.
            Vector3 north = ((Vector3)(body.GetWorldSurfacePosition(90d, 0d, 0d) - body.position)).normalized;
            Vector3 horiz = Vector3.ProjectOnPlane(north, up);
            // At a pole, up and north are nearly parallel, so world forward is projected instead
            // to keep LookRotation valid.
            if (horiz.sqrMagnitude < 1e-6f) horiz = Vector3.ProjectOnPlane(Vector3.forward, up);
            transform.rotation = Quaternion.LookRotation(horiz.normalized, up);
        }

        /// <summary>
        /// Seconds since the aftermath began; it is negative during the delay.
        /// </summary>
        private float Now => Time.time - p.spawnTime - p.delay;

        // ---- the dose model -------------------------------------------------------------------

        /// <summary>Dose rate at a world position. The height above the ground attenuates the
        /// ground-zero and deposited terms.</summary>
        public float DoseRate(Vector3 worldPos, float heightAboveGround)
        {
            // Positions on any other body read zero, as does a fallout before Setup has run.
            if (p == null || p.body != FlightGlobals.currentMainBody) return 0f;
            float time = Now;
            if (time <= 0f || time > life) return 0f;

            // The frame is re-anchored here because a query can arrive before this frame's
            // LateUpdate.
            Anchor();
            Vector3 q = transform.InverseTransformPoint(worldPos);
            Vector3 grd = new Vector3(q.x, 0f, q.z);

            // Decay follows (t/60)^-1.2, held flat for the first 20 s. At t = 20 s the factor is
            // about 3.74, at 60 s it is 1, and at 180 s it is about 0.27.
            float decay = Mathf.Pow(Mathf.Max(time, 20f) / RefTime, -1.2f);
            // The whole rate eases to zero over the last quarter of the lifetime.
            float shapeRamp = 1f - SS(0.75f * life, life, time);

            // The ground-zero term fades out between 30% and 60% of the lifetime.
            float gZone = Gauss(grd.sqrMagnitude, gzSigma) * (1f - SS(0.30f * life, 0.60f * life, time));
            float deck = 0f, rain = 0f;
            for (int i = 0; i < ModelPuffs; i++)
            {
                // A settled puff counts by ground distance alone; an airborne one uses the full
                // local 3D distance with a width of 0.6 radii.
                if (time >= depTime[i])
                    deck += Gauss((grd - depPos[i]).sqrMagnitude, depSigma[i]);
                else
                {
                    Release(mR0[i], mR1[i], mR2[i], mR3[i], out float tau, out Vector3 src, out float fall, out float radius);
                    // Puffs not yet released contribute nothing.
                    if (time < tau) continue;
                    Vector3 pos = Air(src, tau, time, Mathf.Clamp01((time - tau) / fall),
                                      mR1[i], mR3[i], radius);
                    rain += Gauss((q - pos).sqrMagnitude, 0.6f * radius);
                }
            }
            // Only the ground-zero and deposit terms are damped by height, with an e-folding of
            // 350 m; airborne rain is not.
            float total = (gZone + depWeight * deck) * Mathf.Exp(-Mathf.Max(0f, heightAboveGround) / 350f);
            return peakRate * decay * shapeRamp * (total + depWeight * rain);
        }

        // ---- per-frame ------------------------------------------------------------------------

        private void LateUpdate()
        {
            // A body change ends the fallout outright rather than pausing it.
            if (p.body == null || FlightGlobals.currentMainBody != p.body)
            {
                Destroy(gameObject);
                return;
            }
            t = Now;
            if (t > life)
            {
                Destroy(gameObject);
                return;
            }
            Anchor(); // the body rotates under us
            // Without a cloud only DoseRate is served, and before relStart no particle has been
            // released.
            if (plume == null || t < relStart) return;

            Vector3 sun = Planetarium.fetch != null && Planetarium.fetch.Sun != null
                ? ((Vector3)Planetarium.fetch.Sun.position - transform.position).normalized
                : Vector3.up;
            sunL = Quaternion.Inverse(transform.rotation) * sun;
            // Daylight reaches 1 once the sun is about 13° above the local horizon (sunL.y ≥
            // 0.233) and 0 when sunL.y ≤ -0.1.
            daylight = Mathf.Clamp01(sunL.y * 3f + 0.3f);

            UpdateGroundCache();
            UpdatePlume();
            UpdateStreaks();
        }

        // Refresh a few of the plume particles' ground samples per frame, so the terrain
        // queries are spread out.
        private void UpdateGroundCache()
        {
            int gen = plumePos.Length;
            // About one fortieth of the particles is resampled per frame, so each is refreshed
            // roughly every 40 frames. For example, 280 particles give 7 queries per frame.
            int budget = Mathf.Max(1, gen / 40);
            CelestialBody body = p.body;
            for (int k = 0; k < budget; k++)
            {
                int i = groundCursor = (groundCursor + 1) % gen;
                // Samples under last frame's plumePos, so the ground height lags particle motion
                // by up to a cycle.
                Vector3 world = transform.TransformPoint(new Vector3(plumePos[i].x, 0f, plumePos[i].z));
                double lat = body.GetLatitude(world), lon = body.GetLongitude(world);
                // Without a PQS controller, terrain is taken as altitude 0.
                double alt = body.pqsController != null ? body.TerrainAltitude(lat, lon) : 0d;
                if (body.ocean && alt < 0d) alt = 0d; // sea level
                // The result is stored as a height in the local frame, so it can be compared
                // directly with particle y.
                plumeGround[i] = transform.InverseTransformPoint(
                    (Vector3)body.GetWorldSurfacePosition(lat, lon, alt)).y;
            }
        }

        /// <summary>Plume particle layer: descending puffs, then settled deposits on the ground.</summary>
        private void UpdatePlume()
        {
            int n = plume.Begin();
            // The square root softens how strongly falloutK changes visibility compared with the
            // dose.
            float release = Mathf.Sqrt(p.falloutK);
            // All particles fade out over the final 20% of the lifetime.
            float fade = 1f - SS(0.8f * life, life, t);

            for (int i = 0; i < n; i++)
            {
                float r0 = plume.r0[i], r1 = plume.r1[i], r2 = plume.r2[i], r3 = plume.r3[i];
                Release(r0, r1, r2, r3, out float tau, out Vector3 src, out float descent, out float radius);
                float age = t - tau;
                // Unreleased particles are hidden, and their plumeA of 0 keeps streaks off them.
                if (age <= 0f) { plume.Set(i, Vector3.zero, 0f, new Color(0, 0, 0, 0), 0f); plumeA[i] = 0f; continue; }
                float cloud = Mathf.Clamp01(age / descent);
                float gnd = float.IsNaN(plumeGround[i]) ? 0f : plumeGround[i];

                Vector3 pos; float ramp, size;
                if (cloud < 1f)
                {
                    pos = Air(src, tau, t, cloud, r1, r3, radius);
                    // Airborne puffs are held at least 0.15 radii above the sampled ground.
                    pos.y = Mathf.Max(pos.y, gnd + 0.15f * radius);
                    // Airborne alpha ramps up to 0.5 over the first 12 s after release.
                    ramp = 0.5f * SS(0f, 12f, age);
                    size = radius * (0.28f + 0.2f * r2) * (1f + 0.9f * cloud);
                }
                else
                {
                    float deckAge = age - descent;
                    pos = Air(src, tau, tau + descent, 1f, r1, r3, radius)
                        + (p.wind.Low(t) - p.wind.Low(tau + descent)) * 0.4f; // the deposit follows the low wind
                    pos.y = gnd + 0.12f * radius * (1f + 0.5f * r2);
                    // Deposits fade over 90 to 210 s after landing and grow by 1/200 of their size
                    // per second.
                    ramp = 0.4f * (1f - SS(0f, 90f + 120f * r2, deckAge));
                    size = radius * (0.4f + 0.2f * r2) * (1f + deckAge / 200f);
                }
                ramp *= release * fade;

                Vector3 normal = new Vector3(0f, 1f, 0f);
                float light = Mathf.Max(0f, Vector3.Dot(normal, sunL)) * daylight;
                // Colour darkens toward plumeDark as the puff descends, and is lit by daylight
                // plus a sun term for an upward-facing normal.
                Color col = Color.Lerp(p.plumeCol, p.plumeDark, 0.3f + 0.5f * cloud) * (0.4f + 0.22f * daylight + 0.45f * light);
                col.a = Mathf.Clamp01(ramp);
                plumePos[i] = pos;
                plumeA[i] = cloud < 1f ? ramp : 0f;
                plumeSize[i] = size;
                plume.Set(i, pos, size, col, r3 * 360f);
            }
            plume.End(n);
        }

        // Wash-out streaks falling from the airborne plume particles.
        private void UpdateStreaks()
        {
            int n = streaks.Begin();
            int gen = plumePos.Length;
            Color wash = p.water ? new Color(0.55f, 0.57f, 0.6f) : Color.Lerp(p.plumeDark, new Color(0.18f, 0.16f, 0.14f), 0.6f);
            float tint = 0.45f + 0.55f * daylight;
            for (int i = 0; i < n; i++)
            {
                // Each streak is bound to one plume particle picked by r0; several streaks can
                // share a particle.
                int s = (int)(streaks.r0[i] * gen) % gen;
                float deposit = plumeA[s];
                if (deposit <= 0.01f) { streaks.Set(i, Vector3.zero, 0f, new Color(0, 0, 0, 0), 0f); continue; }
                Vector3 from = plumePos[s];
                float gnd = float.IsNaN(plumeGround[s]) ? 0f : plumeGround[s];
                float drop = from.y - gnd;
                // Each streak cycles 0..1 at 0.05 to 0.11 per second, taking 9 to 20 s per fall,
                // and r2 staggers the phase.
                float time = Mathf.Repeat(t * (0.05f + 0.06f * streaks.r1[i]) + streaks.r2[i], 1f);
                float ring = plumeSize[s] * 0.5f;
                // The streak falls from the particle down to its cached ground height and is
                // jittered across half the particle's size.
                Vector3 pos = from + new Vector3((streaks.r1[i] - 0.5f) * ring, -time * drop, (streaks.r3[i] - 0.5f) * ring);
                float size = Mathf.Max(5f, plumeSize[s] * 0.07f) * (0.6f + 0.6f * streaks.r3[i]);
                Color col = wash * tint;
                // Alpha fades in over the first 10% of a fall and out over the last 30%, scaled by
                // the source particle's alpha.
                col.a = Mathf.Clamp01(0.5f * deposit * SS(0f, 0.1f, time) * (1f - SS(0.7f, 1f, time)));
                streaks.Set(i, pos, size, col, 0f);
            }
            streaks.End(n);
        }
    }
}
