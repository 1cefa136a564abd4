/*
 * Renders one nuclear detonation as a self-contained scene object. Spawn creates a GameObject with
 * this component, and Setup derives the fireball radius, timescales and cloud profile from yield,
 * air density and burst height, then decides which of the air-cloud, high-altitude, vacuum and
 * water effects apply. Build runs BuildLayers twice: the first pass only counts particles to set
 * an automatic particle budget, and the second creates hand-driven particle layers, lights and
 * audio sources. Each LateUpdate re-anchors the object to its surface point, computes the time
 * since detonation t and calls the update step of every active layer, which places each particle
 * from closed-form time curves. The object destroys itself once t passes life, on a scene change
 * or when the main body changes; fallout and ground scars are handed off to separate aftermath
 * systems.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BDNukes
{
    /// <summary>
    /// Fields under Parameters, Scalings and the regime sections are written once by Setup and its
    /// helpers; only t, the camera and sun values and the transients below are rewritten every
    /// frame.
    /// </summary>
    internal class NukeCinematic : MonoBehaviour
    {
        // ---- Parameters ----
        private CelestialBody body;
        /// <summary>
        /// Geographic burst position, with alt measured above sea level. UpdateAnchor turns these
        /// back into a world position every frame, so the effect stays on the same surface point.
        /// </summary>
        private double lat, lon, alt;
        /// <summary>
        /// Yield. Spawn clamps it to at least 0.001, so the power-law scalings and the W/1000 and
        /// W/20 ratios stay finite and positive.
        /// </summary>
        private float W;
        /// <summary>
        /// Seconds between spawn and detonation. t stays negative until it has passed, and
        /// LateUpdate draws nothing while t is negative.
        /// </summary>
        private float delay;
        /// <summary>
        /// Time.time at Setup; LateUpdate computes t = Time.time − spawnTime − delay.
        /// </summary>
        private float spawnTime;
        private NukeSettings s;
        private NukeCloudProfile prof;
        /// <summary>
        /// LOD factor sampled once at spawn. It multiplies every scaled particle count in N and the
        /// particle scale handed to the aftermath systems.
        /// </summary>
        private float lod = 1f;
        private float budget = 1f; // auto-LOD from the planned particle count
        /// <summary>
        /// True only during the first BuildLayers pass, when Make adds to plannedBase and returns
        /// null instead of creating layers.
        /// </summary>
        private bool planning;
        private int plannedBase;
        private bool overOcean;
        /// <summary>
        /// Built at the end of Setup; its Hi and Low offsets drive cap drift and stem lean, and it
        /// is also passed to the aftermath systems.
        /// </summary>
        private NukeWind wind;
        /// <summary>
        /// Wind offset of the cap this frame, zero unless airFx. Condensation rings follow 80% of
        /// it and the stem top leans fully into it.
        /// </summary>
        private Vector3 capDrift;
        /// <summary>
        /// Per-burst phase between 0 and about 6.27 (seed % 1000 × 0.00628), so stem wobble and
        /// outline differ from burst to burst.
        /// </summary>
        private float stemPhase;
        /// <summary>
        /// Seconds since detonation, rewritten each LateUpdate; every time curve and update step
        /// reads it.
        /// </summary>
        private float t;

        // ---- Scalings ----
        private float R;        // fireball radius at detonation (fixed)
        private float Rh;       // high-altitude fireball radius
        private float c;        // sound speed
        private float tauG;     // fireball glow timescale
        private float tauGlow;  // tauG adjusted by the cloud profile
        private float riseDelta;// rise of the cap above the burst point
        private float capRadius;
        private float tauRise;
        private float riseTime;
        private float yieldTimeScale;
        /// <summary>
        /// Scale of the thermal flash; it stays 1 except for underwater bursts, where Setup lowers
        /// it with depth.
        /// </summary>
        private float flashK = 1f;

        private float t0;       // delay before the cloud starts to rise
        private float hb;       // burst height AGL
        private float groundY;  // local ground offset from the burst point
        /// <summary>
        /// Despawn time, the longest lifetime among the enabled effect systems.
        /// </summary>
        private float life;
        private float lifeAir, lifeVac, lifeHi, lifeWater;

        /// <summary>
        /// 1 for a contact burst, falling linearly to 0 at a burst height of 3R; for example hb =
        /// 1.5R gives 0.5. It weights the dust skirt and the base surge reach.
        /// </summary>
        private float groundFactor;
        private bool groundFx, stemFx, ringFx, sparksFx;

        // ---- Altitude-regime weights (smooth) ----
        // air: fireball and mushroom cloud; vac: expanding debris shell in vacuum;
        // hi: high-altitude fireball and airglow.
        private float airW, vacW, hiW;
        /// <summary>
        /// Each flag is set when its weight exceeds 0.02, so layers whose regime would contribute
        /// almost nothing are never built.
        /// </summary>
        private bool airFx, hiFx, vacFx;

        // Underwater / at-the-surface explosion (water bomb).
        private bool underwater, waterSurface, waterFx;
        /// <summary>
        /// Water depth of an underwater burst in metres (−alt), otherwise 0.
        /// </summary>
        private float depth;
        /// <summary>
        /// Depth factor from 1 at the surface down to a floor of 0.15 at depths of 10.2R or more;
        /// it shrinks the column and the base surge.
        /// </summary>
        private float depthF;
        /// <summary>
        /// Height and radius of the thrown water column, set by SetupWater.
        /// </summary>
        private float colH, colR;
        private float tauCol;
        private float tCollapse, tFall;

        // Cloud color progression
        private float capYScale; // aspect of the cap
        private float riseLow;   // fraction of riseDelta that survives a low-yield burst
        /// <summary>
        /// Cloud palette resolved once by ApplyProfile from the profile's dustiness, humidity and
        /// dust tint.
        /// </summary>
        private Color colEarly, colLate, colDark, stemLow, stemHigh, skirtDark, skirtLight, surgeCol;

        // ---- Camera/sun ----
        private Vector3 sunL;    // sun direction in local burst coords
        /// <summary>
        /// Sun elevation factor: sunL.y × 3 + 0.3 clamped to 0..1, so it is 0 when the sun's local
        /// y is −0.1 or lower, 0.3 with the sun on the horizon and 1 from about 0.23 upward.
        /// </summary>
        private float daylight;
        /// <summary>
        /// Rim-light strength this frame, largest when the camera looks toward the sun through the
        /// cloud.
        /// </summary>
        private float rimK;
        private Vector3 capPosL, camDirL;
        private float capScale;
        /// <summary>
        /// Camera distance from the burst point; 1e6 when there is no flight camera, which disables
        /// the near-camera effects.
        /// </summary>
        private float camDist;
        private float sunRotDeg;

        // ---- Aftermath ----
        private float falloutK;     // 0..1 severity; 0 = no fallout
        private float rScorch;      // scorch disk radius
        private float rOuter;       // outer radius of the ground effects
        private bool scorchFx, firesFx, groundEffects;

        // ---- Transients (computed per frame, read only by the sub-builders) ----
        private float pkT;                 // pancake progress
        private float capYS, capXZS;       // cap ellipsoid scale factors
        private float domeYS, domeXZS;     // dome ellipsoid scale factors
        private float hiLife;              // high-altitude glow lifetime

        // ---- Scene objects + FX layers ----
        private Transform cap, ground, rings;
        private Light lightFx;
        /// <summary>
        /// Every layer created in the building pass, in creation order.
        /// </summary>
        private readonly List<Layer> layers = new List<Layer>();

        /// <summary>
        /// Each layer stays null unless its regime flag enabled it during the second BuildLayers
        /// pass, and the update steps test for null before using one.
        /// </summary>
        private Layer fireCore, capSmoke, capDetail, capUpper, capGlow, flash, shock, wilson;
        private Layer skirt, surge, stem, collars, sparks;
        private Layer[] ringLayers;

        // Vacuum / high-altitude FX layers
        private Layer hiFire, airglow;            // high-altitude fireball + airglow ring
        private Layer waterColumn, waterSpray, waterSurge; // water column, spray, base surge of an underwater burst
        private Layer ringWave;                          // concentric rings from the burst point
        private Layer debrisShell;                 // glowing explosion debris (spherical shell)
        private Layer shellLimb;                   // bright limb of the shell
        private Layer fragments;                   // hot fragments flying outward
        private Layer streamers;                   // plasma follows field lines, not radial
        private Layer ionCloud;                    // heated area around detonation
        private Layer[] auroraLayers;                // artificial aurora curtains at the field-line footpoints
        private Vector3[] auroraFootL;               // footprint positions in burst-local space
        private float[] auroraArrival;               // time the debris reaches each footprint
        private float[] shellLump;                   // radial distortion of the shell
        private Vector3 fieldL;                    // local magnetic dipole direction at the burst
        private float vDebris;                     // spherical debris expansion speed
        private bool hasField;

        // ---- Audio ----
        private AudioSource crackSrc, rumbleSrc, boomSrc;
        private AudioLowPassFilter lowPass;
        private bool soundPlayed;
        private bool nearShakeDone;

        // ---- Lightning ----
        private const int ShellFilaments = 64;
        private const int BoltPool = 3;
        /// <summary>
        /// 33 = 2⁵ + 1 points, so the five halving passes in Jagged fill every interior point of a
        /// bolt exactly once.
        /// </summary>
        private const int BoltPoints = 33;
        private const int AuroraColumns = 48;
        private bool lightningFx;
        private float lightningRate;
        private float lightningStart;
        private float lightningEnd;
        private float nextStrike;
        private Layer boltGlow;
        private LineRenderer[] bolts;
        private float[] boltStart;
        private float[] boltLen;
        private float[] boltGain;
        private Vector3[] boltMid;
        private int[] boltStrokes;
        private Light boltLight;
        /// <summary>
        /// Seeded from the Build seed + 61, so strike timing and bolt shapes are repeatable for a
        /// given seed.
        /// </summary>
        private System.Random boltRng;
        /// <summary>
        /// Scratch buffer that Jagged refills for each strike; StartStrike copies it into the
        /// chosen LineRenderer.
        /// </summary>
        private readonly Vector3[] boltPts = new Vector3[BoltPoints];

        private static readonly Color Ember = new Color(1f, 0.52f, 0.16f);
        private static readonly Color DustDark = new Color(0.46f, 0.37f, 0.3f);
        private static readonly Color DustLight = new Color(0.8f, 0.77f, 0.74f);
        private static readonly Color CondWhite = new Color(0.96f, 0.96f, 0.98f);
        private static readonly Color Nox = new Color(0.62f, 0.42f, 0.32f);
        private static readonly Color RimCol = new Color(1f, 0.93f, 0.8f);
        /// <summary>
        /// Sizes of the three flash sprites as multiples of R; only the smallest, index 2, keeps
        /// full intensity after the first half second.
        /// </summary>
        private static readonly float[] FlashSizes = { 14f, 6f, 2.4f };

        /// <summary>
        /// Entry point: creates and sets up one detonation at a world position. Yield is clamped to
        /// at least 0.001 and delay to at least 0 before Setup sees them.
        /// </summary>
        public static void Spawn(Vector3 worldPos, float yield, float delay, NukeCloudProfile profile = null)
        {
            // The effect is tied to the current main body, not to a body looked up from worldPos;
            // without one, nothing is spawned.
            CelestialBody thisBody = FlightGlobals.currentMainBody;
            if (thisBody == null) return;
            // Textures are rebuilt before any layer is created, since layers take their materials
            // from NukeAssets.
            NukeAssets.RebuildTextures();
            float spawnLod = NukeFXManager.LODScale();
            GameObject go = new GameObject("BDNukes_Detonation");
            // If Setup throws, the half-built GameObject is destroyed before the exception is
            // rethrown, so no partial effect is left in the scene.
            try
            {
                var effect = go.AddComponent<NukeCinematic>();
                effect.Setup(thisBody, worldPos, Mathf.Max(yield, 0.001f), Mathf.Max(0f, delay), profile, spawnLod);
            }
            catch
            {
                UnityEngine.Object.Destroy(go);
                throw;
            }
        }

        /// <summary>
        /// Order matters here: ApplyProfile must precede the regime weights and SetupLightning,
        /// UpdateAnchor must precede SetupField, PlanAftermath must precede Build (its planning
        /// pass counts the aftermath particles) and Build must precede SpawnAftermath, which uses
        /// the budget Build derives.
        /// </summary>
        private void Setup(CelestialBody b, Vector3 pos, float yield, float detonationDelay, NukeCloudProfile request, float lodScale)
        {
            s = NukeSettings.Current;
            body = b;
            W = yield;
            delay = detonationDelay;
            spawnTime = Time.time;
            lod = lodScale;

            lat = body.GetLatitude(pos);
            lon = body.GetLongitude(pos);
            alt = body.GetAltitude(pos);
            // Burst height AGL is measured to the sea level over water and to the terrain over land.
            double terrainAlt = body.pqsController != null ? body.TerrainAltitude(lat, lon) : 0.0;
            overOcean = body.ocean && terrainAlt < 0;
            double baseAlt = overOcean ? 0.0 : terrainAlt;
            // hb is clamped at 0, so a burst below the ground or underwater counts as a contact
            // burst for the height thresholds.
            hb = Mathf.Max(0f, (float)(alt - baseAlt));
            groundY = (float)(baseAlt - alt); // local ground level relative to the burst

            // ---- Atmospheric regime ----
            // The fireball radius is fixed at detonation; the air density only slows the rise of the cloud.
            float e = 0f;
            // Density is sampled only inside the atmosphere; above it or on an airless body e
            // stays 0, which drives the regime weights toward vacuum.
            if (body.atmosphere && alt < body.atmosphereDepth)
            {
                e = (float)FlightGlobals.getAtmDensity(
                    FlightGlobals.getStaticPressure(pos),
                    FlightGlobals.getExternalTemperature(pos, null),
                    null);
            }
            // Example: e = 0.3 gives f ≈ 0.245; values below 0.0613 are held at 0.05.
            float f = Mathf.Clamp(e / 1.225f, 0.05f, 1f); // rho/rho0 — rise rate only

            // Fireball radius at detonation.
            R = 70f * Mathf.Pow(W, 0.4f) * s.sizeScale;
            // Fireball glow timescale.
            tauG = (2.5f + 2.2f * Mathf.Pow(W, 0.3f)) * s.glowTimeScale;

            // Height scale of the cloud top. Example with unit scales: W = 20 gives 20^0.26 ≈
            // 2.18, so capCap ≈ 12,640.
            float capCap = 5800f * Mathf.Pow(W, 0.26f) * s.cloudHeightScale * s.sizeScale;
            float riseToCap = Mathf.Max(capCap, hb + 3f * R);
            // The cap rises to 85% of the cloud-top height above the burst, reduced in thin air by
            // f^0.25 held between 0.4 and 1, and never less than 2R. Example: W = 20 at sea level,
            // hb = 0 gives riseDelta ≈ 10,740.
            riseDelta = Mathf.Max(2f * R, (riseToCap * 0.85f - hb) * Mathf.Clamp(Mathf.Pow(f, 0.25f), 0.4f, 1f));
            // Largest of three estimates; for W = 20 with unit scales this is 0.28 × capCap ≈
            // 3,540, well above 1.6R ≈ 371.
            capRadius = Mathf.Max(1.6f * R, 0.28f * capCap, 0.45f * capCap * Mathf.Pow(W / 1000f, 0.15f));
            // 1 up to W = 20, then a slow power law; W = 1000 gives 50^0.12 ≈ 1.60. It stretches
            // rise time, lifetimes and lightning duration.
            yieldTimeScale = Mathf.Max(1f, Mathf.Pow(W / 20f, 0.12f));
            riseTime = s.cloudRiseTime * yieldTimeScale;
            // Chosen so that Rise reaches 1 − e^−2.3 ≈ 0.90 once riseTime has elapsed after t0.
            tauRise = riseTime / 2.3f;
            // The cloud starts rising only after 40% of the glow timescale; for W = 20 with unit
            // glow scale, tauG ≈ 7.9 s, so t0 ≈ 3.2 s.
            t0 = 0.4f * tauG;
            c = s.speedOfSound;

            lifeAir = s.cloudLifetime * yieldTimeScale;
            vDebris = s.vacuumDebrisSpeed;

            // ---- Ground/air regime weights (fixed) ----
            groundFactor = Mathf.Clamp01(1f - hb / (3f * R));

            // ---- Cloud profile ----
            float tropoASL = (float)(body.atmosphere ? body.atmosphereDepth * s.tropopauseFraction : 0.0);
            // cloudTopASL uses riseDelta and capRadius before ApplyProfile adjusts them, since the
            // profile is resolved from this environment.
            var env = new NukeCloudEnv
            {
                body = body, lat = lat, lon = lon, alt = alt,
                W = W, R = R, hb = hb, groundFactor = groundFactor, overOcean = overOcean,
                cloudTopASL = (float)alt + riseDelta + 0.5f * capRadius,
                tropopauseASL = tropoASL
            };
            // ApplyProfile runs immediately, because riseDelta, capRadius and the colors all
            // depend on the resolved profile.
            prof = NukeCloudProfile.ResolveOrAuto(request, env);
            ApplyProfile(tropoASL);

            // Regime weights: cross-faded on the log of the air density around the regime thresholds.
            float hiScale = s.highAltitudeDensity * (prof.hiAltBias > 0f ? 3f : 1f);
            // Density is floored at 1e-9 before the log, so zero density outside the atmosphere
            // gives lg = −9 instead of negative infinity.
            float lg = Mathf.Log10(Mathf.Max(e, 1e-9f));
            float lAir = Mathf.Log10(hiScale);
            float lVac = Mathf.Log10(Mathf.Min(s.vacuumLookDensity, hiScale));
            float fw = s.regimeBlend;
            // Weights cross-fade over ±regimeBlend decades around each threshold. vacW is scaled
            // by (1 − airW) and hiW takes the remainder, so the three always sum to 1. Example: if
            // e is ten times hiScale and regimeBlend is 0.5, airW = 1 and both others are 0.
            airW = SS(lAir - fw, lAir + fw, lg);
            vacW = (1f - SS(lVac - fw, lVac + fw, lg)) * (1f - airW);
            hiW = Mathf.Clamp01(1f - airW - vacW);
            airFx = airW > 0.02f;
            hiFx = hiW > 0.02f;
            vacFx = vacW > 0.02f;

            // ---- Water detonation ----
            // Below the sea level there is no air cloud; a water column, spray and base surge are built instead.
            underwater = s.waterBursts && overOcean && alt < 0.0;
            waterSurface = s.waterBursts && overOcean && !underwater && alt < R; // water surface burst
            waterFx = underwater || waterSurface;
            depth = underwater ? (float)(-alt) : 0f;
            if (underwater)
            {
                airFx = false;       // no air cloud
                // airW is forced to 1 even though the air cloud is off, so FadeOut, the shock and
                // the light curves still run at full weight for the water effects.
                airW = 1f; hiW = 0f; vacW = 0f; hiFx = false; vacFx = false;
                // Example: depth = 2R gives a depth fraction of 0.5, so flashK = lerp(0.5, 0.06,
                // 0.5) = 0.28; at 4R or deeper it bottoms out at 0.06.
                flashK = Mathf.Lerp(0.5f, 0.06f, Mathf.Clamp01(depth / (4f * R)));
                SetupWater();
            }
            else if (waterSurface)
            {
                // A surface burst keeps the air cloud and adds ring waves; lifeWater covers their
                // span here, whereas SetupWater sets it for underwater bursts.
                lifeWater = 150f * yieldTimeScale;
            }

            // Height thresholds in units of R: dust skirt and surge below 3R, stem below 6R,
            // ejecta sparks below 1.5R. Condensation rings also need f > 0.2 and a profile that is
            // not low-yield.
            groundFx = airFx && hb < 3f * R;
            stemFx = airFx && hb < 6f * R;
            ringFx = airFx && s.condensationRings && f > 0.2f && prof.lowYield < 0.01f;
            sparksFx = airFx && hb < 1.5f * R;
            // Runs after ApplyProfile and the regime flags, since it reads the profile humidity,
            // airFx and airW.
            SetupLightning();

            // Fireball expansion at high altitude.
            Rh = R * Mathf.Clamp(0.8f * Mathf.Pow(1.225f / Mathf.Max(e, 0.0001f), 1f / 3f), 1f, 8f);
            // Example: W = 20 gives 20^0.15 ≈ 1.57, so hiLife ≈ 71 s times glowScale; the
            // high-altitude system lives 15 s longer.
            hiLife = (40f + 20f * Mathf.Pow(W, 0.15f)) * prof.glowScale;
            lifeHi = hiLife + 15f;

            // ---- Sub-effect anchors ----
            UpdateAnchor(); // must precede SetupField, which uses the anchor's orientation
            // Default vacuum lifetime; SetupField raises it to 60 s when aurora footpoints are
            // found.
            lifeVac = 25f;
            if (vacFx || hiFx) SetupField(pos);

            // Each enabled system contributes its lifetime, and the high-altitude one also counts
            // lifeVac when aurora footpoints exist, since those curtains fade on the vacuum
            // timeline.
            life = Mathf.Max(Mathf.Max(airFx ? lifeAir : 0f, vacFx ? lifeVac : 0f), Mathf.Max(hiFx ? Mathf.Max(lifeHi, auroraFootL != null ? lifeVac : 0f) : 0f, waterFx ? lifeWater : 0f)); // the longest system determines despawn time

            int wSeed = UnityEngine.Random.Range(0, 100000);
            // The wind span covers both the visual lifetime and the fallout lifetime plus 60 s,
            // because the fallout keeps the same wind after this object is gone.
            wind = new NukeWind(NukeFXManager.Instance.WindHeading, s.windSpeed, s.windShear, wSeed, Mathf.Max(life, NukeFallout.Lifetime(s, W) + 60f));
            PlanAftermath();
            Build();
            SpawnAftermath();
            NukeFXManager.Instance.Register(this);
            // Unsubscribed in OnDestroy, which also unregisters the effect from the manager.
            GameEvents.onGameSceneLoadRequested.Add(OnSceneChange);
        }

        // Decides which aftermath the detonation leaves on the ground: radioactive fallout and/or the
        // scorch mark + fires, and the extents of both.
        private void PlanAftermath()
        {
            // Fallout needs an atmosphere and either an air cloud or an underwater burst;
            // otherwise falloutK stays 0.
            bool dusty = (airFx || underwater) && body.atmosphere;
            float aboveHb = 1f - SS(0.6f * R, 3.5f * R, hb);                // a surface burst throws the most dust
            // Example: hb = 0, dustiness 0.5, stem present gives 1 × (0.55 + 0.225) + 0.03 =
            // 0.805.
            falloutK = dusty ? aboveHb * (0.55f + 0.45f * prof.dustiness) + (stemFx ? 0.03f : 0f) : 0f;
            // Values below 0.02 are dropped, and so is all fallout when both the fallout cloud and
            // fallout radiation settings are off.
            if (falloutK < 0.02f || (!s.falloutCloud && !s.falloutRadiation)) falloutK = 0f;

            // Scorch radius shrinks from 1.8R for a contact burst to 1.1R at hb ≥ 1.2R; hb = 0.6R
            // gives 1.45R.
            rScorch = R * Mathf.Lerp(1.8f, 1.1f, Mathf.Clamp01(hb / (1.2f * R)));
            // Example with unit size scale: W = 20 gives 292.5 × 2.71 ≈ 794, larger than 3R ≈ 696.
            rOuter = Mathf.Max(3f * R, 292.5f * Mathf.Pow(W, 1f / 3f) * s.sizeScale);
            scorchFx = s.scorchMarks && !overOcean && hb < 1.2f * R;
            // Fires need land, an air cloud, an oxygen atmosphere and a burst below 8R; scorch
            // marks need land and a burst below 1.2R.
            firesFx = s.lingeringFires && !overOcean && airFx && body.atmosphereContainsOxygen && hb < 8f * R;
            groundEffects = scorchFx || firesFx;
        }

        // Hands the planned fallout and ground effects to the shared aftermath systems, anchored to this
        // burst point so the residue stays after the fireball has despawned.
        private void SpawnAftermath()
        {
            // Nothing is handed off when neither fallout nor ground effects were planned.
            if (falloutK <= 0f && !groundEffects) return;

            // alt + groundY equals the base altitude from Setup: terrain over land, sea level over
            // ocean.
            double groundAlt = alt + groundY; // the surface the residue settles on

            // particleScale includes the auto-LOD budget, so the aftermath shares the particle
            // reduction applied to the layers here.
            NukeAftermathParams p = new NukeAftermathParams
            {
                body = body, lat = lat, lon = lon, groundAlt = groundAlt,
                W = W, R = R, hb = hb, yieldTimeScale = yieldTimeScale, spawnTime = spawnTime, delay = delay,
                wind = wind,
                particleScale = s.particleDensity * lod * budget,
                falloutK = falloutK,
                water = prof.water || underwater,
                plumeCol = underwater ? CondWhite * 0.85f : Color.Lerp(colLate, colDark, 0.35f),
                plumeDark = underwater ? new Color(0.62f, 0.64f, 0.68f) : colDark,
                dustTint = prof.dustTint,
                scorch = scorchFx, fires = firesFx, afterglow = scorchFx && s.groundAfterglow,
                rScorch = rScorch, rOuter = rOuter
            };
            // The source column the fallout is released from.
            if (underwater)
            {
                // For an underwater burst the fallout source is the water column: no start delay,
                // the column timescale, and a rise lasting through collapse and fall, from half
                // the column height.
                p.t0 = 0f;
                p.tauRise = tauCol;
                p.riseTime = tCollapse + tFall;
                p.srcTop = colH * 0.5f;
                p.srcR0 = colR;
                p.srcR1 = colR * 3f;
            }
            else
            {
                // For an air burst the fallout source follows the rising cloud, from fireball
                // radius R at the base to the cap radius at hb + riseDelta.
                p.t0 = t0;
                p.tauRise = tauRise;
                p.riseTime = riseTime;
                p.srcTop = hb + riseDelta;
                p.srcR0 = R;
                p.srcR1 = capRadius;
            }

            if (falloutK > 0f) NukeFallout.Spawn(p);
            if (groundEffects) NukeGroundEffects.Spawn(p);
        }

        // Applies the cloud profile to the cloud dynamics and colors.
        private void ApplyProfile(float tropoASL)
        {
            // 0 at W ≤ 1000 and 1 at W ≥ 50,000, cross-fading the glow scaling between small and
            // large yields.
            float blend = SS(1000f, 50000f, W);

            // At W ≤ 1000 the glow timescale is tauG × glowScale; at W ≥ 50,000 it is tauG ×
            // √glowScale × 0.45.
            tauGlow = tauG * Mathf.Lerp(prof.glowScale, Mathf.Sqrt(prof.glowScale), blend) * Mathf.Lerp(1f, 0.45f, blend);
            capRadius *= prof.capSpread;
            // Normalised so that a profile aspect of 0.5 gives scale 1.
            capYScale = prof.capAspect / 0.5f;
            // Low-yield profiles rise less.
            riseLow = Mathf.Lerp(1f, 0.45f, prof.lowYield);
            // A full low-yield profile keeps 45% of the rise, never below 1.5R.
            riseDelta = Mathf.Max(1.5f * R, riseDelta * riseLow);
            float tropoAGL = tropoASL - (float)alt;
            // Pancaking only acts when the tropopause lies more than 2.5R above the burst; the
            // rise is then blended toward the tropopause height by the pancake amount.
            if (prof.pancake > 0f && tropoAGL > 2.5f * R)
            {
                float cap = Mathf.Min(riseDelta, tropoAGL);
                riseDelta = Mathf.Lerp(riseDelta, cap, prof.pancake);
            }

            // Colors from dustiness and humidity.
            float d = prof.dustiness, h = prof.humidity;
            // wet is humidity only where dust is absent, so a dusty cloud stays tinted even in
            // humid air.
            Color dust = prof.dustTint;
            float wet = h * (1f - d);
            // Early cloud: NOx brown-red toward the dust tint, then toward condensation white by
            // up to 55% of wetness.
            colEarly = Color.Lerp(Nox, dust * 1.05f, d);
            colEarly = Color.Lerp(colEarly, CondWhite * 0.92f, 0.55f * wet);
            Color dustA = Color.Lerp(DustLight, Clamp(dust * 1.25f), d);
            // Late cloud fades from condensation white toward dusty tones; example: dustiness 1,
            // humidity 0 gives lerp weight 1, the full dusty color.
            colLate = Color.Lerp(CondWhite, dustA, Mathf.Clamp01(0.35f + 0.65f * d - 0.45f * h));
            colDark = Color.Lerp(Color.Lerp(DustDark, dust * 0.7f, d), new Color(0.66f, 0.67f, 0.71f), wet);
            stemLow = Color.Lerp(Color.Lerp(DustDark, dust * 0.7f, d), CondWhite * 0.86f, wet);
            stemHigh = Color.Lerp(Color.Lerp(DustLight, Clamp(dust * 1.15f), d), CondWhite, 0.6f * wet);

            // Water profiles use white and grey skirt and surge colors in place of the dust tones.
            if (prof.water)
            {
                skirtDark = new Color(0.78f, 0.8f, 0.84f);
                skirtLight = CondWhite;
                surgeCol = CondWhite * 0.95f;
            }
            else
            {
                skirtDark = Color.Lerp(DustDark, dust * 0.8f, d);
                skirtLight = Color.Lerp(DustLight, Clamp(dust * 1.2f), d);
                surgeCol = Color.Lerp(DustLight * 0.85f, dust, 0.6f * d);
            }
        }

        /// <summary>
        /// Clamps RGB to 0..1 and forces alpha to 1; used on dust tints that were brightened above
        /// 1.
        /// </summary>
        private static Color Clamp(Color c) { return new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), 1f); }

        // ---------------- Water bursts ----------------
        private void SetupWater()
        {
            // Deeper bursts throw a lower and narrower column.
            depthF = Mathf.Clamp(1f - depth / (12f * R), 0.15f, 1f);
            // Example: depth = 6R gives depthF = 0.5, so colR = 1.1R and colH = 3.75R.
            colR = R * (0.9f + 0.4f * depthF);
            colH = R * 7.5f * depthF;
            // Column rise timescale grows with √colH; colH = 870 gives about 0.9 + 0.12 × 29.5 ≈
            // 4.4 s.
            tauCol = 0.9f + 0.12f * Mathf.Sqrt(colH);
            // Collapse time, then free fall.
            tCollapse = 3.2f * tauCol;
            // Fall time √(2 colH / 4.9); colH = 870 gives about 18.8 s.
            tFall = Mathf.Sqrt(2f * colH / 4.9f);
            // At least 120 s, or collapse plus fall plus 100 s, stretched by the yield time scale.
            lifeWater = Mathf.Max(120f, tCollapse + tFall + 100f) * yieldTimeScale; // long enough for the base surge
        }

        // Scene change → destroy.
        private void OnSceneChange(GameScenes scene)
        {
            // Destroying the GameObject triggers OnDestroy, which removes this handler again.
            UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// Runs on every kind of destruction: scene change, body change, end of life or a failed
        /// Setup.
        /// </summary>
        private void OnDestroy()
        {
            GameEvents.onGameSceneLoadRequested.Remove(OnSceneChange);
            var fx = NukeFXManager.Existing; if (fx != null) fx.Unregister(this);
        }

        /// <summary>
        /// Scaled particle count, at least 1. Example: 320 base at density 1, lod 0.5 and budget 1
        /// gives 160.
        /// </summary>
        private int N(int baseCount)
        {
            return Mathf.Max(1, Mathf.RoundToInt(baseCount * s.particleDensity * lod * budget));
        }

        /// <summary>
        /// Creates one layer, or in the planning pass only adds its base count. Unscaled layers
        /// (scaled = false) keep baseCount exactly and are not counted toward the budget.
        /// </summary>
        private Layer Make(Transform parent, string name, Material mat, int baseCount, int seed, bool hierarchyScale, bool scaled = true)
        {
            // First pass: just account for the particle budget; no layers built yet (their GameObjects
            // would otherwise leak if we discarded them before the real pass).
            if (planning)
            {
                if (scaled) plannedBase += baseCount;
                return null;
            }
            // Unscaled counts matter where code indexes fixed slots: the three flash sizes and one
            // sprite per bolt.
            int n = scaled ? N(baseCount) : baseCount;
            return Add(new Layer(parent, name, mat, n, seed, hierarchyScale));
        }

        /// <summary>
        /// Creates the anchors, the particle layers in two passes, lightning, the point light and
        /// the audio sources.
        /// </summary>
        private void Build()
        {
            cap = Child("Cap", transform);
            ground = Child("Ground", transform);
            // Ground-anchored layers work in coordinates whose origin lies on the surface below
            // the burst.
            ground.localPosition = new Vector3(0f, groundY, 0f);
            rings = Child("Rings", transform);

            int seed = UnityEngine.Random.Range(0, 100000);
            // The same seed also seeds every layer, the shell lumpiness and the lightning RNG.
            stemPhase = (seed % 1000) * 0.00628f;

            // Pass 1: count the base particles that will actually be built, without spawning anything;
            // derive the auto-LOD factor from that count.
            planning = true;
            // Aftermath particles count toward the budget too, so the total of layers and
            // aftermath stays under maxParticles.
            plannedBase = (falloutK > 0f ? NukeFallout.BaseParticles(s) : 0)
                        + (groundEffects ? NukeGroundEffects.BaseParticles(firesFx) : 0);
            BuildLayers(seed);
            float plannedCount = plannedBase * s.particleDensity * lod;
            // Example: 5,000 planned particles at density 1, lod 1 and maxParticles 4,000 gives
            // budget 0.8; N then scales each layer to 80%.
            budget = plannedCount > s.maxParticles ? s.maxParticles / plannedCount : 1f;

            // Pass 2: build for real at the throttled density.
            planning = false;
            // The second pass sees planning = false and the new budget, and recreates the layer
            // references that the first pass left null.
            BuildLayers(seed);

            // Runs after the layers, since it only adds LineRenderers and a light and depends on
            // lightningFx from Setup.
            BuildLightning(seed);

            GameObject lightGo = new GameObject("NukeLight");
            lightGo.transform.SetParent(transform, false);
            lightFx = lightGo.AddComponent<Light>();
            lightFx.type = LightType.Point;
            lightFx.color = new Color(1f, 0.85f, 0.65f);
            // Range is 80R clamped to 3,000..80,000; UpdateLight recomputes it each frame.
            lightFx.range = Mathf.Clamp(80f * R, 3000f, 80000f);
            lightFx.intensity = 0f;
            // Intensity starts at 0 so the light is dark during the delay; UpdateLight drives it
            // once t ≥ 0.
            lightFx.shadows = s.lightShadows ? LightShadows.Soft : LightShadows.None;

            GameObject audioGo = new GameObject("NukeAudio");
            audioGo.transform.SetParent(transform, false);
            // Each clip may be null; UpdateAudioAndShake checks the clip before playing.
            crackSrc = MakeSource(audioGo, NukeAssets.Crack);
            rumbleSrc = MakeSource(audioGo, NukeAssets.Rumble);
            boomSrc = MakeSource(audioGo, NukeAssets.StockBoom);
            lowPass = audioGo.AddComponent<AudioLowPassFilter>();
            // Starts wide open; the audio step lowers the cutoff with distance when the blast is
            // heard.
            lowPass.cutoffFrequency = 22000f;
        }

        /// <summary>
        /// Builds every layer the regime flags enable; the order and seed offsets fix each layer's
        /// random streams.
        /// </summary>
        private void BuildLayers(int seed)
        {
            // Three unscaled sprites, always built and not counted in the budget.
            flash = Make(transform, "Flash", NukeAssets.Glow, 3, seed + 1, false, false);

            if (vacFx)
            {
                debrisShell = Make(transform, "DebrisShell", NukeAssets.Glow, 320, seed + 2, false);
                shellLimb = Make(transform, "ShellLimb", NukeAssets.Ring, 1, seed + 3, false, false);
                fragments = Make(transform, "Fragments", NukeAssets.Glow, 110, seed + 4, false);
                ionCloud = Make(transform, "IonCloud", NukeAssets.Glow, 70, seed + 5, false);
            }

            // Low-order lumpiness of the debris shell, stretched along the magnetic field.
            if (debrisShell != null)
            {
                // Seeded from the Build seed, so the lumps match between runs with the same seed.
                var rng = new System.Random(seed);
                Vector3 RandDir()
                {
                    return new Vector3((float)rng.NextDouble() * 2f - 1f,
                                       (float)rng.NextDouble() * 2f - 1f,
                                       (float)rng.NextDouble() * 2f - 1f).normalized;
                }
                Vector3 k1 = RandDir(), k2 = RandDir(), k3 = RandDir(); // low-order lumpiness directions
                // One radius factor per shell particle. Particles sharing a filament share its
                // lump from the direction term but differ by ±6% from r0.
                shellLump = new float[debrisShell.r0.Length];
                for (int i = 0; i < shellLump.Length; i++)
                {
                    // Uses the filament direction, i % ShellFilaments, so the lumps follow the 64
                    // filaments and not the per-particle jitter.
                    Vector3 dir = debrisShell.SphereDir(i % ShellFilaments);
                    float lump = 0.16f * Vector3.Dot(dir, k1)
                               + 0.14f * (Vector3.Dot(dir, k2) * Vector3.Dot(dir, k2) - 0.33f)
                               + 0.10f * Mathf.Sin(5f * Vector3.Dot(dir, k3));
                    float field = hasField ? 0.3f * Mathf.Abs(Vector3.Dot(dir, fieldL)) : 0f;
                    // Dipole, quadrupole-like and ripple terms plus up to 30% along the field
                    // line; the factor is floored at 0.5 so the shell never collapses inward.
                    shellLump[i] = Mathf.Max(0.5f, 1f + lump + field + (debrisShell.r0[i] - 0.5f) * 0.12f);
                }
            }

            // Streamers need a field direction from SetupField and the magnetic streamers setting.
            if ((vacFx || hiFx) && hasField && s.magneticStreamers)
                streamers = Make(transform, "FieldStreamers", NukeAssets.Glow, vacFx ? 420 : 300, seed + 6, false);

            if (auroraFootL != null)
            {
                // One curtain layer per footpoint; in the planning pass the array is filled with
                // nulls and rebuilt in the second pass.
                auroraLayers = new Layer[auroraFootL.Length];
                for (int i = 0; i < auroraFootL.Length; i++)
                    auroraLayers[i] = Make(transform, "Aurora" + i, NukeAssets.Glow, vacFx ? 560 : 380, seed + 40 + i, false);
            }

            if (hiFx)
            {
                hiFire = Make(transform, "HighAltitudeFireball", NukeAssets.Glow, 240, seed + 7, false);
                airglow = Make(transform, "AirglowRing", NukeAssets.Glow, 200, seed + 8, false);
            }

            if (airFx)
            {
                // Without a stacked top, the detail layer gets 900 puffs in place of 700 and the
                // upper dome is skipped.
                bool hasStack = prof.stack > 0.05f; // profiles without a stacked top skip the upper layer
                // The coarse smoke gets more puffs when the fine detail layer is off.
                capSmoke = Make(cap, "CapSmoke", NukeAssets.Smoke, s.capDetail ? 320 : 480, seed + 10, true);
                if (s.capDetail)
                    capDetail = Make(cap, "CapDetail", NukeAssets.Smoke, hasStack ? 700 : 900, seed + 15, true);
                if (hasStack)
                    capUpper = Make(cap, "CapUpper", NukeAssets.Smoke, 300, seed + 16, true);
                capGlow = Make(cap, "CapGlow", NukeAssets.Glow, 110, seed + 11, true);
                fireCore = Make(cap, "Fireball", NukeAssets.Glow, 45, seed + 12, true);

                if (ringFx)
                {
                    // Three condensation rings, alternating rotation direction in UpdateRing.
                    int rings3 = 3;
                    ringLayers = new Layer[rings3];
                    for (int k = 0; k < rings3; k++)
                        ringLayers[k] = Make(rings, "CondensationRing" + k, NukeAssets.Mist, 220, seed + 20 + k, false);
                }

                if (groundFx)
                {
                    skirt = Make(ground, "DustSkirt", NukeAssets.Smoke, 320, seed + 30, false);
                    surge = Make(ground, "BaseSurge", NukeAssets.Smoke, 280, seed + 31, false);
                }
                if (stemFx)
                {
                    stem = Make(ground, "Stem", NukeAssets.Smoke, 420, seed + 32, false);
                    if (prof.stemCollars > 0)
                        collars = Make(ground, "StemCollars", NukeAssets.Mist, prof.stemCollars * ShellFilaments, seed + 34, false);
                }

                if (sparksFx) sparks = Make(transform, "Ejecta", NukeAssets.Glow, 70, seed + 33, false);
            }

            // The shock ring and Wilson cloud appear for air bursts and underwater bursts, always
            // for the latter.
            if (airFx || underwater)
            {
                shock = Make(transform, "ShockFront", NukeAssets.Ring, 1, seed + 13, false, false);
                if (s.wilsonCloud || underwater)
                    wilson = Make(transform, "WilsonCloud", NukeAssets.Mist, 220, seed + 14, false);
            }

            if (underwater)
            {
                waterColumn = Make(ground, "WaterColumn", NukeAssets.Smoke, 520, seed + 50, false);
                waterSpray = Make(ground, "WaterSpray", NukeAssets.Smoke, 300, seed + 51, false);
                waterSurge = Make(ground, "WaterBaseSurge", NukeAssets.Smoke, 380, seed + 52, false);
            }
            if (waterFx)
                ringWave = Make(ground, "RingWaves", NukeAssets.Mist, 240, seed + 53, false);

            if (lightningFx)
                boltGlow = Make(transform, "LightningGlow", NukeAssets.Glow, BoltPool, seed + 60, false, false);
        }

        /// <summary>
        /// Creates an empty child keeping local coordinates (SetParent with worldPositionStays
        /// false).
        /// </summary>
        private static Transform Child(string name, Transform parent)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.transform;
        }

        private Layer Add(Layer l)
        {
            layers.Add(l);
            return l;
        }

        /// <summary>
        /// spatialBlend 0 makes the sources 2D, so loudness comes from the volume the audio step
        /// computes from distance rather than from positional attenuation.
        /// </summary>
        private static AudioSource MakeSource(GameObject go, AudioClip clip)
        {
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.playOnAwake = false;
            src.spatialBlend = 0f;
            src.dopplerLevel = 0f;
            src.priority = 0;
            src.loop = false;
            return src;
        }

        // ---------------- Time curves ----------------

        // Smoothstep from a to b; a step at b when the range is empty.
        private static float SS(float a, float b, float x)
        {
            // Reversed or equal bounds give a hard step at b. Example: SS(0, 10, 5) = 0.5 and
            // SS(0, 10, 2.5) ≈ 0.156.
            if (b <= a) return x >= b ? 1f : 0f;
            float k = Mathf.Clamp01((x - a) / (b - a));
            return k * k * (3f - 2f * k);
        }

        /// <summary>
        /// 0 until t0, then approaches 1 exponentially with timescale tauRise.
        /// </summary>
        private float Rise(float time)
        {
            return 1f - Mathf.Exp(-Mathf.Max(0f, time - t0) / tauRise);
        }

        private float CapHeight(float time)
        {
            return riseDelta * Rise(time);
        }

        /// <summary>
        /// Grows from R to capRadius with Rise, then spreads a further 12% per riseTime after
        /// riseTime has elapsed.
        /// </summary>
        private float CapScale(float time)
        {
            float grow = 1f + (capRadius / R - 1f) * Rise(time);
            float spread = 1f + 0.12f * Mathf.Max(0f, time - riseTime) / riseTime;
            return R * grow * spread;
        }

        /// <summary>
        /// Exponential decay with tauGlow; 1 at t ≤ 0.
        /// </summary>
        private float Glow(float time)
        {
            return Mathf.Exp(-Mathf.Max(0f, time) / tauGlow);
        }

        /// <summary>
        /// Starts at the fireball radius and grows at the sound speed c; the skirt, surge, rings
        /// and audio all key off this front.
        /// </summary>
        private float ShockRadius(float time)
        {
            return R + c * Mathf.Max(0f, time);
        }

        // Thermal flash: a fast spike plus a slower residual; sharper and shorter in vacuum.
        private float FlashIntensity(float time)
        {
            // At t = 0 this is 1.3 in air and 1.15 in vacuum; in air it falls to about 0.63 after
            // 0.12 s. Blended by vacW, then scaled by flashK.
            if (time < 0f) return 0f;
            float inAir = Mathf.Exp(-time / 0.12f) + 0.3f * Mathf.Exp(-time / 0.9f);
            float inVac = Mathf.Exp(-time / 0.05f) + 0.15f * Mathf.Exp(-time / 0.6f);
            return flashK * Mathf.Lerp(inAir, inVac, vacW);
        }

        /// <summary>
        /// Each fade is the regime weight times a smoothstep out over the system's last seconds;
        /// FadeWater has no weight because water bursts set their own flags.
        /// </summary>
        private float FadeOut { get { return airW * (1f - SS(lifeAir - 45f, lifeAir, t)); } }
        private float FadeVac { get { return vacW * (1f - SS(lifeVac - 8f, lifeVac, t)); } }
        private float FadeHi { get { return hiW * (1f - SS(lifeHi - 10f, lifeHi, t)); } }
        private float FadeWater { get { return 1f - SS(lifeWater - 30f, lifeWater, t); } }

        /// <summary>
        /// Debris starts at 0.3R and expands at the constant debris speed.
        /// </summary>
        private float ShellRadius(float time)
        {
            return R * 0.3f + vDebris * Mathf.Max(0f, time);
        }

        // Blend from the initial fireball sphere to the rolling cap torus.
        private float Morph { get { return SS(0.15f * tauG, 2f * tauG + 4f, t); } }

        /// <summary>
        /// Rises toward 4Rh with a 25 s time constant.
        /// </summary>
        private float HiRise(float time)
        {
            return Rh * 4f * (1f - Mathf.Exp(-Mathf.Max(0f, time) / 25f));
        }

        /// <summary>
        /// Grows from 1 toward 1.8 with a 15 s time constant.
        /// </summary>
        private float HiGrow(float time)
        {
            return 1f + 0.8f * (1f - Mathf.Exp(-Mathf.Max(0f, time) / 15f));
        }

        /// <summary>
        /// Decay timescale is 45% of hiLife.
        /// </summary>
        private float HiGlow(float time)
        {
            return Mathf.Exp(-Mathf.Max(0f, time) / (0.45f * hiLife));
        }

        /// <summary>
        /// Rises toward colH with timescale tauCol.
        /// </summary>
        private float ColTop(float time)
        {
            return colH * (1f - Mathf.Exp(-Mathf.Max(0f, time) / tauCol));
        }

        /// <summary>
        /// 0 until tCollapse, then 0 to 1 across the fall time.
        /// </summary>
        private float Collapse(float time)
        {
            return SS(tCollapse, tCollapse + tFall, time);
        }

        // ---------------- Per-frame animation ----------------
        private void LateUpdate()
        {
            // The stored lat/lon only make sense on the body they were measured on, so any change
            // of main body ends the effect.
            if (body == null || FlightGlobals.currentMainBody != body)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            // Anchored even during the delay, so the object is in place when t turns positive.
            UpdateAnchor();
            t = Time.time - spawnTime - delay;
            // While t < 0 no layer calls Begin, and layer renderers stay disabled until then.
            if (t < 0f) return;
            if (t > life)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            // Without a sun the light comes from straight overhead in world space.
            Vector3 sunDir = Planetarium.fetch != null && Planetarium.fetch.Sun != null
                ? ((Vector3)Planetarium.fetch.Sun.position - transform.position).normalized
                : Vector3.up;
            // Sun direction in burst-local coordinates, where y is the local up.
            sunL = Quaternion.Inverse(transform.rotation) * sunDir;
            daylight = Mathf.Clamp01(sunL.y * 3f + 0.3f);

            capDrift = airFx ? wind.Hi(t) : Vector3.zero;
            // The cap anchor follows the active regime: risen and drifted cloud, rising
            // high-altitude fireball, the water surface above an underwater burst, or the burst
            // point.
            if (airFx) capPosL = new Vector3(0f, CapHeight(t), 0f) + capDrift;
            else if (hiFx) capPosL = new Vector3(0f, HiRise(t), 0f);
            else if (underwater) capPosL = new Vector3(0f, groundY, 0f);
            else capPosL = Vector3.zero;
            capScale = airFx ? CapScale(t) : hiFx ? Rh * HiGrow(t) : R;
            cap.localPosition = capPosL;
            // Cap layers use hierarchy scaling, so their positions and sizes are in unit-cap
            // coordinates multiplied by capScale.
            cap.localScale = Vector3.one * capScale;

            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            if (cam != null)
            {
                Vector3 toCam = cam.transform.position - transform.position;
                camDist = toCam.magnitude;
                // Camera direction in burst-local space; the distance is floored at 1 to avoid
                // dividing by zero.
                camDirL = Quaternion.Inverse(transform.rotation) * (toCam / Mathf.Max(1f, camDist));
                // Screen-space sun angle, so the puff textures are lit from the sun's side.
                float sx = Vector3.Dot(sunDir, cam.transform.right);
                float sy = Vector3.Dot(sunDir, cam.transform.up);
                // Angle of the sun on screen from the camera's up axis, so puff textures are
                // rotated to face the sun; the sign setting flips it for the texture orientation.
                sunRotDeg = Mathf.Atan2(sx, sy) * Mathf.Rad2Deg * s.billowRotationSign;
            }
            else
            {
                camDist = 1e6f;
                camDirL = Vector3.up;
            }
            // Rim light grows as (−camDir·sun)^1.5, strongest when the camera faces the sun
            // through the cloud, and is zero at night.
            rimK = prof.rimLight * daylight * Mathf.Pow(Mathf.Max(0f, -Vector3.Dot(camDirL, sunL)), 1.5f);

            // The light and flash run for every regime; the layer steps after them are gated by
            // their flags and null checks.
            UpdateLight();
            UpdateFlash();
            if (vacFx)
            {
                UpdateDebrisShell();
                UpdateFragments();
                UpdateIonCloud();
            }
            if (streamers != null) UpdateStreamers();
            if (auroraLayers != null)
                for (int i = 0; i < auroraLayers.Length; i++) UpdateAurora(i);
            if (hiFx)
            {
                UpdateHiFireball();
                UpdateAirglow();
            }
            if (airFx)
            {
                // Must run before the cap layers, since it writes pkT and the cap and dome scales
                // they read.
                UpdateCapShape();
                UpdateFireball();
                UpdateCapSmoke();
                if (capDetail != null) UpdateCapDetail();
                if (capUpper != null) UpdateCapUpper();
                UpdateCapGlow();
                if (ringLayers != null)
                    for (int k = 0; k < ringLayers.Length; k++) UpdateRing(k);
                if (skirt != null) UpdateSkirt();
                if (surge != null) UpdateSurge();
                if (stem != null) UpdateStem();
                if (collars != null) UpdateCollars();
                if (sparks != null) UpdateSparks();
                if (lightningFx) UpdateLightning();
            }
            if (shock != null) UpdateShock();
            if (wilson != null) UpdateWilson();
            if (waterColumn != null)
            {
                UpdateWaterColumn();
                UpdateWaterSpray();
                UpdateWaterSurge();
            }
            if (ringWave != null) UpdateRingWaves();
            UpdateAudioAndShake(cam);
        }

        // World position + orientation (up = local outward normal, forward = north).
        private void UpdateAnchor()
        {
            // Up is the outward radial direction; forward is the body's north axis projected onto
            // the local horizontal plane.
            Vector3 pos = body.GetWorldSurfacePosition(lat, lon, alt);
            transform.position = pos;
            Vector3 up = (pos - (Vector3)body.position).normalized;
            Vector3 north = Vector3.ProjectOnPlane(NorthAxis(), up);
            // At the poles north projects to nearly zero, so world forward is used instead to keep
            // LookRotation valid.
            if (north.sqrMagnitude < 1e-6f) north = Vector3.ProjectOnPlane(Vector3.forward, up);
            transform.rotation = Quaternion.LookRotation(north.normalized, up);
        }

        private Vector3 NorthAxis()
        {
            // Direction from the body center to the surface point at latitude 90, used as the spin
            // and dipole axis.
            return (body.GetWorldSurfacePosition(90.0, 0.0, 0.0) - body.position).normalized;
        }

        // Magnetic dipole field direction at a world position: B ∝ 3(m·r̂)r̂ − m; the field-line direction is B̂.
        private Vector3 DipoleField(Vector3 worldPos)
        {
            // Dipole with moment along the north axis. At the equator m·r̂ = 0, so the field
            // points along −m; at the north pole it points along +m.
            Vector3 m = NorthAxis();
            Vector3 rh = (worldPos - (Vector3)body.position).normalized;
            Vector3 Bx = 3f * Vector3.Dot(m, rh) * rh - m;
            return Bx.normalized;
        }

        // Artificial aurora: trace the dipole field line both ways from the burst down to the footpoint
        // altitude; the aurora lights up there once the debris has travelled along the field line.
        private void SetupField(Vector3 burstWorld)
        {
            // Every body except the sun counts as magnetised here.
            hasField = body != Planetarium.fetch?.Sun; // the Sun has no field here
            if (!hasField) return;
            // Direction taken at the burst and kept for the effect's whole life.
            fieldL = Quaternion.Inverse(transform.rotation) * DipoleField(burstWorld); // constant for the effect
            double depthMax = body.atmosphereDepth * (vacFx ? 0.4 : 0.25);
            // Aurora needs the setting, an atmosphere and a burst above 40% (vacuum) or 25%
            // (high-altitude) of the atmosphere depth.
            if (!s.artificialAurora || !body.atmosphere || alt < depthMax) return;
            var foot = new List<Vector3>();
            var arrival = new List<float>();
            // Footpoint altitude: 75% of the atmosphere depth, or lower for bursts under 0.9 of
            // that height.
            double target = Math.Min(body.atmosphereDepth * 0.75, alt * 0.9); // footpoint altitude
            // Step length at least 500 m, or 1% of the burst altitude; 4,000 steps bound each
            // trace.
            float step = Mathf.Max(500f, (float)alt * 0.01f);
            for (int sign = -1; sign <= 1; sign += 2)
            {
                Vector3 p = burstWorld;
                float arc = 0f;
                // Euler integration along the normalized field, once in each direction; the
                // accumulated arc length feeds the arrival time.
                for (int i = 0; i < 4000; i++)
                {
                    p += DipoleField(p) * (sign * step);
                    arc += step;
                    double a = body.GetAltitude(p);
                    if (a < target)
                    {
                        foot.Add(Quaternion.Inverse(transform.rotation) * (p - burstWorld));
                        arrival.Add(arc);
                        break;
                    }
                    // Traces that climb above four times the burst altitude are dropped, leaving
                    // fewer than two footpoints.
                    if (a > alt * 4.0) break; // the field line leads away from the planet
                }
            }
            if (foot.Count == 0) return;
            auroraFootL = foot.ToArray();
            auroraArrival = new float[arrival.Count];
            for (int i = 0; i < arrival.Count; i++)
                auroraArrival[i] = arrival[i] / (StreamerSpeed * 3f) + 0.5f;
            // Raising lifeVac also extends life in Setup, since a burst with footpoints counts
            // lifeVac.
            lifeVac = 60f; // the aurora outlasts the shell
        }

        // Speed of the plasma along field lines, between the high-altitude and vacuum regimes.
        private float StreamerSpeed
        {
            get
            {
                // Full debris speed in vacuum, 20% of it in the pure high-altitude regime; the
                // denominator floor avoids division by zero when both weights are 0.
                float denom = Mathf.Max(0.001f, vacW + hiW);
                return vDebris * Mathf.Lerp(0.2f, 1f, vacW / denom);
            }
        }

        // ---------------- Shading ----------------

        // Ambient + sunlight + fire glow + rim light.
        private Color Shade(Color baseCol, Vector3 nL, float fire, Vector3 toFireL)
        {
            // Ambient runs 0.42 at night to 0.64 in daylight; sunlit faces add up to 0.55. Fire
            // glow adds Ember light, stronger on faces toward the fire.
            float ndotl = Mathf.Max(0f, Vector3.Dot(nL, sunL)) * daylight;
            float ambient = 0.42f + 0.22f * daylight;
            Color col = baseCol * (ambient + 0.55f * ndotl);
            if (fire > 0f)
                col += Ember * (fire * (0.35f + 0.65f * Mathf.Max(0f, Vector3.Dot(nL, toFireL))));
            if (rimK > 0.001f)
            {
                // Rim term peaks where the surface is edge-on to the camera, with a cubic falloff.
                float ndv = 1f - Mathf.Abs(Vector3.Dot(nL, camDirL));
                col += RimCol * (rimK * ndv * ndv * ndv);
            }
            col.a = 1f;
            return col;
        }

        private static Color WithAlpha(Color c, float a)
        {
            // Alpha is clamped to 0..1, while RGB may stay above 1.
            c.a = Mathf.Clamp01(a);
            return c;
        }

        // Per-puff tone that varies from warm cream through neutral to cool blue-gray.
        private static Color PuffTone(float rand)
        {
            // Luminance 0.84 to 1.14 and a hue shift of about ±2% red and ±2.5% blue, from two
            // repeats of the same random value.
            float lum = Mathf.Repeat(rand * 13.71f, 1f);
            float g = 0.84f + 0.3f * lum;
            float h = Mathf.Repeat(rand * 29.3f, 1f) - 0.5f;
            return new Color(g * (1f + 0.04f * h), g, g * (1f - 0.05f * h), 1f);
        }

        // Per-puff texture angle around the screen-space sun angle.
        private float Billow(float rand) { return sunRotDeg + (rand - 0.5f) * 50f; }

        // Fireball color: white-hot core, cooling to a dark cherry-red with age.
        private static Color FireballColor(float x)
        {
            // x is age over the glow timescale: white below 0.05, then yellow, orange, and dark
            // red reached at x = 1.7.
            if (x < 0.05f) return new Color(1f, 1f, 1f);
            if (x < 0.25f) return Color.Lerp(new Color(1f, 0.98f, 0.92f), new Color(1f, 0.88f, 0.55f), (x - 0.05f) / 0.2f);
            if (x < 0.7f) return Color.Lerp(new Color(1f, 0.88f, 0.55f), new Color(1f, 0.55f, 0.18f), (x - 0.25f) / 0.45f);
            return Color.Lerp(new Color(1f, 0.55f, 0.18f), new Color(0.75f, 0.16f, 0.04f), Mathf.Clamp01((x - 0.7f) / 1.0f));
        }

        // Plasma color of the vacuum debris: white, blue, violet, then red.
        private static Color PlasmaColor(float x)
        {
            // x is shell age, 0..1: white, pale blue by 0.08, violet by 0.35, pink-red by 0.7,
            // dark red at 1.
            if (x < 0.08f) return Color.Lerp(Color.white, new Color(0.75f, 0.85f, 1f), x / 0.08f);
            if (x < 0.35f) return Color.Lerp(new Color(0.75f, 0.85f, 1f), new Color(0.72f, 0.45f, 1f), (x - 0.08f) / 0.27f);
            if (x < 0.7f) return Color.Lerp(new Color(0.72f, 0.45f, 1f), new Color(1f, 0.3f, 0.45f), (x - 0.35f) / 0.35f);
            return Color.Lerp(new Color(1f, 0.3f, 0.45f), new Color(0.8f, 0.12f, 0.08f), Mathf.Clamp01((x - 0.7f) / 0.3f));
        }

        // ---------------- Update steps ----------------
        private void UpdateLight()
        {
            // Combines the flash with each regime's glow into one point light; color and range
            // follow whichever regimes are active.
            float flash = FlashIntensity(t);
            // Fades everything out over the last 8 s of life.
            float fadeAll = 1f - SS(life - 8f, life, t);
            // Flash is brighter in vacuum: up to 12 against 8 in air.
            float intensity = Mathf.Lerp(8f, 12f, vacW) * flash * fadeAll;
            Color col = Color.Lerp(new Color(1f, 0.6f, 0.3f), new Color(1f, 0.95f, 0.88f), Mathf.Clamp01(flash));
            float range = Mathf.Clamp(80f * R, 3000f, 80000f);
            if (airFx) intensity += 3.5f * Glow(t) * FadeOut;
            if (underwater) intensity += 2f * flashK * Mathf.Exp(-t / 1.5f); // glow of the bubble under the water
            if (hiFx)
            {
                float hiGlow = HiGlow(t) * FadeHi;
                intensity += 3f * hiGlow;
                // The high-altitude fireball tints the light red once the flash has faded.
                col = Color.Lerp(col, new Color(1f, 0.35f, 0.25f), hiW * (1f - Mathf.Clamp01(flash)));
                range = Mathf.Max(range, Mathf.Clamp(30f * Rh, 3000f, 150000f));
            }
            if (vacFx)
            {
                float sLife = ShellLife;
                float f = Mathf.Clamp01(t / sLife);
                intensity += 2f * Mathf.Pow(1f - f, 2f) * FadeVac;
                col = Color.Lerp(col, Color.Lerp(PlasmaColor(f), new Color(0.85f, 0.9f, 1f), Mathf.Clamp01(flash)), vacW);
                // Range follows the debris shell, three times its radius, capped at 200,000.
                range = Mathf.Max(range, Mathf.Clamp(ShellRadius(t) * 3f, 3000f, 200000f));
            }
            lightFx.intensity = intensity;
            lightFx.color = col;
            lightFx.range = range;
            // The light follows the cap, or the water surface for underwater bursts.
            lightFx.transform.localPosition = capPosL;
        }

        private void UpdateFlash()
        {
            // Three stacked glow sprites; the two larger ones fade between 0.5 s and 2 s, the
            // smallest tracks the flash curve alone.
            int n = flash.Begin();
            float intensity = FlashIntensity(t);
            // Sprites are larger in vacuum (up to ×3) and at high altitude (up to ×2), and shrink
            // to 30% between 0.3 s and 1.5 s.
            float scale = (1f + 2f * vacW + hiW) * Mathf.Lerp(1f, 0.3f, SS(0.3f, 1.5f, t));
            for (int i = 0; i < n; i++)
            {
                float a = Mathf.Clamp01(intensity * (i == 2 ? 1f : 0.7f * (1f - SS(0.5f, 2f, t))));
                flash.Set(i, capPosL, R * FlashSizes[i % 3] * scale, new Color(0.92f, 0.95f, 1f, a), 0f);
            }
            flash.End(n);
        }

        // ---------------- Cloud dynamics ----------------

        // Pancake flattening of the cap as the cloud spreads at its ceiling.
        private void UpdateCapShape()
        {
            // Pancake progress rises between 0.25 and 1.1 rise times, scaled by the profile's
            // pancake amount.
            pkT = prof.pancake * SS(0.25f * riseTime, 1.1f * riseTime, t);
            capYS = Mathf.Lerp(capYScale, 0.5f, pkT);
            // Horizontal spread keeps growing after riseTime up to 1.8 × pancakeStrength at four
            // rise times.
            capXZS = 1f + pkT * s.pancakeStrength * (1f + 0.8f * SS(riseTime, 4f * riseTime, t));
            domeYS = Mathf.Lerp(capYScale, 0.9f, pkT);
            domeXZS = Mathf.Lerp(1f, 0.75f, pkT);
        }

        // Cap torus point; the ring tightens and the tube widens as the cap flattens.
        private Vector3 CapTorus(float phi, float theta, float ring, float tube)
        {
            // At full pancake the ring shrinks to 62% and the tube widens by 90%.
            float ringP = Mathf.Lerp(ring, ring * 0.62f, pkT);
            float tubeP = tube * (1f + 0.9f * pkT);
            float rr = ringP + tubeP * Mathf.Cos(theta);
            // The height term uses the unwidened tube, so pancaking spreads the torus sideways but
            // keeps it thin.
            return new Vector3(rr * Mathf.Cos(phi), tube * Mathf.Sin(theta) * 0.85f, rr * Mathf.Sin(phi));
        }

        // Scales a unit-cap point into the cap (or dome) ellipsoid; the cap's outer rim droops as an overhang.
        private Vector3 CapShape(Vector3 p, bool dome)
        {
            if (!dome)
            {
                // Only outer points (radius 0.7..1.25) near or below mid-height droop, by up to
                // 35% of the overhang.
                float rxz = Mathf.Sqrt(p.x * p.x + p.z * p.z);
                p.y -= prof.overhang * 0.35f * SS(0.7f, 1.25f, rxz) * (1f - SS(-0.3f, 0.25f, p.y));
            }
            float ys = dome ? domeYS : capYS;
            float xzs = dome ? domeXZS : capXZS;
            return new Vector3(p.x * xzs, p.y * ys, p.z * xzs);
        }

        private float CapPuffScale(bool dome)
        {
            float ys = dome ? domeYS : capYS;
            float xzs = dome ? domeXZS : capXZS;
            // Example: xzs = 2, ys = 0.5 gives √2 ≈ 1.41, blended 80% to 1.33 times billowScale.
            return prof.billowScale * Mathf.Lerp(1f, Mathf.Sqrt(xzs * Mathf.Max(1f, ys)), 0.8f);
        }

        private Color CapColor(float tint)
        {
            // Cloud ages from early to late color between 0.5 and 2 rise times, then whitens when
            // pancaked unless dusty.
            Color aged = Color.Lerp(colEarly, colLate, SS(0.5f * riseTime, 2f * riseTime, t));
            Color flat = Color.Lerp(aged, CondWhite, 0.6f * pkT * (1f - prof.dustiness));
            return Color.Lerp(flat, Color.white, tint);
        }

        // The fireball particles morph from a sphere into the cap torus.
        private void UpdateFireball()
        {
            int n = fireCore.Begin();
            // Glow age; FireballColor and the amplitude use it.
            float xr = t / tauGlow;
            float growth = 1f - Mathf.Exp(-t / 0.15f);
            float morph = Morph;
            Color cBase = FireballColor(xr);
            // A 30% overshoot in the first half second, then decay once age exceeds 0.35.
            float amp = (t < 0.5f ? 1.3f : 1f) * Mathf.Exp(-Mathf.Max(0f, xr - 0.35f) / 0.85f) * FadeOut;
            for (int i = 0; i < n; i++)
            {
                // Initial ball fills radius 0.55 with √r0 spreading particles through its volume;
                // growth reaches full size within about 0.5 s.
                Vector3 sphere = fireCore.SphereDir(i) * (0.55f * Mathf.Sqrt(fireCore.r0[i])) * growth;
                Vector3 target = CapShape(
                    CapTorus(fireCore.r1[i] * 2f * Mathf.PI, fireCore.r2[i] * 2f * Mathf.PI - 0.5f * t * prof.rollSpeed,
                             0.75f, 0.18f), false);
                // Lerps each particle from the ball to its torus slot as Morph goes 0→1.
                Vector3 pL = Vector3.Lerp(sphere, target, morph);
                float scaleI = (0.9f + 0.6f * fireCore.r3[i]) * Mathf.Max(0.05f, growth) * (1f - 0.35f * morph) * (1f + 0.5f * pkT);
                float fade = amp * (0.55f + 0.45f * fireCore.r3[i]);
                fireCore.Set(i, pL, scaleI, WithAlpha(cBase, fade), fireCore.r3[i] * 360f + t * 8f);
            }
            fireCore.End(n);
        }

        private void UpdateCapSmoke()
        {
            int n = capSmoke.Begin();
            float morph = Morph;
            // Fire glow from inside the cap, softened by the 0.55 power so it lasts longer.
            float gK = Mathf.Pow(Glow(t), 0.55f);
            // Smoke fades in between 0.2 and 0.9 glow timescales, hiding it behind the early
            // fireball.
            float on = SS(0.2f * tauG, 0.9f * tauG, t) * FadeOut;
            // Roll angle saturates with the rise and then keeps turning slowly.
            float roll = (0.55f * tauRise * (1f - Mathf.Exp(-t / tauRise)) + 0.03f * t) * prof.rollSpeed;
            float turb = prof.turbulence;
            Color cBase = CapColor(0f);
            float puffOerS = CapPuffScale(false), puffOerH = CapPuffScale(true);
            for (int i = 0; i < n; i++)
            {
                float pr0 = capSmoke.r0[i], pr1 = capSmoke.r1[i], pr2 = capSmoke.r2[i], pr3 = capSmoke.r3[i];
                // About 32% of puffs form the crown torus riding on top; the rest form the main
                // rolling ring.
                bool high = pr3 < 0.32f;
                float phiP = pr1 * 2f * Mathf.PI + 0.02f * t * (pr0 - 0.5f);
                float thetaP = pr2 * 2f * Mathf.PI - roll * (0.7f + 0.6f * pr0);
                float ringP = high ? 0.32f : 0.78f;
                float tubeP = (high ? 0.38f : 0.44f) * (0.55f + 0.45f * Mathf.Sqrt(pr0));
                Vector3 sphereP = capSmoke.SphereDir(i) * (0.78f + 0.22f * pr0);
                Vector3 capP = high ? TorusPoint(phiP, thetaP, ringP, tubeP) : CapTorus(phiP, thetaP, ringP, tubeP);
                // Abs keeps crown points in the upper half, lifted by 0.12.
                if (high) capP.y = Mathf.Abs(capP.y) + 0.12f;      // crown rides atop the cap
                capP = CapShape(capP, high);
                Vector3 swirl = new Vector3(
                    Mathf.Sin(t * 0.6f + pr0 * 40f),
                    Mathf.Sin(t * 0.5f + pr1 * 40f),
                    Mathf.Sin(t * 0.55f + pr2 * 40f)) * (0.03f * turb);
                Vector3 pL = Vector3.Lerp(sphereP, capP, morph) + swirl;
                // Shading normal points away from the torus core the puff belongs to
                // (the sphere center before the morph).
                Vector3 cen = Vector3.Lerp(Vector3.zero, new Vector3(ringP * capXZS * Mathf.Cos(phiP), 0f,
                                                                      ringP * capXZS * Mathf.Sin(phiP)), morph);
                // Normals fall back to up when a puff sits on its torus core.
                Vector3 shN = (pL - cen).sqrMagnitude > 1e-6f ? (pL - cen).normalized : Vector3.up;
                // Puffs near the core get more glow, up to 1.5 times at the center.
                float cavity = 1f - Mathf.Clamp01((pL - cen).magnitude / 0.6f);
                float fU = gK * (0.7f + 0.8f * cavity) + 0.25f * gK * Mathf.Max(0f, -shN.y);
                Color cL = Shade(Color.Lerp(cBase, colDark, 0.35f * Mathf.Max(0f, -shN.y)) * PuffTone(pr3), shN, fU, -shN);
                // rare larger puffs
                float dark = 0.42f + 0.3f * pr0 + 0.45f * Mathf.Pow(Mathf.Repeat(pr1 * 5.37f, 1f), 5f);
                // Puffs grow 35% during the morph and take the cap's flattening scale.
                float sz = dark * (1f + 0.35f * morph) * Mathf.Lerp(1f, high ? puffOerH : puffOerS, morph);
                capSmoke.Set(i, pL, sz, WithAlpha(cL, 0.85f * on), Billow(pr3));
            }
            capSmoke.End(n);
        }

        // Point on a slightly flattened torus.
        private static Vector3 TorusPoint(float phi, float theta, float ring, float tube)
        {
            float rr = ring + tube * Mathf.Cos(theta);
            return new Vector3((rr) * Mathf.Cos(phi), tube * Mathf.Sin(theta) * 0.85f, (rr) * Mathf.Sin(phi));
        }

        // Fine billows drawn over the cap smoke, on the same rolling torus.
        private void UpdateCapDetail()
        {
            int n = capDetail.Begin();
            float morph = Morph;
            float gK = Mathf.Pow(Glow(t), 0.55f);
            float on = SS(0.15f * tauG, 0.8f * tauG, t) * FadeOut;
            float roll = (0.8f * tauRise * (1f - Mathf.Exp(-t / tauRise)) + 0.05f * t) * prof.rollSpeed;
            float turb = prof.turbulence;
            Color cBase = CapColor(0.05f);
            float puffOerS = CapPuffScale(false), puffOerH = CapPuffScale(true);
            for (int i = 0; i < n; i++)
            {
                float pr0 = capDetail.r0[i], pr1 = capDetail.r1[i], pr2 = capDetail.r2[i], pr3 = capDetail.r3[i];
                // About 30% of detail puffs sit in the crown; the rest follow the main ring.
                bool high = pr3 < 0.3f;
                float phiP = pr1 * 2f * Mathf.PI + 0.015f * t * (pr0 - 0.5f);
                float thetaP = pr2 * 2f * Mathf.PI - roll * (1.1f + 0.4f * pr0);
                float ringP = high ? 0.3f : 0.78f;
                // Tube radius ripples by up to 14% of turbulence with two interfering angular
                // waves.
                float tubeP = (high ? 0.46f : 0.5f) * (1f + 0.14f * turb * Mathf.Sin(3f * phiP + 2f * thetaP + pr3 * 6f) * Mathf.Sin(5f * phiP - 3f * thetaP + t * 0.3f * turb));
                Vector3 sphereP = capDetail.SphereDir(i) * (0.92f + 0.1f * pr0);
                Vector3 capP = high ? TorusPoint(phiP, thetaP, ringP, tubeP) : CapTorus(phiP, thetaP, ringP, tubeP);
                if (high) capP.y = Mathf.Abs(capP.y) + 0.14f;
                capP = CapShape(capP, high);
                float capXZ = ringP * (high ? domeXZS : capXZS);
                Vector3 cen = Vector3.Lerp(Vector3.zero, new Vector3(capXZ * Mathf.Cos(phiP), 0f, capXZ * Mathf.Sin(phiP)), morph);
                Vector3 pL = Vector3.Lerp(sphereP, capP, morph);
                Vector3 shN = (pL - cen).sqrMagnitude > 1e-6f ? (pL - cen).normalized : Vector3.up;
                // Pushes puffs along their normal for a breathing surface.
                pL += shN * (0.035f * turb * Mathf.Sin(t * (0.7f + pr0) + pr2 * 30f));
                float cavity = Mathf.Max(0f, -shN.y);
                float gLum = gK * (0.45f + 0.9f * cavity); // the underside glows most
                Color cLit = Color.Lerp(cBase, colDark, 0.45f * cavity);
                Color cL = Shade(cLit * PuffTone(pr3), shN, gLum, -shN);
                // Fine billows are small (0.09 to 0.36), most near the low end because of the 2.2
                // power.
                float dark = 0.09f + 0.27f * Mathf.Pow(pr0, 2.2f);
                float sz = dark * (1f + 0.18f * Mathf.Sin(t * (0.8f + 1.2f * pr0) + pr1 * 20f))
                                * (1f + 0.25f * morph) * Mathf.Lerp(1f, high ? puffOerH : puffOerS, morph);
                capDetail.Set(i, pL, sz, WithAlpha(cL, 0.92f * on), Billow(pr3));
            }
            capDetail.End(n);
        }

        // Upper dome stacked on the cap for profiles with a stacked top.
        private void UpdateCapUpper()
        {
            int n = capUpper.Begin();
            // The upper dome fades in between 0.3 and 1.2 rise times.
            float k = SS(0.3f * riseTime, 1.2f * riseTime, t);
            float on = k * prof.stack * FadeOut;
            float roll = (0.6f * tauRise * (1f - Mathf.Exp(-t / tauRise)) + 0.04f * t) * prof.rollSpeed;
            // Dome center height grows from 45% to 95% of the dome's vertical scale.
            float f = (0.45f + 0.5f * k) * domeYS;
            float dome = Mathf.Lerp(1f, capXZS, 0.4f);
            Color cBase = Color.Lerp(CapColor(0.1f), CondWhite, 0.25f);
            float gK = Mathf.Pow(Glow(t), 0.55f) * 0.5f;
            for (int i = 0; i < n; i++)
            {
                float pr0 = capUpper.r0[i], pr1 = capUpper.r1[i], pr2 = capUpper.r2[i], pr3 = capUpper.r3[i];
                bool hiSite = pr3 < 0.35f;
                float phiP = pr1 * 2f * Mathf.PI + 0.012f * t * (pr0 - 0.5f);
                float thetaP = pr2 * 2f * Mathf.PI - roll * (0.9f + 0.4f * pr0);
                float ringP = hiSite ? 0.2f : 0.5f;
                float tubeP = (hiSite ? 0.3f : 0.32f) * (1f + 0.15f * prof.turbulence * Mathf.Sin(4f * phiP + 2f * thetaP + pr3 * 6f) * Mathf.Sin(3f * phiP - 2f * thetaP + t * 0.25f));
                Vector3 blob = TorusPoint(phiP, thetaP, ringP, tubeP);
                if (hiSite) blob.y = Mathf.Abs(blob.y) + 0.1f;
                // Upper dome sits at height f and is widened by 40% of the cap's horizontal
                // spread.
                Vector3 pPos = new Vector3(blob.x * dome, f + blob.y * domeYS * 0.8f, blob.z * dome);
                Vector3 bC = new Vector3(ringP * dome * Mathf.Cos(phiP), f, ringP * dome * Mathf.Sin(phiP));
                Vector3 sN = (pPos - bC).sqrMagnitude > 1e-6f ? (pPos - bC).normalized : Vector3.up;
                float cv = Mathf.Max(0f, -sN.y);
                float gLum = gK * cv;
                Color cL2 = Shade(Color.Lerp(cBase, colDark, 0.4f * cv) * PuffTone(pr3), sN, gLum, -sN);
                float sizeB = (0.1f + 0.3f * Mathf.Pow(pr0, 2f)) * prof.billowScale * (0.6f + 0.4f * k) * Mathf.Sqrt(dome);
                capUpper.Set(i, pPos, sizeB, WithAlpha(cL2, 0.9f * on), Billow(pr3));
            }
            capUpper.End(n);
        }

        private void UpdateCapGlow()
        {
            int n = capGlow.Begin();
            float morph = Morph;
            // Glow is on from detonation and is strengthened by up to 30% for pancaking profiles.
            float on = Mathf.Pow(Glow(t), 0.75f) * SS(0f, 0.4f * tauG, t) * FadeOut * (1f + 0.3f * prof.pancake);
            float roll = 0.55f * tauRise * (1f - Mathf.Exp(-t / tauRise)) * prof.rollSpeed;
            // Color age starts at 0.3 and advances at 80% of glow age.
            float phase = Mathf.Max(0.3f, t / tauGlow * 0.8f);
            for (int i = 0; i < n; i++)
            {
                float gr0 = capGlow.r0[i], gr1 = capGlow.r1[i], gr2 = capGlow.r2[i], gr3 = capGlow.r3[i];
                Vector3 sphereP = capGlow.SphereDir(i) * 0.6f * Mathf.Sqrt(gr0);
                Vector3 capP = CapShape(CapTorus(gr1 * 2f * Mathf.PI, gr2 * 2f * Mathf.PI - roll, 0.78f, 0.22f), false);
                Vector3 pL = Vector3.Lerp(sphereP, capP, morph);
                // A squared random weight makes most embers dim and a few bright.
                float tw = Mathf.Pow(Mathf.Repeat(gr3 * 7.13f, 1f), 2f) * (0.55f + 0.45f * Mathf.Sin(t * (0.3f + 0.5f * gr0) + gr1 * 30f));
                float above = 1f - SS(-0.35f, 0.45f, pL.y); // brighter on the underside
                float fade = on * (0.15f + 0.85f * Mathf.Max(0f, tw)) * (0.3f + 0.7f * above);
                Color c = FireballColor(phase * (1.25f - 0.5f * tw));
                float sizeG = (0.35f + 0.45f * gr3) * Mathf.Lerp(1f, Mathf.Sqrt(capXZS), morph);
                capGlow.Set(i, pL, sizeG, WithAlpha(c, fade * 0.75f), gr3 * 360f);
            }
            capGlow.End(n);
        }

        private void UpdateShock()
        {
            int n = shock.Begin();
            // Single ring sprite at 2.1× the shock radius, fading as it approaches 8R.
            float bub = ShockRadius(t);
            float blastTail = 8f * R;
            // Underwater the shock strength follows flashK, so deeper bursts show a weaker surface
            // ring.
            float envAir = underwater ? 0.5f * flashK + 0.2f : airW;
            // Example: at a radius of 4R, fade = 0.3 × envAir × 0.25 = 0.075 × envAir.
            float fadeB = bub < blastTail ? 0.3f * envAir * Mathf.Pow(1f - bub / blastTail, 2f) * SS(0f, 0.08f, t) : 0f;
            // The ring also fades when the camera is far beyond the front.
            fadeB *= 1f - SS(2f * bub + 4f * R, 5f * bub + 15f * R, camDist);
            Vector3 shockOrigin = underwater ? new Vector3(0f, groundY, 0f) : Vector3.zero; // underwater: starts at the surface
            for (int i = 0; i < n; i++) shock.Set(i, shockOrigin, 2.1f * bub, new Color(0.95f, 0.95f, 1f, fadeB), 0f);
            shock.End(n);
        }

        private void UpdateWilson()
        {
            int n = wilson.Begin();
            // maxR is a time: 3.5R/c seconds capped at 6 s, 2.5 times longer for water bursts.
            // Example: R = 232, c = 340 gives about 2.4 s.
            float maxR = Mathf.Min(3.5f * R / c, 6f) * (waterFx ? 2.5f : 1f);
            float fade = SS(0.03f, 0.25f * maxR, t) * (1f - SS(0.6f * maxR, 1.4f * maxR, t)) * (underwater ? 1f : airW);
            // Radius grows at 0.9c from 1.2R, capped at 3.6R in air and 5R over water.
            float rad = Mathf.Min(R * 1.2f + c * t * 0.9f, (waterFx ? 5f : 3.6f) * R);
            float thermK = underwater ? 0f : Mathf.Pow(Glow(t), 0.4f);
            Vector3 wOrigin = underwater ? new Vector3(0f, groundY, 0f) : Vector3.zero;
            float alpha = waterFx ? 0.5f : 0.32f * (0.7f + 0.6f * prof.humidity); // humid air condenses more
            for (int i = 0; i < n; i++)
            {
                Vector3 d = wilson.SphereDir(i);
                // Over ground or water only the upper hemisphere is shown.
                if (groundFx || waterFx) d.y = Mathf.Abs(d.y); // hemisphere over the ground
                Vector3 pL = wOrigin + d * rad * (0.94f + 0.06f * wilson.r0[i]);
                Color c2 = Shade(CondWhite, d, thermK * 0.9f, -d);
                wilson.Set(i, pL, R * (0.5f + 0.3f * wilson.r1[i]) * (waterFx ? 1.4f : 1f), WithAlpha(c2, alpha * fade), wilson.r2[i] * 360f);
            }
            wilson.End(n);
        }

        // Condensation rings around the rising cloud, alternating their direction of rotation.
        private void UpdateRing(int k)
        {
            Layer L = ringLayers[k];
            int n = L.Begin();
            // Each ring sits further out: 1.25R, 2R and 2.75R for k = 0, 1, 2.
            float rTor = R * (1.25f + 0.75f * k);
            // Ring k appears after 60% of the time the shock needs to reach its radius, plus 0.2 +
            // 0.15k seconds.
            float first = rTor / c * 0.6f + 0.2f + 0.15f * k;
            float tEnd = 3f + 0.5f * tauG;
            float on = SS(first, first + 0.6f, t) * (1f - SS(first + tEnd, first + tEnd + 4f + 0.5f * tauG, t)) * airW;
            // Outside its window every ring particle is zero-size and transparent.
            if (on <= 0f) { for (int i = 0; i < n; i++) L.Set(i, Vector3.zero, 0f, new Color(0, 0, 0, 0), 0f); L.End(n); return; }

            // Ring height follows 40% of the cap rise.
            float y = rTor + 0.4f * CapHeight(t);
            float ringR = R * (1.5f + 0.32f * k) * (1f + 0.015f * t) * (1f + 0.4f * Rise(t));
            float fire = Mathf.Pow(Glow(t), 0.4f);
            float alpha = 0.3f * (0.6f + 0.6f * prof.humidity);
            float dir = k % 2 == 0 ? 1f : -1f;
            for (int i = 0; i < n; i++)
            {
                // Ring direction alternates with k, so neighboring rings turn opposite ways.
                float ph = (i + L.r0[i] * 0.8f) / n * 2f * Mathf.PI + 0.015f * t * dir;
                float rr = ringR + (L.r1[i] - 0.5f) * 0.22f * R;
                Vector3 p = new Vector3(Mathf.Cos(ph) * rr, y + (L.r2[i] - 0.5f) * 0.12f * R, Mathf.Sin(ph) * rr) + 0.8f * capDrift;
                Vector3 toP = (capPosL - p).normalized;
                Vector3 localN = new Vector3(Mathf.Cos(ph) * 0.3f, -0.95f, Mathf.Sin(ph) * 0.3f).normalized; // underside of the ring
                Color col = Shade(CondWhite, Vector3.up, 0f, toP);
                col = Color.Lerp(col, new Color(1f, 0.7f, 0.42f), fire * 0.85f * Mathf.Max(0.3f, Vector3.Dot(localN, toP)));
                float sz = R * (0.42f + 0.2f * L.r3[i]) * (1f + 0.02f * t);
                L.Set(i, p, sz, WithAlpha(col, alpha * on), L.r3[i] * 360f);
            }
            L.End(n);
        }

        // Surface: low dust skirt along the ground.
        private void UpdateSkirt()
        {
            int n = skirt.Begin();
            // Time for the shock to reach the ground at sound speed; the skirt starts then.
            float arrive = hb / c;
            float tWave = Mathf.Max(0f, t - arrive);
            float on = SS(arrive, arrive + 0.5f, t) * FadeOut * groundFactor;
            float gK = Mathf.Pow(Glow(t), 0.5f);
            float wB = prof.skirtScale;
            float front = 2.4f * wB;
            float squish = Mathf.Lerp(1f, 0.6f, Mathf.Clamp01((wB - 1f) * 0.6f));
            float turb = prof.turbulence;
            for (int i = 0; i < n; i++)
            {
                float sr0 = skirt.r0[i], sr1 = skirt.r1[i], sr2 = skirt.r2[i], sr3 = skirt.r3[i];
                float phi = sr1 * 2f * Mathf.PI + 0.03f * tWave * (sr0 - 0.5f);
                // Skirt reach grows toward 2.4 × skirtScale × R, with a timescale of 5 + 2 ×
                // skirtScale seconds.
                float rad = R * (0.6f + 0.6f * sr0) + front * R * (1f - Mathf.Exp(-tWave / (5f + 2f * wB))) * (0.45f + 0.55f * sr2);
                float h = R * squish * (0.12f + 0.45f * sr2 * (1f - Mathf.Exp(-tWave / 6f))) + 0.05f * CapHeight(t) * sr2 * squish;
                h += R * 0.08f * turb * Mathf.Sin(t * (0.4f + 0.5f * sr0) + sr3 * 25f) * sr2;
                Vector3 pL = new Vector3(Mathf.Cos(phi) * rad, h, Mathf.Sin(phi) * rad) + Lean(0f) * (0.5f + sr2);
                Vector3 nL = new Vector3(Mathf.Cos(phi) * 0.6f, 0.8f, Mathf.Sin(phi) * 0.6f).normalized;
                // Fire glow on the skirt falls off with distance to the cap, full within 2.5R.
                Color colNet = Shade(Color.Lerp(skirtDark, skirtLight, 0.25f + 0.25f * sr3 * sr2), nL, gK * Mathf.Clamp01(2.5f * R / Mathf.Max(1f, (capPosL - (pL + ground.localPosition)).magnitude)) * 1.4f, (capPosL - (pL + ground.localPosition)).normalized);
                float sz = R * (0.5f + 0.35f * sr3) * (1f + 0.7f * (1f - Mathf.Exp(-tWave / 8f))) * Mathf.Pow(Mathf.Max(0.3f, wB), 0.6f);
                skirt.Set(i, pL, sz, WithAlpha(colNet, 0.92f * on), Billow(sr3));
            }
            skirt.End(n);
        }

        private void UpdateSurge()
        {
            int n = surge.Begin();
            float bub = ShockRadius(t);
            // Radius where the spherical shock meets the ground: √(bub² − hb²). Example: hb = 300,
            // bub = 500 gives 400; 0 until the shock arrives.
            float rr = Mathf.Sqrt(Mathf.Max(0f, bub * bub - hb * hb));
            float maxR = R * (2f + 8f * groundFactor) * Mathf.Lerp(1f, prof.skirtScale, 0.5f);
            // Surge fades over 25 s once the front could reach maxR, plus 4 s.
            float arrive = (maxR + hb) / c + 4f;
            float on = (1f - SS(arrive, arrive + 25f, t)) * FadeOut;
            float gK = Mathf.Pow(Glow(t), 0.6f);
            for (int i = 0; i < n; i++)
            {
                float sr0 = surge.r0[i], sr1 = surge.r1[i], sr2 = surge.r2[i], sr3 = surge.r3[i];
                float phi = (i + sr1) / n * 2f * Mathf.PI;
                float rad = Mathf.Min(rr - sr0 * 0.25f * R, maxR * (0.85f + 0.15f * sr1));
                // Particles within 0.3R of the center are hidden, so the surge appears as a ring.
                float fade = rad > 0.3f * R ? 0.6f * on : 0f;
                float lift = 0.05f * R + sr2 * 0.2f * R * (1f + 0.05f * Mathf.Max(0f, t - hb / c));
                Vector3 pL = new Vector3(Mathf.Cos(phi) * rad, lift, Mathf.Sin(phi) * rad);
                Vector3 nL = new Vector3(Mathf.Cos(phi) * 0.5f, 0.85f, Mathf.Sin(phi) * 0.5f).normalized;
                Color col = Shade(surgeCol, nL, gK * 0.6f, (capPosL - (pL + ground.localPosition)).normalized);
                float sz = R * (0.38f + 0.25f * sr3) * (1f + 0.6f * Mathf.Clamp01(rad / maxR));
                surge.Set(i, pL, sz, WithAlpha(col, fade), Billow(sr3));
            }
            surge.End(n);
        }

        // The stem: smoke drawn up from the ground into the cap.
        private void UpdateStem()
        {
            int n = stem.Begin();
            // Stem appears after the shock reaches the ground, plus a quarter glow timescale.
            float arrive = hb / c + 0.25f * tauG;
            if (t < arrive) { for (int i = 0; i < n; i++) stem.Set(i, Vector3.zero, 0f, new Color(0, 0, 0, 0), 0f); stem.End(n); return; }

            bool showColumn = groundFx;
            float topY = StemTop;
            // With a ground column the stem top grows from 25% to 70% of the stem height over 10
            // s; airbursts keep 45%.
            float stemTop = topY * (showColumn ? 0.25f + 0.45f * SS(arrive, arrive + 10f, t) : 0.45f);
            // Ground stems uncover from 30% to 105% of the stem height.
            float shroud = showColumn ? topY * Mathf.Lerp(0.3f, 1.05f, SS(arrive, arrive + 0.08f * riseTime + 4f, t)) : 0f;
            float speed = prof.rollSpeed / (0.5f * riseTime);
            float gK = Mathf.Pow(Glow(t), 0.6f);
            float on = FadeOut * SS(arrive, arrive + 2f, t) * (showColumn ? 1f : 0.7f);
            float turb = prof.turbulence;
            for (int i = 0; i < n; i++)
            {
                float sr0 = stem.r0[i], sr1 = stem.r1[i], sr2 = stem.r2[i], sr3 = stem.r3[i];
                // Puffs loop upward: u wraps from 1 back to 0, so each particle rises up the stem
                // repeatedly.
                float u = Mathf.Repeat(sr0 + t * speed * (0.7f + 0.6f * sr3), 1f);
                float hAsl = u * topY;
                float taper = (1f - u) * (1f - u);
                float phi = sr1 * 2f * Mathf.PI + 0.15f * t * (1.3f - u) * turb;
                float rr = StemRadius(u);
                float r = rr * (0.2f + 0.8f * Mathf.Sqrt(sr2)) * (1f + 0.4f * turb * taper * Mathf.Sin(t * (0.5f + sr0) + sr3 * 20f));
                Vector3 wob = new Vector3(Mathf.Sin(u * 7f + 0.1f * t + stemPhase), 0f, Mathf.Cos(u * 5f - 0.08f * t + stemPhase)) * (0.25f * rr * turb);
                Vector3 pL = new Vector3(Mathf.Cos(phi) * r, hAsl, Mathf.Sin(phi) * r) + wob + Lean(u);
                // Reversed bounds make SS a hard step: above is 1 at and over shroud − 0.06 ×
                // topY.
                float above = SS(shroud, shroud - 0.06f * topY, hAsl);
                float fromRoot = SS(topY - stemTop, topY - stemTop + 0.08f * topY, hAsl);
                float fade = Mathf.Max(above, fromRoot) * on;
                Vector3 nL = new Vector3(Mathf.Cos(phi), 0.25f, Mathf.Sin(phi)).normalized;
                Color c = Color.Lerp(stemLow, stemHigh, 0.15f + u * 0.7f) * (0.9f + 0.2f * sr2);
                Vector3 toFire = (capPosL - (pL + ground.localPosition)).normalized;
                Color cL = Shade(c, nL, gK * (0.2f + 0.8f * u * u), toFire);
                float sz = rr * (1.1f + 0.7f * sr3) * (1f + 0.35f * taper);
                stem.Set(i, pL, sz, WithAlpha(cL, 0.85f * fade), Billow(sr3));
            }
            stem.End(n);
        }

        private float StemScale
        {
            // Stem width follows the cap scale, divided by cap spread floored at 0.3.
            get { return capScale / Mathf.Max(0.3f, prof.capSpread); }
        }

        // Stem radius at height fraction u: wide at the base, with a wandering turbulent outline.
        private float StemRadius(float u)
        {
            float below = 1f - u;
            // Base flare: at u = 0 the taper is 1 + 3.1 × stemTaper, at u = 0.5 about 1 + 0.19 ×
            // stemTaper.
            float taper = 1f + prof.stemTaper * (2.5f * Mathf.Pow(below, 6f) + 0.6f * below * below);
            float wander = 1f + prof.turbulence * (0.16f * Mathf.Sin(u * 9f + stemPhase + 0.05f * t)
                                                 + 0.08f * Mathf.Sin(u * 23f - 0.11f * t + 2f * stemPhase));
            return 0.17f * StemScale * prof.stemWidth * taper * wander;
        }

        private float StemTop
        {
            // Stem reaches the cap bottom (cap height minus 35% of its scaled height), and at
            // least R.
            get { return Mathf.Max(R, hb + capPosL.y - 0.35f * capScale * Mathf.Min(capYS, 1.5f)); }
        }

        private Vector3 Lean(float u)
        {
            // Base leans with 30% of the low wind, the top with the cap drift.
            Vector3 d = wind.Low(t) * 0.3f;
            Vector3 okL = capDrift;
            return Vector3.Lerp(d, okL, u);
        }

        // Stem collars: rings of puffs that roll outward from the stem one after another.
        private void UpdateCollars()
        {
            int n = collars.Begin();
            // Each collar uses every stemCollars-th particle.
            int nCollar = Mathf.Max(1, prof.stemCollars);
            int per = Mathf.Max(1, n / nCollar);
            float arrive = hb / c + 0.25f * tauG;
            float topY = StemTop;
            float gK = Mathf.Pow(Glow(t), 0.6f);
            for (int i = 0; i < n; i++)
            {
                // source picks the collar, ring the slot around it.
                int source = i % nCollar;
                int ring = i / nCollar;
                float u0 = 0.22f + 0.6f * (source + 0.5f) / nCollar;
                // Collars are born one after another, spread over 45% of the rise time.
                float born = arrive + (source + 0.5f) / nCollar * 0.45f * riseTime;
                float life = 0.04f * riseTime + 3f;
                float on = SS(born, born + 3f, t) * (1f - SS(born + life, born + life + 0.06f * riseTime + 3f, t)) * FadeOut;
                if (on <= 0.001f) { collars.Set(i, Vector3.zero, 0f, new Color(0, 0, 0, 0), 0f); continue; }

                float jitter = collars.r0[i], roll = collars.r1[i], vert = collars.r2[i], sizeR = collars.r3[i];
                float prog = Mathf.Max(0f, t - born);
                // Collars climb slowly along the stem, up to 95% of its height.
                float u = Mathf.Min(0.95f, u0 + 0.06f * prog / riseTime); // the collar rises along the stem
                float hAsl = u * topY;
                float stemRrHere = StemRadius(u);
                float rollR = stemRrHere * (1f + (0.9f + 0.5f * SS(0f, 10f, prog)) * roll);
                float phiS = (ring + jitter * 0.6f) / per * 2f * Mathf.PI + 0.02f * t * (source % 2 == 0 ? 1f : -1f);
                float hi = hAsl - 0.3f * (rollR - stemRrHere) + (vert - 0.5f) * 0.45f * stemRrHere;
                Vector3 pL = new Vector3(Mathf.Cos(phiS) * rollR, hi, Mathf.Sin(phiS) * rollR) + Lean(u);
                Vector3 nL = new Vector3(Mathf.Cos(phiS) * 0.7f, 0.7f, Mathf.Sin(phiS) * 0.7f).normalized;
                Color c = Shade(Color.Lerp(CondWhite, stemHigh, 0.25f) * 0.82f, nL, gK * 0.08f, (capPosL - (pL + ground.localPosition)).normalized);
                float sz = stemRrHere * (0.9f + 0.5f * sizeR) * (1f + 0.5f * roll);
                collars.Set(i, pL, sz, WithAlpha(c, 0.2f * on * (1f - 0.6f * roll)), sizeR * 360f);
            }
            collars.End(n);
        }

        private void UpdateSparks()
        {
            int n = sparks.Begin();
            // Sparks fade between 1.5 and 5 s.
            float on = (1f - SS(1.5f, 5f, t)) * airW;
            for (int i = 0; i < n; i++)
            {
                Vector3 d = sparks.SphereDir(i);
                d.y = Mathf.Abs(d.y) * 0.85f + 0.15f;
                float rr = R * (0.9f + 1.6f * sparks.r1[i]) * (1f - Mathf.Exp(-t / 1.2f));
                // Quadratic drop: 0.25R after 3 s.
                float gR = 0.25f * R * (t / 3f) * (t / 3f);
                Vector3 pL = d.normalized * rr - Vector3.up * gR;
                float sz = R * 0.06f * (0.5f + sparks.r2[i]);
                Color c = new Color(1f, 0.62f, 0.25f, on * SS(0f, 0.05f, t));
                sparks.Set(i, pL, sz, c, 0f);
            }
            sparks.End(n);
        }

        // ---------------- Water detonation visuals ----------------

        // The column rises to colH, then collapses from the core outward.
        private void UpdateWaterColumn()
        {
            int n = waterColumn.Begin();
            float topY = ColTop(t);
            // Collapse squared, so the column holds up at first and falls faster later.
            float k = Collapse(t); k *= k;
            float on = SS(0f, 0.3f, t) * (1f - SS(tCollapse + 0.6f * tFall, tCollapse + tFall + 10f, t)) * FadeWater;
            for (int i = 0; i < n; i++)
            {
                float fg = waterColumn.r0[i], pa = waterColumn.r1[i], pb = waterColumn.r2[i], pr = waterColumn.r3[i];
                float rr = fg;
                float phi = pa * 2f * Mathf.PI + 0.05f * t * (pb - 0.5f);
                // r0 places each puff along the column height; the collapse lowers it by up to
                // 90%.
                float h = rr * topY * (1f - 0.9f * k);
                // Collapse widens the column, most at the core.
                float roll = colR * (0.85f + 0.25f * rr + 0.15f * pb) * (1f + k * (0.8f + 1.2f * (1f - rr)));
                Vector3 sw = new Vector3(Mathf.Sin(t * 0.7f + fg * 40f), 0f, Mathf.Sin(t * 0.6f + pb * 40f)) * (0.05f * colR);
                Vector3 pL = new Vector3(Mathf.Cos(phi) * roll, h, Mathf.Sin(phi) * roll) + sw;
                Vector3 nL = new Vector3(Mathf.Cos(phi), 0.3f, Mathf.Sin(phi)).normalized;
                Color c = Shade(Color.Lerp(new Color(0.76f, 0.79f, 0.83f), CondWhite, 0.4f + 0.6f * rr), nL, 0f, Vector3.up);
                float sz = colR * (0.45f + 0.25f * pr) * (1f + 0.4f * rr) * (1f + k);
                waterColumn.Set(i, pL, sz, WithAlpha(c, 0.85f * on * SS(0f, 0.04f, rr)), Billow(pr));
            }
            waterColumn.End(n);
        }

        private void UpdateWaterSpray()
        {
            int n = waterSpray.Begin();
            float topY = ColTop(t);
            // Spray reach saturates with timescale 1.5 × tauCol.
            float d = 1f - Mathf.Exp(-t / (1.5f * tauCol));
            float k = Collapse(t);
            Vector3 capF = new Vector3(0f, topY * (1f - 0.9f * k * k), 0f);
            float on = SS(0.2f, 1f, t) * (1f - SS(tCollapse + 0.3f * tFall, tCollapse + tFall + 5f, t)) * FadeWater;
            for (int i = 0; i < n; i++)
            {
                float sr0 = waterSpray.r0[i], sr1 = waterSpray.r1[i], sr3 = waterSpray.r3[i];
                Vector3 dir = waterSpray.SphereDir(i);
                dir.y = Mathf.Abs(dir.y) * 0.8f + 0.1f; dir.Normalize();
                // Particles with r0 < 0.35 are thrown 1.6 times further to form the fringes.
                float thr = sr0 < 0.35f ? 1.6f : 1f; // some particles thrown further = fringes
                float speed = colR * (0.6f + 1.3f * d) * (0.5f + 0.5f * Mathf.Sqrt(sr1)) * thr * (1f + 0.8f * k); // the collapse spreads the spray
                Vector3 pL = capF + dir * speed - Vector3.up * (k * 0.3f * colR * sr0); // spray falls with the collapse
                Color c = Shade(CondWhite, dir, 0f, Vector3.up);
                float sz = colR * (0.5f + 0.35f * sr3) * (0.5f + 0.8f * d) * (1f + k);
                waterSpray.Set(i, pL, sz, WithAlpha(c, 0.85f * on), Billow(sr3));
            }
            waterSpray.End(n);
        }

        private void UpdateWaterSurge()
        {
            int n = waterSurge.Begin();
            // Surge starts after collapse plus a quarter of the fall.
            float arrive = tCollapse + 0.25f * tFall; // the base surge starts once the column falls back
            float tWave = Mathf.Max(0f, t - arrive);
            float maxR = R * (6f + 8f * depthF) * Mathf.Sqrt(Mathf.Max(0.3f, prof.skirtScale));
            // Surge radius grows from the column radius toward maxR with timescale 25 ×
            // yieldTimeScale.
            float rr = colR + (maxR - colR) * (1f - Mathf.Exp(-tWave / (25f * yieldTimeScale)));
            float expH = R * (0.5f + 0.9f * depthF) * (0.4f + 0.6f * (1f - Mathf.Exp(-tWave / 10f)));
            float on = SS(arrive, arrive + 3f, t) * (1f - SS(lifeWater * 0.6f, lifeWater - 5f, t)) * FadeWater;
            for (int i = 0; i < n; i++)
            {
                float fe = waterSurge.r0[i], pa = waterSurge.r1[i], pb = waterSurge.r2[i], pr = waterSurge.r3[i];
                float phi = pa * 2f * Mathf.PI + 0.01f * tWave * (fe - 0.5f);
                float rep, h;
                // About 60% of particles form the rolling front, the rest the mist behind it.
                bool baseSurf = fe < 0.6f; // rolling surge front vs. the mist inside it
                if (baseSurf)
                {
                    float thA = pr * 2f * Mathf.PI - tWave * 0.15f * prof.rollSpeed;
                    rep = rr * (0.9f + 0.08f * pb) + Mathf.Cos(thA) * 0.15f * expH; h = expH * (0.5f + 0.45f * Mathf.Sin(thA));
                } else { rep = rr * Mathf.Sqrt(pb) * 0.9f; h = expH * 0.35f * pr; }
                Vector3 pL = new Vector3(Mathf.Cos(phi) * rep, Mathf.Max(0.05f * R, h), Mathf.Sin(phi) * rep);
                Vector3 nL = new Vector3(Mathf.Cos(phi) * 0.6f, 0.8f, Mathf.Sin(phi) * 0.6f).normalized;
                Color c = Shade(CondWhite * 0.95f, nL, 0f, Vector3.up);
                float sz = R * (0.5f + 0.3f * pr) * (1f + 0.6f * SS(0f, 40f, tWave)) * Mathf.Max(1f, Mathf.Sqrt(maxR / (14f * R)));
                waterSurge.Set(i, pL, sz, WithAlpha(c, 0.75f * on * (baseSurf ? 1f : 0.6f)), Billow(pr));
            }
            waterSurge.End(n);
        }

        // Three concentric rings spreading over the water surface.
        private void UpdateRingWaves()
        {
            int n = ringWave.Begin();
            // Particles cycle through three rings by i % 3.
            int perRing = Mathf.Max(1, n / 3);
            float baseR = underwater ? colR : R; // rings start at the column rim under water, at the fireball radius at the surface
            for (int i = 0; i < n; i++)
            {
                int k = i % 3, j = i / 3;
                // Ring starts at 1.5 s, 8.5 s and 15.5 s.
                float tk = t - (1.5f + 7f * k);
                if (tk <= 0f) { ringWave.Set(i, Vector3.zero, 0f, new Color(0, 0, 0, 0), 0f); continue; }
                // Fades in over 2 s and out between 30 and 90 s, further dimmed by 1/(1 + tk/30).
                float fade = SS(0f, 2f, tk) * (1f - SS(30f, 90f, tk)) / (1f + tk / 30f);
                // Ring radius grows 0.35R per second from the base radius.
                float lx = baseR + R * 0.35f * tk;
                float ph = (j + ringWave.r0[i] * 0.6f) / perRing * 2f * Mathf.PI;
                float rP = lx * (1f + (ringWave.r1[i] - 0.5f) * 0.03f);
                Vector3 pL = new Vector3(Mathf.Cos(ph) * rP, 0.02f * R, Mathf.Sin(ph) * rP);
                Color c = Shade(CondWhite * 0.9f, Vector3.up, 0f, Vector3.up);
                float sz = R * (0.25f + 0.15f * ringWave.r3[i]) * (1f + tk / 40f) * Mathf.Max(1f, lx / (8f * R));
                ringWave.Set(i, pL, sz, WithAlpha(c, 0.45f * fade * (waterFx ? FadeWater : 1f) * (k == 0 ? 1f : 0.7f)),
                             ringWave.r2[i] * 360f);
            }
            ringWave.End(n);
        }

        // ---------------- High altitude ----------------

        // High-altitude fireball: a large red glowing sphere rising slowly.
        private void UpdateHiFireball()
        {
            int n = hiFire.Begin();
            // Fireball grows over 0.3 s and then follows HiGrow.
            float gM = HiGrow(t) * (1f - Mathf.Exp(-t / 0.3f));
            float hG = HiGlow(t);
            float on = SS(0f, 0.05f, t) * FadeHi;
            Vector3 o = new Vector3(0f, HiRise(t), 0f);
            float hIon = Mathf.Exp(-t / 0.8f);
            float turb = prof.turbulence;
            for (int i = 0; i < n; i++)
            {
                float hr0 = hiFire.r0[i], hr1 = hiFire.r1[i], hr2 = hiFire.r2[i], hr3 = hiFire.r3[i];
                // About 30% of particles form a brighter inner core.
                bool low = hr3 < 0.3f;
                float rad = Rh * gM * (low ? 0.45f * Mathf.Sqrt(hr0) : 0.6f + 0.4f * Mathf.Pow(hr0, 0.33f));
                Vector3 cen = hiFire.SphereDir(i) * rad;
                // The lower half is squashed, the upper half stretched.
                cen.y *= cen.y < 0f ? 0.7f : 1.1f;
                cen += new Vector3(Mathf.Sin(t * 0.4f + hr0 * 30f), Mathf.Sin(t * 0.35f + hr1 * 30f),
                                   Mathf.Sin(t * 0.45f + hr2 * 30f)) * (0.07f * Rh * gM * turb);
                Color cBase = low
                    ? Color.Lerp(new Color(1f, 0.3f, 0.15f), new Color(1f, 0.75f, 0.4f), hG)
                    : Color.Lerp(new Color(0.75f, 0.08f, 0.1f), new Color(1f, 0.32f, 0.2f), hG);
                // White-hot for the first second or so.
                cBase = Color.Lerp(cBase, Color.white, hIon);
                float fade = on * (low ? 0.35f : 0.18f) * (0.4f + 0.6f * hG);
                float sz = Rh * gM * (low ? 0.6f : 0.55f + 0.3f * hr3);
                hiFire.Set(i, o + cen, sz, WithAlpha(cBase, fade), hr3 * 360f + t * 3f);
            }
            hiFire.End(n);
        }

        private void UpdateAirglow()
        {
            int n = airglow.Begin();
            // Ring grows 0.3Rh per second from 1.2Rh, capped at 40Rh around t ≈ 129 s.
            float expandR = Mathf.Min(Rh * (1.2f + 0.3f * t), 40f * Rh);
            // Fades between 25Rh and 40Rh of radius and over the last 65% of hiLife.
            float on = FadeHi * SS(0.3f, 2.5f, t) * (1f - SS(0.35f * hiLife, hiLife, t)) * (1f - SS(25f * Rh, 40f * Rh, expandR));
            for (int i = 0; i < n; i++)
            {
                float ag0 = airglow.r0[i], ag1 = airglow.r1[i], ag2 = airglow.r2[i], ag3 = airglow.r3[i];
                float ag = (i + ag0 * 0.7f) / n * 2f * Mathf.PI;
                float r2 = expandR * (1f + (ag1 - 0.5f) * 0.08f);
                Vector3 pL = new Vector3(Mathf.Cos(ag) * r2, -0.35f * Rh + (ag2 - 0.5f) * 0.05f * expandR, Mathf.Sin(ag) * r2);
                Color c = Color.Lerp(new Color(1f, 0.16f, 0.12f), new Color(0.85f, 0.12f, 0.3f), ag3 * 0.5f);
                float flick = 0.6f + 0.4f * Mathf.Sin(ag * 3f + t * 0.2f + ag3 * 6f);
                airglow.Set(i, pL, 0.06f * expandR + 0.6f * Rh, WithAlpha(c, 0.14f * on * flick), ag3 * 360f);
            }
            airglow.End(n);
        }

        // ---------------- Vacuum ----------------
        private float ShellLife { get { return 10f + 3f * Mathf.Pow(W, 0.25f); } }

        // Glowing debris shell expanding at the debris speed, plus its bright limb.
        private void UpdateDebrisShell()
        {
            int n = debrisShell.Begin();
            float radius = ShellRadius(t);
            // Shell lasts 10 + 3W^0.25 seconds; W = 20 gives about 16.3 s.
            float age = Mathf.Clamp01(t / ShellLife);
            float on = SS(0f, 0.03f, t) * Mathf.Pow(1f - age, 1.4f) * FadeVac;
            for (int i = 0; i < n; i++)
            {
                float outer = debrisShell.r0[i];
                // Particle directions cluster on their filament; inner particles scatter by 5%.
                Vector3 dir = (debrisShell.SphereDir(i % ShellFilaments) + debrisShell.SphereDir(i) * 0.05f * (1f - outer)).normalized;
                float pulse = 1f + 0.03f * Mathf.Sin(t * 2f + debrisShell.r2[i] * 30f);
                // Inner particles fill the shell down to 45% of its radius.
                Vector3 pL = dir * radius * shellLump[i] * (0.45f + 0.55f * Mathf.Pow(outer, 0.6f)) * pulse;
                Color col = PlasmaColor(Mathf.Clamp01(age * (1.25f - 0.45f * outer)));
                float sz = radius * (0.05f + 0.06f * debrisShell.r1[i]) + R * 0.2f;
                debrisShell.Set(i, pL, sz, WithAlpha(col, 0.6f * on * (0.3f + 0.7f * outer)), debrisShell.r3[i] * 360f);
            }
            debrisShell.End(n);

            // Limb brightens the shell's edge with one ring sprite at 2.15× the shell radius.
            Color limbCol = PlasmaColor(age);
            int m = shellLimb.Begin();
            for (int i = 0; i < m; i++)
                shellLimb.Set(i, Vector3.zero, 2.15f * radius, WithAlpha(limbCol, on * 0.4f), 0f);
            shellLimb.End(m);
        }

        // Hot fragments flying outward and cooling from white to red.
        private void UpdateFragments()
        {
            int n = fragments.Begin();
            for (int i = 0; i < n; i++)
            {
                // Fragments fly at 25% to 100% of the debris speed and cool within 4 to 10 s.
                float speed = vDebris * (0.25f + 0.75f * fragments.r1[i]);
                float coolTime = 4f + 6f * fragments.r2[i];
                float age = Mathf.Clamp01(t / coolTime);
                // Fragments start at 0.2R and move radially without slowing.
                Vector3 pL = fragments.SphereDir(i) * (R * 0.2f + speed * t);
                Color col = Color.Lerp(new Color(1f, 0.95f, 0.85f), new Color(1f, 0.35f, 0.1f), Mathf.Sqrt(age));
                float sz = R * (0.04f + 0.05f * fragments.r3[i]) + speed * t * 0.004f;
                fragments.Set(i, pL, sz, WithAlpha(col, (1f - age) * SS(0f, 0.02f, t) * vacW), 0f);
            }
            fragments.End(n);
        }

        // Faint ionized cloud around the burst, elongated along the field.
        private void UpdateIonCloud()
        {
            int n = ionCloud.Begin();
            // Ion cloud grows from 2R at 6% of the debris speed.
            float radius = R * 2f + 0.06f * vDebris * t;
            float on = SS(0.5f, 2f, t) * (1f - SS(ShellLife, lifeVac - 8f, t)) * FadeVac;
            float flicker = 0.85f + 0.15f * Mathf.Sin(t * 1.7f);
            for (int i = 0; i < n; i++)
            {
                Vector3 dir = ionCloud.SphereDir(i);
                // Adding 80% of the field component stretches the cloud along the field line.
                if (hasField) dir = (dir + fieldL * Vector3.Dot(dir, fieldL) * 0.8f).normalized;
                Vector3 pL = dir * radius * Mathf.Sqrt(ionCloud.r0[i]);
                Color col = Color.Lerp(new Color(0.85f, 0.2f, 0.25f), new Color(0.5f, 0.25f, 0.9f), ionCloud.r1[i] * 0.6f);
                ionCloud.Set(i, pL, radius * (0.4f + 0.3f * ionCloud.r2[i]), WithAlpha(col, 0.12f * on * flicker), ionCloud.r3[i] * 360f);
            }
            ionCloud.End(n);
        }

        // Plasma spiralling outward along the field line in both directions.
        private void UpdateStreamers()
        {
            int n = streamers.Begin();
            // Picks a reference axis not parallel to the field for the helix basis.
            Vector3 side = Vector3.Cross(fieldL, Mathf.Abs(fieldL.y) < 0.9f ? Vector3.up : Vector3.forward).normalized;
            Vector3 side2 = Vector3.Cross(fieldL, side);
            float vacK = vacW / Mathf.Max(0.001f, vacW + hiW);
            float speed = StreamerSpeed;
            // Lifetime and fade blend between the high-altitude and vacuum timelines by the vacuum
            // share.
            float streamLife = Mathf.Lerp(lifeHi, lifeVac, vacK);
            float fadeStart = Mathf.Lerp(hiLife * 0.5f, ShellLife, vacK);
            // Vacuum bursts add their fade to the high-altitude one.
            float weight = vacFx ? FadeVac + 0.8f * FadeHi : 0.8f * FadeHi;
            float on = SS(0.1f, 0.6f, t) * (1f - SS(fadeStart * 1.5f, streamLife * 0.7f, t)) * weight;
            float baseR = hiFx && !vacFx ? Rh : R;
            for (int i = 0; i < n; i++)
            {
                float sign = streamers.r0[i] < 0.5f ? -1f : 1f;
                float along = streamers.r1[i];
                // Streamers reach out at 1.6 times the streamer speed from the base radius.
                float dist = (baseR + 1.6f * speed * t) * (0.15f + 0.85f * along);
                float gyro = dist * 0.06f * (0.3f + streamers.r2[i]);
                // Helix phase advances with distance and time, winding the streamer around the
                // field line.
                float ph = streamers.r3[i] * 2f * Mathf.PI + dist / Mathf.Max(1f, baseR * 3f) - t * 0.8f;
                Vector3 pL = fieldL * (sign * dist) + (side * Mathf.Cos(ph) + side2 * Mathf.Sin(ph)) * gyro;
                Color vacCol = Color.Lerp(new Color(0.65f, 0.4f, 1f), new Color(1f, 0.25f, 0.35f), along);
                Color col = Color.Lerp(Color.Lerp(new Color(0.45f, 1f, 0.5f), new Color(1f, 0.2f, 0.18f), along), vacCol, vacK);
                float sz = baseR * 1.2f + dist * 0.07f;
                streamers.Set(i, pL, sz, WithAlpha(col, 0.16f * on * (1f - 0.6f * along)), streamers.r2[i] * 360f);
            }
            streamers.End(n);
        }

        // Aurora curtain at one field-line footpoint: green at the bottom, red higher up.
        private void UpdateAurora(int k)
        {
            Layer L = auroraLayers[k];
            int n = L.Begin();
            Vector3 foot = auroraFootL[k];
            float arrive = auroraArrival[k];
            float on = SS(arrive, arrive + 3f, t) * (1f - SS(lifeVac - 25f, lifeVac - 2f, t)) * (vacW + hiW);
            // Local up at the footpoint, from the body center.
            Vector3 up = Quaternion.Inverse(transform.rotation) * (transform.TransformPoint(foot) - (Vector3)body.position).normalized;
            // Curtain runs across the field direction; world forward is the fallback when the two
            // are parallel.
            Vector3 along = Vector3.Cross(up, fieldL).normalized;
            if (along.sqrMagnitude < 1e-4f) along = Vector3.Cross(up, Vector3.forward).normalized;
            Vector3 across = Vector3.Cross(along, up).normalized;
            // Curtain half-length 15% of burst altitude, between 10 and 80 km.
            float halfLen = Mathf.Clamp((float)alt * 0.15f, 10000f, 80000f);
            float height = (float)body.atmosphereDepth * 0.3f;
            float spacing = 2f * halfLen / AuroraColumns;
            for (int i = 0; i < n; i++)
            {
                int col = i % AuroraColumns;
                // Deterministic pseudo-random value in 0..1 per column and curtain, driving that
                // column's flicker speed.
                float colRand = Mathf.Repeat(Mathf.Sin(col * 12.9898f + k * 78.233f) * 43758.547f, 1f);
                // x runs from −1 to 1 across the curtain columns with a small jitter.
                float x = (col + 0.5f + (L.r0[i] - 0.5f) * 0.4f) / AuroraColumns * 2f - 1f;
                float h = Mathf.Pow(L.r1[i], 1.6f);
                float fold = Mathf.Sin(x * 4f + t * 0.12f + k) * halfLen * 0.06f + Mathf.Sin(x * 11f - t * 0.3f) * halfLen * 0.015f;
                Vector3 pL = foot + along * (x * halfLen) + across * fold + up * (h * height);
                Color c = h < 0.25f
                    ? Color.Lerp(new Color(0.35f, 1f, 0.5f), new Color(0.5f, 0.95f, 0.45f), h / 0.25f)
                    : Color.Lerp(new Color(0.5f, 0.95f, 0.45f), new Color(0.95f, 0.2f, 0.18f), Mathf.Clamp01((h - 0.25f) / 0.5f));
                float flick = 0.45f + 0.55f * Mathf.Max(0f, Mathf.Sin(t * (0.5f + 1.5f * colRand) + col * 1.7f));
                // Curtain brightness peaks low and decays upward with exp(−2.2h).
                float vert = SS(0f, 0.03f, h) * Mathf.Exp(-h * 2.2f);
                // Curtain ends taper to zero at x = ±1.
                float ends = Mathf.Pow(Mathf.Max(0f, 1f - x * x), 1.5f);
                float sz = Mathf.Max(height * 0.08f, spacing * 0.9f);
                L.Set(i, pL, sz, WithAlpha(c, 0.35f * on * flick * vert * ends), 0f);
            }
            L.End(n);
        }

        // ---------------- Audio / shake / screen ----------------
        private void UpdateAudioAndShake(Camera cam)
        {
            // No camera, no sound or shake.
            if (cam == null) return;
            // Closeness factor: 1 within 3R, falling as 3R/camDist beyond.
            float near = Mathf.Clamp01(3f * R / Mathf.Max(camDist, R));
            // High-altitude bursts count 40% toward the blast-wave weight.
            float airK = airW + 0.4f * hiW;
            if (airK < 0.25f)
            {
                // No blast wave: a single thump when the debris shell passes the camera.
                if (!nearShakeDone && camDist < ShellRadius(t) && camDist < 25f * R)
                {
                    // Thump fires once, when the shell passes the camera within 25R.
                    nearShakeDone = true;
                    float k = Mathf.Clamp01(6f * R / Mathf.Max(camDist, R));
                    // Muffled cutoff for the thump.
                    lowPass.cutoffFrequency = 320f;
                    if (crackSrc.clip != null && NukeFXManager.Instance.TryClaimBlastSound())
                    {
                        crackSrc.volume = Mathf.Max(0.15f, k) * 0.6f * s.volume * GameSettings.SHIP_VOLUME;
                        crackSrc.Play();
                    }
                    NukeFXManager.Instance.AddShake(0.6f * k + 0.05f, 1f + 2f * k);
                }
                return;
            }

            // The blast is heard when the shock front reaches the camera.
            if (soundPlayed || camDist > ShockRadius(t)) return;
            // Blast plays once, when the shock front passes the camera.
            soundPlayed = true;
            // Example: camDist = 11R gives 12R/12R = 1; 95R gives about 0.23. Floored at 0.08
            // before the volume settings.
            float vol = Mathf.Clamp01(Mathf.Pow(12f * R / (camDist + R), 0.7f));
            vol = Mathf.Max(vol, 0.08f) * s.volume * GameSettings.SHIP_VOLUME * Mathf.Clamp01(airK);
            // Cutoff falls from 22 kHz at the burst to 700 Hz at 40R; 20R gives about 11.35 kHz.
            lowPass.cutoffFrequency = Mathf.Lerp(22000f, 700f, Mathf.Clamp01(camDist / (40f * R)));
            // Clips play only when the manager grants the blast-sound claim; the shake below is
            // applied either way.
            if (NukeFXManager.Instance.TryClaimBlastSound())
            {
                if (crackSrc.clip != null)
                {
                    crackSrc.volume = vol;
                    crackSrc.Play();
                }
                if (rumbleSrc.clip != null)
                {
                    rumbleSrc.volume = vol * 0.9f;
                    rumbleSrc.Play();
                }
                if (boomSrc.clip != null)
                {
                    boomSrc.volume = vol * 0.8f;
                    boomSrc.Play();
                }
            }
            // Shake: a strong short one from closeness and a weak 12 s rumble.
            NukeFXManager.Instance.AddShake(near * airK, 1.5f + 3f * near);
            NukeFXManager.Instance.AddShake(0.2f * Mathf.Max(near, 0.15f) * airK, 12f);
        }

        // Screen flash and tint this burst contributes, reduced when off-screen or behind scenery.
        public void GetScreenContribution(out float flashAmount, out float tintAmount)
        {
            // Zero before detonation and without a camera.
            flashAmount = tintAmount = 0f;
            if (t < 0f || body == null) return;
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            if (cam == null) return;
            // Measured to the cap, or to the root if the cap is missing.
            Vector3 toFx = (cap != null ? cap.position : transform.position) - cam.transform.position;
            float dist = toFx.magnitude;
            float facing = Vector3.Dot(cam.transform.forward, toFx / Mathf.Max(1f, dist));
            // Off-screen bursts still give 30%.
            float vis = 0.3f + 0.7f * SS(-0.2f, 0.6f, facing);
            // Anything hit on layer bit 15 cuts the flash to 30%.
            if (Physics.Raycast(cam.transform.position, toFx, dist * 0.98f, 1 << 15)) vis *= 0.3f; // scenery in the way
            // Reach in units of R: 10 in air, 25 at high altitude, 60 in vacuum.
            float reach = 10f * R * airW + 25f * R * hiW + 60f * R * vacW;
            // Flash falls with distance past the reach, less steeply in vacuum.
            flashAmount = FlashIntensity(t) * Mathf.Clamp01(Mathf.Pow(reach / (dist + 1f), Mathf.Lerp(1.2f, 0.8f, vacW))) * vis;
            if (airFx)
                tintAmount = 0.35f * airW * Mathf.Pow(Glow(t), 0.8f) * Mathf.Clamp01(15f * R / (dist + 1f)) * vis;
            if (hiFx)
                tintAmount = Mathf.Max(tintAmount, 0.2f * hiW * HiGlow(t) * Mathf.Clamp01(15f * Rh / (dist + 1f)) * vis);
        }

        // ---------------- Lightning ----------------
        private void SetupLightning()
        {
            // Humidity lowers the yield threshold by up to 30% and raises the strike rate.
            float humid = prof.humidity;
            float minYield = s.lightningMinYield * Mathf.Lerp(1f, 0.7f, humid);
            // Lightning needs a mostly-air regime with airW above 0.5.
            lightningFx = airFx && s.lightning && W >= minYield && airW > 0.5f;
            if (!lightningFx) return;
            // Example: W = 1000, humidity 0.5 gives 0.22 strikes per second at full activity.
            lightningRate = 0.22f * Mathf.Pow(W / 1000f, 0.3f) * (0.5f + humid);
            lightningStart = Mathf.Max(2f, 1.5f * tauG);
            // Window lasts 60 × √yieldTimeScale seconds.
            lightningEnd = lightningStart + 60f * Mathf.Sqrt(yieldTimeScale);
        }

        private void BuildLightning(int seed)
        {
            // Nothing is created when lightning is off; lightningFx also gates the update.
            if (!lightningFx) return;
            boltRng = new System.Random(seed + 61);
            // First strike within 3 s after the start.
            nextStrike = lightningStart + Rand() * 3f;
            bolts = new LineRenderer[BoltPool];
            boltStart = new float[BoltPool];
            boltLen = new float[BoltPool];
            boltGain = new float[BoltPool];
            boltMid = new Vector3[BoltPool];
            boltStrokes = new int[BoltPool];
            for (int k = 0; k < BoltPool; k++)
            {
                GameObject go = new GameObject("LightningBolt" + k);
                go.transform.SetParent(transform, false);
                LineRenderer lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = NukeAssets.Bolt;
                lr.useWorldSpace = false;
                lr.positionCount = BoltPoints;
                lr.textureMode = LineTextureMode.Stretch;
                lr.alignment = LineAlignment.View;
                lr.numCapVertices = 0;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                // Bolt width tapers to 25% at the end.
                lr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.7f, 0.7f), new Keyframe(1f, 0.25f));
                lr.enabled = false;
                bolts[k] = lr;
                // Start time far in the past marks every slot free.
                boltStart[k] = -1000f;
            }

            GameObject lightGo = new GameObject("LightningLight");
            lightGo.transform.SetParent(transform, false);
            boltLight = lightGo.AddComponent<Light>();
            boltLight.type = LightType.Point;
            boltLight.color = new Color(0.78f, 0.82f, 1f);
            boltLight.intensity = 0f;
            boltLight.shadows = LightShadows.None;
            boltLight.enabled = false;
        }

        private float Rand()
        {
            // Every call advances the shared bolt RNG, so call order shapes each strike.
            return (float)boltRng.NextDouble();
        }

        private Vector3 StemPoint(float u)
        {
            // Ground-relative stem height shifted by groundY, since bolts live in root
            // coordinates.
            return new Vector3(0f, groundY + u * StemTop, 0f) + Lean(u);
        }

        private Vector3 CapUnderside(float frac, float angle)
        {
            // Point on the cap underside at a fraction of the ring radius; each call draws one
            // Rand.
            float r = 0.78f * capScale * capXZS * frac;
            float y = -capScale * capYS * (0.15f + 0.2f * Rand());
            return capPosL + new Vector3(Mathf.Cos(angle) * r, y, Mathf.Sin(angle) * r);
        }

        // Starts a strike in the oldest free bolt: cloud-to-cloud, cap-to-stem or along the stem.
        private void StartStrike()
        {
            // Oldest slot is the one with the earliest start.
            int slot = 0;
            for (int k = 1; k < BoltPool; k++)
                if (boltStart[k] < boltStart[slot]) slot = k;
            // Strike is skipped while that slot's bolt is still flashing.
            if (t - boltStart[slot] < boltLen[slot]) return;

            // Kinds: 50% cap to cap, 35% cap to stem, 15% along the stem.
            float kind = Rand();
            float angle = Rand() * 2f * Mathf.PI;
            Vector3 from, to;
            if (kind < 0.5f)
            {
                from = CapUnderside(0.5f + 0.5f * Rand(), angle);
                to = CapUnderside(0.4f + 0.6f * Rand(), angle + Mathf.PI * (0.35f + 0.6f * Rand()));
            }
            else if (kind < 0.85f)
            {
                from = CapUnderside(0.2f + 0.4f * Rand(), angle);
                to = StemPoint(0.35f + 0.4f * Rand());
            }
            else
            {
                float u = 0.25f + 0.3f * Rand();
                from = StemPoint(u + 0.35f);
                to = StemPoint(u);
            }
            // Fills boltPts before they are copied into the renderer.
            Jagged(from, to);

            LineRenderer bolt = bolts[slot];
            bolt.SetPositions(boltPts);
            // Bolt midpoint anchors its glow sprite and the lightning light.
            boltMid[slot] = boltPts[BoltPoints / 2];
            boltStart[slot] = t;
            // 1 to 3 return strokes.
            boltStrokes[slot] = 1 + (int)(Rand() * 3f);
            // Example: three strokes last 0.12 + 0.33 = 0.45 s.
            boltLen[slot] = 0.12f + 0.11f * boltStrokes[slot];
            boltGain[slot] = 0.7f + 0.6f * Rand();
            bolt.enabled = true;
        }

        // Midpoint displacement between the two ends, halving the span and damping the offset each pass.
        private void Jagged(Vector3 from, Vector3 to)
        {
            // Endpoints are fixed; the rest are filled by halving passes.
            boltPts[0] = from;
            boltPts[BoltPoints - 1] = to;
            float len = (to - from).magnitude;
            // Length floor of 1 avoids dividing by zero.
            Vector3 dir = (to - from) / Mathf.Max(1f, len);
            // Vertical bolts fall back to world right as the side axis.
            Vector3 side = Vector3.Cross(dir, Vector3.up);
            if (side.sqrMagnitude < 1e-4f) side = Vector3.right;
            side.Normalize();
            Vector3 side2 = Vector3.Cross(dir, side);
            float amp = len * 0.16f;
            // Spans 32, 16, 8, 4, 2 fill 1, 2, 4, 8, 16 midpoints: all 31 interior points.
            for (int span = BoltPoints - 1; span > 1; span /= 2)
            {
                for (int i = 0; i + span < BoltPoints; i += span)
                {
                    Vector3 mid = (boltPts[i] + boltPts[i + span]) * 0.5f;
                    mid += side * ((Rand() - 0.5f) * 2f * amp) + side2 * ((Rand() - 0.5f) * 2f * amp);
                    boltPts[i + span / 2] = mid;
                }
                // Offset shrinks by 0.52 each pass, ending near 1.2% of the bolt length.
                amp *= 0.52f;
            }
        }

        private void UpdateLightning()
        {
            // Activity drops from 1 to 0 over the lightning window.
            float activity = 1f - SS(lightningStart, lightningEnd, t);
            if (t > lightningStart && t < lightningEnd && t >= nextStrike)
            {
                StartStrike();
                float rate = Mathf.Max(0.02f, lightningRate * (0.25f + 0.75f * activity));
                // Exponential wait: rate 0.2 and Rand 0.5 give about 3.5 s, plus 0.3 s.
                nextStrike = t - Mathf.Log(Mathf.Max(0.001f, Rand())) / rate + 0.3f;
            }

            int n = boltGlow.Begin();
            float brightest = 0f;
            Vector3 lightPos = capPosL;
            // Bolt width has a 2 m floor and grows with cap size and camera distance.
            float width = Mathf.Max(capScale * 0.004f, camDist * 0.0012f, 2f);
            for (int k = 0; k < BoltPool; k++)
            {
                float age = t - boltStart[k];
                float level = 0f;
                // Only bolts within their stroke span get a level.
                if (age >= 0f && age < boltLen[k])
                {
                    // Return strokes, each a fast exponential flash.
                    for (int stroke = 0; stroke < boltStrokes[k]; stroke++)
                    {
                        // Strokes are spaced 0.09 s apart, each decaying within about 0.035 s.
                        float ts = age - stroke * 0.09f;
                        if (ts >= 0f) level = Mathf.Max(level, Mathf.Exp(-ts / 0.035f));
                    }
                    // Level follows FadeOut, so bolts dim with the cloud.
                    level *= boltGain[k] * FadeOut;
                }
                LineRenderer bolt = bolts[k];
                if (level < 0.01f)
                {
                    if (bolt.enabled) bolt.enabled = false;
                    // k is checked against n because boltGlow holds one sprite per slot.
                    if (k < n) boltGlow.Set(k, capPosL, 0f, new Color(0, 0, 0, 0), 0f);
                    continue;
                }
                if (!bolt.enabled) bolt.enabled = true;
                bolt.widthMultiplier = width * (0.6f + 0.4f * level);
                Color col = new Color(0.9f, 0.93f, 1f) * Mathf.Clamp01(level * 1.4f);
                col.a = 1f;
                bolt.startColor = col;
                bolt.endColor = col * 0.8f;
                if (k < n) boltGlow.Set(k, boltMid[k], capScale * 0.9f, new Color(0.62f, 0.68f, 1f, 0.3f * level), 0f);
                if (level > brightest)
                {
                    brightest = level;
                    lightPos = boltMid[k];
                }
            }
            boltGlow.End(n);

            // Light is on only while a bolt is bright.
            bool lit = brightest > 0.01f;
            if (boltLight.enabled != lit) boltLight.enabled = lit;
            if (lit)
            {
                boltLight.transform.localPosition = lightPos;
                boltLight.intensity = 6f * brightest;
                boltLight.range = Mathf.Clamp(capScale * 4f, 2000f, 120000f);
            }
        }

        public NukeCinematic()
        {
        }

        // One particle system whose particles are positioned by hand every frame.
        internal class Layer
        {
            /// <summary>
            /// Particle system driven by hand: particles never move by simulation.
            /// </summary>
            public readonly ParticleSystem ps;
            /// <summary>
            /// Four random streams per particle, fixed at creation from the seed.
            /// </summary>
            public readonly float[] r0, r1, r2, r3;
            /// <summary>
            /// Buffer for GetParticles and SetParticles.
            /// </summary>
            private readonly ParticleSystem.Particle[] buf;
            private readonly int count;
            private readonly Vector3[] sphereDirs;
            /// <summary>
            /// Small downward velocity used only in stretch mode.
            /// </summary>
            private readonly Vector3 streakVel;
            private bool spawned;

            /// <summary>
            /// Creates the particle system with emission and shape off, so particles appear only
            /// through Begin.
            /// </summary>
            public Layer(Transform parent, string name, Material mat, int n, int seed, bool hierarchyScale, float stretch = 0f)
            {
                count = n;
                GameObject go = new GameObject(name);
                go.transform.SetParent(parent, false);
                ps = go.AddComponent<ParticleSystem>();
                // Stop and clear right away so nothing plays on creation.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                var main = ps.main;
                main.playOnAwake = false;
                main.loop = true;
                main.duration = 10f;
                main.maxParticles = n;
                // Local simulation space, so particles move with the parent.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                // Hierarchy scaling lets cap layers grow with the cap scale.
                main.scalingMode = hierarchyScale ? ParticleSystemScalingMode.Hierarchy : ParticleSystemScalingMode.Local;
                // Very long lifetimes keep particles alive across the whole effect.
                main.startLifetime = 100000f;
                main.startSpeed = 0f;
                main.gravityModifier = 0f;
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

                var emission = ps.emission;
                // Emission is off; Begin emits once.
                emission.enabled = false;
                var shape = ps.shape;
                shape.enabled = false;

                // Smoke gets a 2×2 sheet with a random tile per particle.
                if (mat == NukeAssets.Smoke)
                {
                    // 2x2 smoke sheet, a random tile per particle
                    var sheet = ps.textureSheetAnimation;
                    sheet.enabled = true;
                    sheet.mode = ParticleSystemAnimationMode.Grid;
                    sheet.numTilesX = 2;
                    sheet.numTilesY = 2;
                    sheet.animation = ParticleSystemAnimationType.WholeSheet;
                    sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f, 0.999f);
                    sheet.cycleCount = 1;
                }

                var renderer = go.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = mat;
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                if (stretch > 0f)
                {
                    renderer.renderMode = ParticleSystemRenderMode.Stretch;
                    renderer.lengthScale = stretch;
                    renderer.velocityScale = 0f;
                    streakVel = Vector3.down * 0.01f;
                }
                // Distance sorting blends near puffs over far ones.
                renderer.sortMode = ParticleSystemSortMode.Distance;
                renderer.minParticleSize = 0f;
                renderer.maxParticleSize = 100f;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // The renderer starts disabled; Begin switches it on with the first emission.
                renderer.enabled = false;

                // Buffers and random streams sized n.
                buf = new ParticleSystem.Particle[n];
                r0 = new float[n];
                r1 = new float[n];
                r2 = new float[n];
                r3 = new float[n];
                sphereDirs = new Vector3[n];
                // Same seed gives the same streams.
                var rng = new System.Random(seed);
                for (int i = 0; i < n; i++)
                {
                    r0[i] = (float)rng.NextDouble();
                    r1[i] = (float)rng.NextDouble();
                    r2[i] = (float)rng.NextDouble();
                    r3[i] = (float)rng.NextDouble();
                    // uniform direction on the unit sphere
                    float z = (float)rng.NextDouble() * 2f - 1f;
                    float az = (float)rng.NextDouble() * 2f * Mathf.PI;
                    // Uniform z with a uniform azimuth gives directions uniform over the sphere.
                    float rxy = Mathf.Sqrt(1f - z * z);
                    sphereDirs[i] = new Vector3(rxy * Mathf.Cos(az), z, rxy * Mathf.Sin(az));
                }
            }

            public Vector3 SphereDir(int i)
            {
                return sphereDirs[i];
            }

            public int Count
            {
                get { return count; }
            }

            /// <summary>
            /// Toggles the renderer only when it changes.
            /// </summary>
            public void SetVisible(bool on)
            {
                var renderer = ps.GetComponent<ParticleSystemRenderer>();
                if (renderer.enabled != on) renderer.enabled = on;
            }

            // Emits all particles once, then returns the current particle count.
            public int Begin()
            {
                // First call emits all particles once and enables the renderer.
                if (!spawned)
                {
                    spawned = true;
                    SetVisible(true);
                    ps.Play();
                    var emit = new ParticleSystem.EmitParams
                    {
                        position = Vector3.zero,
                        velocity = Vector3.zero,
                        startSize = 0.001f,
                        startLifetime = 100000f,
                        startColor = new Color32(0, 0, 0, 0)
                    };
                    // Emitted invisible; Set gives them real values the same frame.
                    ps.Emit(emit, count);
                }
                // Returns the live count, which Set indexes and End writes back.
                return ps.GetParticles(buf);
            }

            /// <summary>
            /// i must be below the count from Begin.
            /// </summary>
            public void Set(int i, Vector3 pos, float size, Color col, float rotDeg)
            {
                buf[i].position = pos;
                buf[i].velocity = streakVel;
                // Sizes below 0 become 0.
                buf[i].startSize = Mathf.Max(0f, size);
                buf[i].startColor = col;
                buf[i].rotation = rotDeg;
                // Lifetime reset each frame, so particles never expire.
                buf[i].remainingLifetime = 100000f;
            }

            public void End(int n)
            {
                // Writes the n placed particles back to the system.
                ps.SetParticles(buf, n);
            }
        }
    }
}
