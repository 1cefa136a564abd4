/*
 * Draws the ground aftermath of a blast and tracks the fallout dose of crews. NukeGroundEffects is
 * created by Spawn, and Setup anchors it at the epicentre, works out the lifetimes and builds the
 * scorch mesh and the fires. After that, LateUpdate turns elapsed time and daylight into the
 * values UpdateDecal and UpdateFires apply each frame, and destroys the object when its life ends
 * or the body changes. NukeRadiation sums the dose rates of NukeFallout.Active at every loaded
 * vessel twice a second and adds them to static per-name tables, from which it warns, kills and
 * drains probes. NukeDoseScenario saves those tables into the game and loads them back.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BDNukes
{
    // Gameplay effects of a ground nuke: a scorch decal on the terrain, an afterglow on the same
    // mesh, and lingering fires with smoke columns. Everything hangs under one anchor held on the
    // ground at the epicentre and oriented to the local surface normal.
    internal class NukeGroundEffects : MonoBehaviour
    {
        /// <summary>
        /// p is the blast description passed to Spawn; s is the settings object read once in Setup.
        /// </summary>
        NukeAftermathParams p;
        NukeSettings s;
        /// <summary>
        /// t is seconds since the effects began (spawn time plus delay), life is when the object
        /// destroys itself, fireLife is when fires end, and glowTau is the afterglow's decay time
        /// constant.
        /// </summary>
        float t, life, fireLife, glowTau;
        /// <summary>
        /// Set each frame in LateUpdate, from 0 at night to 1 in daylight; it dims the glows and
        /// brightens the scorch and smoke.
        /// </summary>
        float daylight;

        Transform decal;
        Material scorchMat, glowMat;
        MeshRenderer scorchRend, glowRend;
        /// <summary>
        /// Built only in BuildFires, so fireGlow stays null when fires are off and LateUpdate then
        /// skips UpdateFires.
        /// </summary>
        NukeCinematic.Layer fireGlow, smoke;
        /// <summary>
        /// Indexed by fire; colHeight is indexed by column, and column i rises from fire i.
        /// </summary>
        Vector3[] firePos;
        float[] fireIgnite, fireSize;
        float[] colHeight;
        int nFires, nCols;
        /// <summary>
        /// The smoke layer holds nCols * 18 puffs, and puff j belongs to column j / 18.
        /// </summary>
        const int PuffsPerColumn = 18;
        const float SmokeRiseTime = 50f;
        Light fireLight;
        /// <summary>
        /// Latches once t passes fireLife, so the layers and light are switched off only once.
        /// </summary>
        bool firesDone;

        // Particles the module draws for its fires: two glow planes per fire plus the smoke puffs
        // of each column.
        public static int BaseParticles(bool fires) => fires ? 260 : 0;

        /// <summary>
        /// Setup runs right after AddComponent; from then on the object manages its own lifetime
        /// and destruction.
        /// </summary>
        public static void Spawn(NukeAftermathParams p)
        {
            var go = new GameObject("BDNukes_GroundEffects");
            go.AddComponent<NukeGroundEffects>().Setup(p);
        }

        /// <summary>
        /// Anchor must run before BuildDecal and BuildFires, because GroundPoint converts through
        /// this transform.
        /// </summary>
        void Setup(NukeAftermathParams prm)
        {
            p = prm;
            s = NukeSettings.Current;
            Anchor();

            // Scales the configured duration by p.W: p.W = 20 gives factor 1, and p.W = 20000
            // gives 1000^0.1 ≈ 2.0, clamped to 1.6.
            fireLife = s.fireDuration * Mathf.Clamp(Mathf.Pow(p.W / 20f, 0.1f), 0.7f, 1.6f);
            // p.W = 20 gives 25 s; p.W = 20000 gives 1000^0.2 ≈ 3.98, clamped to 3, so 75 s.
            glowTau = 25f * Mathf.Clamp(Mathf.Pow(p.W / 20f, 0.2f), 0.6f, 3f);
            // Lasts as long as the longest enabled effect, with the afterglow counted for six time
            // constants; with nothing enabled life is 0 and LateUpdate destroys the object on its
            // first frame past the delay.
            life = Mathf.Max(p.scorch ? s.scorchLifetime : 0f, p.fires ? fireLife : 0f,
                p.afterglow ? 6f * glowTau : 0f);

            // Fires use seed + 7 so their random stream differs from the decal's.
            int seed = Random.Range(0, 100000);
            if (p.scorch)
                BuildDecal(seed);
            if (p.fires)
                BuildFires(seed + 7);
            // Removed again in OnDestroy.
            GameEvents.onGameSceneLoadRequested.Add(OnSceneChange);
        }

        void OnSceneChange(GameScenes scene) => Destroy(gameObject);

        /// <summary>
        /// Frees what was made at runtime: both materials, plus the scorch mesh and its afterglow
        /// copy, which sits in a child of the decal and so is found by GetComponentsInChildren.
        /// </summary>
        void OnDestroy()
        {
            GameEvents.onGameSceneLoadRequested.Remove(OnSceneChange);
            if (scorchMat != null)
                Destroy(scorchMat);
            if (glowMat != null)
                Destroy(glowMat);
            if (decal != null)
                foreach (var mf in decal.GetComponentsInChildren<MeshFilter>(true))
                    if (mf != null && mf.sharedMesh != null)
                        Destroy(mf.sharedMesh);
        }

        /// <summary>
        /// Cubic smoothstep: 0 for x ≤ a, 1 for x ≥ b, eased between; SS(0, 4, 2) = 0.5.
        /// </summary>
        static float SS(float a, float b, float x)
        {
            float u = Mathf.Clamp01((x - a) / (b - a));
            return u * u * (3f - 2f * u);
        }

        // Hold this game object on the ground under the blast, its up along the surface normal and
        // its forward toward the body's north pole (or any horizontal direction at the poles).
        void Anchor()
        {
            // Also called every frame from LateUpdate, so the anchor follows the body's world
            // position and rotation.
            var body = p.body;
            Vector3 surface = (Vector3)body.GetWorldSurfacePosition(p.lat, p.lon, p.groundAlt);
            transform.position = surface;
            Vector3 up = (surface - (Vector3)body.position).normalized;
            // The surface point at latitude 90 gives the direction to the north pole.
            Vector3 north = ((Vector3)(body.GetWorldSurfacePosition(90d, 0d, 0d) - body.position)).normalized;
            Vector3 fwd = Vector3.ProjectOnPlane(north, up);
            // At a pole the north direction is parallel to up and its projection vanishes, so
            // world forward is projected instead.
            if (fwd.sqrMagnitude < 1e-6f)
                fwd = Vector3.ProjectOnPlane(Vector3.forward, up);
            transform.rotation = Quaternion.LookRotation(fwd.normalized, up);
        }

        // This epicentre-local point snapped to the terrain, or to sea level over the ocean, back in
        // local coordinates. water reports whether the point lies over the ocean.
        Vector3 GroundPoint(float x, float z, out bool water)
        {
            var body = p.body;
            Vector3 world = transform.TransformPoint(new Vector3(x, 0f, z));
            double lat = body.GetLatitude(world), lon = body.GetLongitude(world);
            // Without a pqsController, every point takes the epicentre's ground altitude.
            double alt = body.pqsController != null ? body.TerrainAltitude(lat, lon) : p.groundAlt;
            // A point counts as water only on a body with an ocean and terrain below sea level; it
            // is then lifted to sea level.
            water = body.ocean && alt < 0.0;
            if (water)
                alt = 0.0;
            return transform.InverseTransformPoint((Vector3)body.GetWorldSurfacePosition(lat, lon, alt));
        }

        // One disc mesh of rings around the centre, draped on the terrain: a pale flash-burnt centre,
        // a dark scorch, and a brown rim, its edge torn by azimuthal streaks so it is never a clean circle.
        void BuildDecal(int seed)
        {
            // All decal randomness comes from this seed; each phase spans about one full turn.
            var rng = new System.Random(seed);
            float ph1 = (float)rng.NextDouble() * 6.3f, ph2 = (float)rng.NextDouble() * 6.3f,
                ph3 = (float)rng.NextDouble() * 6.3f;
            // The weights 0.5, 0.3 and 0.2 sum to 1, so the inner sum lies in [-1, 1] and Streak
            // lies in [0, 1]; frequencies 7, 13 and 29 make uneven lobes around the circle.
            float Streak(float a) => 0.5f + 0.5f *
                (0.5f * Mathf.Sin(7f * a + ph1) + 0.3f * Mathf.Sin(13f * a + ph2) +
                    0.2f * Mathf.Sin(29f * a + ph3));

            // particleDensity 1 gives 22 rings of 66 sides, so 1 + 22 * 66 = 1453 vertices; the
            // clamp keeps between 10 and 40 rings.
            int rings = Mathf.Clamp(Mathf.RoundToInt(22f * Mathf.Sqrt(s.particleDensity)), 10, 40);
            int sides = rings * 3;
            int verts = 1 + rings * sides;
            var vs = new Vector3[verts];
            var uv = new Vector2[verts];
            var col = new Color[verts];
            var fireCol = new Color[verts];
            float rS = p.rScorch, rO = p.rOuter;

            // The texture tiles a few times across the mesh, more often for a wide outer radius.
            float uvScale = Mathf.Max(2f, rO / Mathf.Max(SmokeRiseTime, rS * 0.4f));
            var mid = new Color(0.05f, 0.045f, 0.04f);
            var rim = new Color(0.24f, 0.17f, 0.11f);
            var center = new Color(0.88f, 0.85f, 0.78f);

            for (int i = 0; i < verts; i++)
            {
                float r;
                float ang;
                if (i == 0)
                { r = 0f; ang = 0f; }
                else
                {
                    // Vertex 0 is the centre, and the rest run ring by ring: with 66 sides, i = 67
                    // is ring 2, slot 0.
                    int ring = (i - 1) / sides + 1, slot = (i - 1) % sides;
                    // The power 1.3 packs rings toward the centre; the last ring lies exactly at
                    // rOuter.
                    r = rO * Mathf.Pow((float)ring / rings, 1.3f);
                    ang = slot / (float)sides * 2f * Mathf.PI;
                }

                float ca = Mathf.Cos(ang), sa = Mathf.Sin(ang);
                vs[i] = GroundPoint(ca * r, sa * r, out bool water);
                uv[i] = new Vector2(ca * r / rO * uvScale, sa * r / rO * uvScale);

                // This local t shadows the time field and is the radius in units of rScorch.
                float streak = Streak(ang), t = r / rS;
                // the scorch, with a faint belt of loose ash just outside it
                float cap = 1f - SS(0.70f, 1.15f, t + 0.18f * (streak - 0.5f));
                // The ash belt starts at 0.85 rScorch, peaks toward 1.30 and thins on the way to
                // rOuter.
                float ring2 = t < 0.85f ? 0f
                    : 0.24f * SS(0.85f, 1.30f, t) * Mathf.Pow(1f - SS(rS, rO, r), 1.5f) * (0.55f + 0.45f * streak);
                Color bc = Color.Lerp(rim, mid, SS(0.20f, 0.90f, cap));
                // For cap ≥ 2/3 the lerp is saturated; cap = 1 gives the dark mid colour and cap =
                // 0 the pale colour, which shows only where ring2 gives alpha.
                Color c = Color.Lerp(center, bc, Mathf.Min(1f, cap * 1.5f));

                // nothing on water, and the outermost ring stays clear so the edge fades out
                c.a = water || i > verts - sides - 1 ? 0f : Mathf.Max(0.9f * cap, ring2);
                col[i] = c;

                // the afterglow: hottest in the middle, torn by the same streaks, none on water
                float ring3 = (1f - SS(0.3f, 1.05f, t)) * (0.6f + 0.4f * streak) * (water ? 0f : 1f);
                fireCol[i] = new Color(1f, 0.30f, 0.07f) * ring3;
            }

            // One fan triangle per side plus two per quad between rings; 22 rings of 66 sides give
            // (66 + 21 * 132) * 3 indices.
            int[] tris = new int[(sides + (rings - 1) * sides * 2) * 3];
            int ti = 0;
            for (int i = 0; i < sides; i++)
            {
                // The fan uses the same clockwise order, seen from above, as the ring quads below.
                tris[ti++] = 0;
                tris[ti++] = 1 + (i + 1) % sides;
                tris[ti++] = 1 + i;
            }

            for (int ring = 1; ring < rings; ring++)
            {
                // cur is the first vertex of the inner ring of this band, and outer is the first
                // vertex of the next ring out.
                int cur = 1 + (ring - 1) * sides, outer = 1 + ring * sides;
                for (int i = 0; i < sides; i++)
                {
                    int j = (i + 1) % sides;
                    tris[ti++] = cur + i;
                    tris[ti++] = cur + j;
                    tris[ti++] = outer + i;
                    tris[ti++] = cur + j;
                    tris[ti++] = outer + j;
                    tris[ti++] = outer + i;
                }
            }

            var mesh = new Mesh { name = "BDNukesScorch" };
            mesh.vertices = vs;
            mesh.uv = uv;
            mesh.colors = col;
            mesh.triangles = tris;
            mesh.RecalculateBounds();

            var go = new GameObject("Scorch");
            go.transform.SetParent(transform, false);
            decal = go.transform;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            scorchRend = go.AddComponent<MeshRenderer>();
            scorchMat = NukeAssets.MakeDecalMaterial(false);
            SoftOff(scorchMat);
            scorchRend.sharedMaterial = scorchMat;
            NoShadows(scorchRend);
            // Stays hidden until UpdateDecal's fade turns it on.
            scorchRend.enabled = false;

            // The after-glow rides on a copy of the same mesh, with its own colours
            if (p.afterglow)
            {
                // A copy, so giving it the glow colours leaves the scorch mesh unchanged;
                // OnDestroy frees both.
                var fmesh = Object.Instantiate(mesh);
                fmesh.colors = fireCol;
                var fgo = new GameObject("Afterglow");
                // Parented to the decal, so it shares the decal's lift above the ground.
                fgo.transform.SetParent(decal, false);
                fgo.AddComponent<MeshFilter>().sharedMesh = fmesh;
                glowRend = fgo.AddComponent<MeshRenderer>();
                glowMat = NukeAssets.MakeDecalMaterial(true);
                SoftOff(glowMat);
                glowRend.sharedMaterial = glowMat;
                NoShadows(glowRend);
                glowRend.enabled = false;
            }
        }

        /// <summary>
        /// Sets _InvFade to 5 only on shaders that have the property.
        /// </summary>
        static void SoftOff(Material m)
        {
            if (m.HasProperty("_InvFade"))
                m.SetFloat("_InvFade", 5f);
        }

        static void NoShadows(Renderer r)
        {
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        void UpdateDecal(float camDist)
        {
            // Lifts the decal more when the camera is far: 10000 gives 1 + 30 = 31, and the cap of
            // 300 is reached near 99700.
            decal.localPosition = new Vector3(0f, Mathf.Clamp(1f + 0.003f * camDist, 1f, 300f), 0f);

            // Fades in over the first 0.6 s and out over the last 30% of scorchLifetime; for 300 s
            // the fade-out runs from 210 s to 300 s.
            float fade = SS(0f, 0.6f, t) * (1f - SS(0.7f * s.scorchLifetime, s.scorchLifetime, t));
            bool scorchOn = fade > 0.002f;
            // The enabled flag is written only when it changes.
            if (scorchRend.enabled != scorchOn)
                scorchRend.enabled = scorchOn;
            if (scorchOn)
            {
                // Ranges from 0.15 at night to 0.5 in daylight.
                float gm = 0.5f * (0.3f + 0.7f * daylight);
                scorchMat.SetColor("_TintColor", new Color(gm, gm, gm, 0.5f * fade));
            }

            if (glowRend != null)
            {
                // Decays as e^(-t/glowTau), down to 0.37 after one glowTau, and is cut to 15% in
                // full daylight.
                float glow = SS(0f, 0.5f, t) * Mathf.Exp(-t / glowTau)
                             * Mathf.Lerp(1f, 0.15f, daylight);
                // Six time constants (e^-6 ≈ 0.0025) is the same limit used in life.
                bool glowOn = glow > 0.004f && t < 6f * glowTau;
                if (glowRend.enabled != glowOn)
                    glowRend.enabled = glowOn;
                if (glowOn)
                    glowMat.SetColor("_TintColor", new Color(0.5f * glow, 0.5f * glow, 0.5f * glow, 0.5f));
            }
        }

        // ---------------------------------------------------------------------
        // Fires: glowing flecks scattered over the blast zone, one flickering light
        // over the district, and a column of smoke puffs rising from the first few
        // fires and drifting on the wind.
        // ---------------------------------------------------------------------
        void BuildFires(int seed)
        {
            var rng = new System.Random(seed);
            // particleScale 1 gives 40 fires and 10 columns; there are at least 4 fires, 2 to 16
            // columns, and never more columns than fires.
            nFires = Mathf.Max(4, Mathf.RoundToInt(40f * p.particleScale));
            nCols = Mathf.Clamp(Mathf.RoundToInt(10f * p.particleScale), 2, 16);
            nCols = Mathf.Min(nCols, nFires);
            firePos = new Vector3[nFires];
            fireIgnite = new float[nFires];
            fireSize = new float[nFires];
            colHeight = new float[nCols];
            // Fires sit between half the scorch radius and 95% of the outer radius.
            float innerR = 0.5f * p.rScorch, outerR = 0.95f * p.rOuter;
            // 1.2% of the outer radius, kept between 12 and 250.
            float baseSize = Mathf.Clamp(0.012f * p.rOuter, 12f, 250f);
            for (int i = 0; i < nFires; i++)
            {
                bool water = true;
                Vector3 c = Vector3.zero;
                // Up to four draws; the loop stops at the first point on land.
                for (int tr = 0; tr < 4 && water; tr++)
                {
                    // The square root of a uniform draw pushes radii toward the outer edge.
                    float r = Mathf.Lerp(innerR, outerR, Mathf.Sqrt((float)rng.NextDouble()));
                    float a = (float)rng.NextDouble() * 2f * Mathf.PI;
                    c = GroundPoint(Mathf.Cos(a) * r, Mathf.Sin(a) * r, out water);
                }

                firePos[i] = c;
                // a fire that found no land in four tries stays out
                fireSize[i] = water ? 0f : baseSize * (0.6f + 0.8f * (float)rng.NextDouble());
                // fires catch over the first few seconds, and the first nCols carry a smoke column
                fireIgnite[i] = (float)rng.NextDouble() * 6f;
                if (i < nCols)
                    colHeight[i] = Mathf.Clamp(0.25f * p.rOuter, 200f, 6000f) * (0.6f + 0.6f * (float)rng.NextDouble());
            }

            fireGlow = new NukeCinematic.Layer(transform, "Fires", NukeAssets.Glow,
                2 * nFires, seed + 1, false, 0f);
            smoke = new NukeCinematic.Layer(transform, "FireSmoke", NukeAssets.Smoke,
                nCols * PuffsPerColumn, seed + 2, false, 0f);
            var lgo = new GameObject("FireLight");
            lgo.transform.SetParent(transform, false);
            // Raised 5% of the outer radius, between 30 and 800.
            lgo.transform.localPosition =
                new Vector3(0f, Mathf.Clamp(0.05f * p.rOuter, 30f, 800f), 0f);
            fireLight = lgo.AddComponent<Light>();
            fireLight.type = LightType.Point;
            fireLight.color = new Color(1f, 0.55f, 0.22f);
            fireLight.range = 1.5f * p.rOuter;
            // Starts dark; UpdateFires sets the intensity every frame.
            fireLight.intensity = 0f;
            fireLight.shadows = LightShadows.None;
        }

        // A fire flares up over its first seconds, then dies down across the second half of the
        // fire lifetime, weakening steadily along the way.
        float FireLevel(int i)
        {
            // Zero before ignition and for fires without land. With fireLife 100, t = 75 and
            // ignition at 5, the terms give 1 * 0.5 * 0.55 = 0.275.
            float age = t - fireIgnite[i];
            return age <= 0f || fireSize[i] <= 0f
                ? 0f
                : SS(0f, 4f, age) * (1f - SS(0.5f * fireLife, fireLife, t)) * Mathf.Lerp(1f, 0.4f, t / fireLife);
        }

        /// <summary>
        /// Runs while t ≤ fireLife; once past it, hides the layers and light a single time and then
        /// returns at once.
        /// </summary>
        void UpdateFires()
        {
            if (firesDone)
                return;
            if (t > fireLife)
            {
                firesDone = true;
                fireGlow.SetVisible(false);
                smoke.SetVisible(false);
                fireLight.enabled = false;
                return;
            }

            float glowGain = Mathf.Lerp(1f, 0.35f, daylight);
            // Only slots below the count Begin returns are written, and End receives the same
            // count.
            int nG = fireGlow.Begin();
            float litSum = 0f;
            for (int i = 0; i < nFires; i++)
            {
                float level = FireLevel(i);
                litSum += level;
                // The product of sines lies in [-1, 1], so flick stays between 0.5 and 1; the
                // per-slot r0 and r1 values are indexed here by fire.
                float flick = 0.75f + 0.25f
                               * Mathf.Sin(t * (6f + 3f * fireGlow.r0[i]) + i) * Mathf.Sin(t * (2.3f + fireGlow.r1[i]) + 2f * i);
                // The planes are centred 30% of the fire size above the ground.
                Vector3 c = firePos[i] + new Vector3(0f, 0.3f * fireSize[i], 0f);
                // a hot flame core and a broad dim glow, two planes per fire
                if (2 * i < nG)
                    fireGlow.Set(2 * i, c, fireSize[i] * (0.8f + 0.2f * flick),
                        new Color(1f, 0.72f, 0.32f, level * flick * (0.5f + 0.5f * glowGain)),
                        fireGlow.r2[i] * 360f);
                if (2 * i + 1 < nG)
                    fireGlow.Set(2 * i + 1, c, fireSize[i] * 3.5f,
                        new Color(1f, 0.30f, 0.10f, 0.25f * level * flick * glowGain), 0f);
            }

            fireGlow.End(nG);

            // One small light over the whole district, flickering
            float avgLit = litSum / Mathf.Max(1, nFires);
            fireLight.intensity = 1.6f * avgLit * glowGain * (0.85f + 0.15f * Mathf.Sin(t * 7f));

            // Each column is a looping set of puffs: they rise to the column height, grow,
            // drift on the low wind and thin out at the top.
            int nS = smoke.Begin();
            // Constant across puffs this frame; each puff travels with it for its age times
            // SmokeRiseTime.
            Vector3 drift = p.wind.Dir(t) * p.wind.lowSpeed;  // the low wind at the district
            float bright = 0.4f + 0.55f * daylight;
            for (int j = 0; j < nS; j++)
            {
                // Column ci rises from fire ci, so a column dies with its fire.
                int ci = j / PuffsPerColumn;
                float fr = smoke.r0[j];
                float phase = smoke.r1[j], info = smoke.r2[j], spin = smoke.r3[j];
                float lit = FireLevel(ci);
                // Puffs of a dead or absent fire are written with zero size and alpha.
                if (lit <= 0.01f)
                {
                    smoke.Set(j, Vector3.zero, 0f, new Color(0f, 0f, 0f, 0f), 0f);
                    continue;
                }

                // A looping age from 0 to 1; one cycle takes SmokeRiseTime / (0.8 + 0.4 * spin)
                // seconds, e.g. 50 s at spin 0.5, and fr staggers the puffs along the column.
                float age = Mathf.Repeat(fr + t / SmokeRiseTime * (0.8f + 0.4f * spin), 1f);
                float ht = colHeight[ci];
                // Grows from 0.4 to 2.0 times its start size as it climbs.
                float size = fireSize[ci] * 2.2f * (0.4f + 1.6f * age) * (0.8f + 0.4f * info);
                float ang = phase * 2f * Mathf.PI;
                // An outward offset along a fixed angle, the climb to the column height, and the
                // wind drift all grow with age.
                Vector3 c = firePos[ci] + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (0.3f * size * age)
                               + new Vector3(0f, age * ht + 0.3f * fireSize[ci], 0f)
                               + drift * (age * SmokeRiseTime);
                // young puffs are lit orange from the fire below
                Color cs = new Color(0.21f, 0.2f, 0.19f) * bright
                    + new Color(1f, 0.42f, 0.12f) * (0.45f * lit * Mathf.Pow(1f - age, 3f) * glowGain);
                // Fades in over the first 8% of the cycle and out over the last 40%.
                cs.a = Mathf.Clamp01(0.55f * lit * SS(0f, 0.08f, age) * (1f - SS(0.6f, 1f, age)));
                smoke.Set(j, c, size, cs, spin * 360f);
            }

            smoke.End(nS);
        }

        /// <summary>
        /// During the delay t is negative and nothing is drawn; the renderers start disabled.
        /// </summary>
        void LateUpdate()
        {
            // Ends the effects when the body is gone or the flight is around another body.
            if (p.body == null || FlightGlobals.currentMainBody != p.body)
            {
                Destroy(gameObject);
                return;
            }

            t = Time.time - p.spawnTime - p.delay;
            if (t < 0f)
                return;
            if (t > life)
            {
                Destroy(gameObject);
                return;
            }

            Anchor();
            Vector3 sunDir = Planetarium.fetch != null && Planetarium.fetch.Sun != null
                ? ((Vector3)Planetarium.fetch.Sun.position - transform.position).normalized
                : Vector3.up;
            // The sun at the horizon gives 0.3; a sun direction dotting 0.233 or more with up
            // gives full daylight, and below about -0.1 it gives 0.
            daylight = Mathf.Clamp01(Vector3.Dot(sunDir, transform.up) * 3f + 0.3f);

            var cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            // Without a flight camera, a distance of 100000 puts the decal lift at its 300 cap.
            float camDist = cam != null
                ? (cam.transform.position - transform.position).magnitude
                : 100000f;
            if (decal != null)
                UpdateDecal(camDist);
            if (fireGlow != null)
                UpdateFires();
        }
    }

    // Fallout radiation: every crew member of a loaded vessel inside a fallout field accumulates a
    // dose, is warned at the sickness dose and dies at the lethal one. Unmanned probe cores lose
    // electric charge in proportion to the dose rate. Also plays the Geiger counter.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    internal class NukeRadiation : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points to this instance.
        /// </summary>
        public static NukeRadiation Instance { get; private set; }

        /// <summary>
        /// Seconds between dose updates.
        /// </summary>
        const float Tick = 0.5f;
        /// <summary>
        /// 0 until the first tick, which Update detects to use a plain Tick for dt.
        /// </summary>
        float nextTick;
        /// <summary>
        /// Re-armed once the active rate drops below 0.01.
        /// </summary>
        bool warnedRate;
        float nextClick;
        AudioSource geiger;

        // Dose rate at the active vessel, refreshed each tick (Sv/h)
        public float ActiveRate { get; private set; }

        // Dose and warning are per kerbal name and are kept in the save.
        static readonly Dictionary<string, float> doses = new Dictionary<string, float>();
        /// <summary>
        /// Static, so these tables outlive the flight scene; the sickness message is shown at most
        /// once per name until LoadDoses replaces the tables.
        /// </summary>
        static readonly HashSet<string> warned = new HashSet<string>();

        /// <summary>
        /// 0 for a null crew member or a name with no recorded dose.
        /// </summary>
        public static float DoseOf(ProtoCrewMember c) =>
            c != null && doses.TryGetValue(c.name, out var d) ? d : 0f;

        /// <summary>
        /// One KERBAL node per dose entry; "R" with the invariant culture reloads the exact value
        /// in any locale.
        /// </summary>
        internal static void SaveDoses(ConfigNode node)
        {
            foreach (var kv in doses)
            {
                var n = node.AddNode("KERBAL");
                n.AddValue("name", kv.Key);
                n.AddValue("dose", kv.Value.ToString("R", CultureInfo.InvariantCulture));
                n.AddValue("warned", warned.Contains(kv.Key));
            }
        }

        /// <summary>
        /// Replaces both tables; entries with no name, an unreadable dose or a dose ≤ 0 are
        /// dropped.
        /// </summary>
        internal static void LoadDoses(ConfigNode node)
        {
            doses.Clear();
            warned.Clear();
            foreach (var n in node.GetNodes("KERBAL"))
            {
                string name = n.GetValue("name");
                float d = 0f;
                bool w = false;
                if (string.IsNullOrEmpty(name) || !n.TryGetValue("dose", ref d) || d <= 0f)
                    continue;
                doses[name] = d;
                if (n.TryGetValue("warned", ref w) && w)
                    warned.Add(name);
            }
        }

        /// <summary>
        /// A 2D, non-looping source, played only through PlayOneShot.
        /// </summary>
        void Awake()
        {
            Instance = this;
            var go = new GameObject("BDNukes_Geiger");
            go.transform.SetParent(transform, false);
            geiger = go.AddComponent<AudioSource>();
            geiger.playOnAwake = false;
            geiger.spatialBlend = 0f;
            geiger.loop = false;
        }

        void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Height above ground is 0 when landed or splashed; the rate is the sum of every active
        /// field's DoseRate at the vessel's centre of mass.
        /// </summary>
        static float RateAt(Vessel v)
        {
            // Over an ocean the height is measured from sea level, not from the seabed
            double terr = v.terrainAltitude;
            if (v.mainBody != null && v.mainBody.ocean && terr < 0d)
                terr = 0d;
            float alt = (v.Landed || v.Splashed) ? 0f : (float)(v.altitude - terr);
            float rate = 0f;
            var where = (Vector3)v.CoMD;
            var list = NukeFallout.Active;
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null)
                    rate += list[i].DoseRate(where, Mathf.Max(0f, alt));
            return rate;
        }

        void Update()
        {
            var s = NukeSettings.Current;
            if (Time.time >= nextTick)
            {
                // Time since the previous tick, capped at 2 s; a tick that runs 0.3 s late gives
                // dt = 0.8.
                float dt = nextTick > 0f ? Mathf.Min(Time.time - nextTick + Tick, 2f) : Tick;
                nextTick = Time.time + Tick;
                // Reset every tick, so it reads 0 when radiation is off, no fields exist or the
                // active vessel is not loaded.
                ActiveRate = 0f;
                if (s.falloutRadiation && NukeFallout.Active.Count > 0)
                    TickDose(dt, s);
            }

            UpdateGeiger(s);
        }

        /// <summary>
        /// Deaths are gathered during the sweep and applied afterward, since Kill removes crew from
        /// the lists being iterated.
        /// </summary>
        readonly System.Collections.Generic.List<
            System.Collections.Generic.KeyValuePair<Part, ProtoCrewMember>> kills = new
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Part,
                ProtoCrewMember>>();

        void TickDose(float dt, NukeSettings s)
        {
            kills.Clear();
            var vessels = FlightGlobals.VesselsLoaded;
            for (int v = 0; v < vessels.Count; v++)
            {
                Vessel vessel = vessels[v];
                if (vessel == null || vessel.state == Vessel.State.DEAD)
                    continue;
                float rate = RateAt(vessel);
                if (vessel == FlightGlobals.ActiveVessel)
                    ActiveRate = rate;
                if (rate < 1e-4f)
                    continue;
                // Sv/h times seconds over 3600 gives Sv: 2 Sv/h for 0.5 s adds about 0.00028 Sv.
                float doseAdd = rate * dt / 3600f;

                bool isActive = vessel == FlightGlobals.ActiveVessel;
                int partCount = vessel.parts.Count;
                for (int pIdx = 0; pIdx < partCount; pIdx++)
                {
                    Part part = vessel.parts[pIdx];
                    var crew = part.protoModuleCrew;
                    for (int k = 0; k < crew.Count; k++)
                    {
                        ProtoCrewMember c = crew[k];
                        if (c == null || c.rosterStatus == ProtoCrewMember.RosterStatus.Dead)
                            continue;
                        // A new name starts from 0.
                        doses.TryGetValue(c.name, out float prior);
                        float total = prior + doseAdd;
                        doses[c.name] = total;
                        // A lethal total is queued every tick until the kill succeeds; the
                        // sickness check applies only below lethal.
                        if (total >= s.lethalDose)
                            kills.Add(new System.Collections.Generic.KeyValuePair<Part,
                                ProtoCrewMember>(part, c));
                        else if (total >= s.sicknessDose && warned.Add(c.name) & isActive)
                            ScreenMessages.PostScreenMessage(
                                $"{c.displayName} has radiation sickness ({total:0.0} Sv)",
                                6f, ScreenMessageStyle.UPPER_LEFT);
                    }

                    // Unmanned probe cores lose electric charge in proportion to the dose rate
                    if (s.probeECDrain > 0f)
                        DrainProbe(part, rate * s.probeECDrain * dt);
                }
            }

            for (int i = 0; i < kills.Count; i++)
                Kill(kills[i].Key, kills[i].Value);

            // Warns once per exposure; the gap between 0.01 and 0.05 stops the warning from
            // flickering.
            if (ActiveRate > 0.05f && !warnedRate)
            {
                warnedRate = true;
                ScreenMessages.PostScreenMessage($"Radiation! Fallout dose rate {FormatRate(ActiveRate)}",
                    5f, ScreenMessageStyle.UPPER_LEFT);
            }
            else if (ActiveRate < 0.01f)
                warnedRate = false;
        }

        /// <summary>
        /// Drains only parts whose ModuleCommand needs no crew, by rate × probeECDrain × dt.
        /// </summary>
        static void DrainProbe(Part part, float ec)
        {
            if (ec <= 0f)
                return;
            var cmd = part.FindModuleImplementing<ModuleCommand>();
            if (cmd == null)
                return;
            // A crewed pod (minimumCrew > 0) is not drained.
            if (cmd.minimumCrew > 0)
                return;
            part.RequestResource("ElectricCharge", ec);
        }

        /// <summary>
        /// The try lets one failed kill be logged without stopping the kills after it.
        /// </summary>
        static void Kill(Part part, ProtoCrewMember c)
        {
            try
            {
                Vessel vessel = part.vessel;
                string msg = $"{c.displayName} has died of radiation poisoning ({DoseOf(c):0.0} Sv)";
                bool evaOut = vessel != null && vessel.isEVA;
                if (evaOut)
                    // on EVA the kerbal's own part explodes
                    part.explode();
                else
                {
                    // in a vessel the crew member dies and is removed from the part
                    part.RemoveCrewmember(c);
                    c.Die();
                    // Reports the death through the game's crew-killed event.
                    GameEvents.onCrewKilled.Fire(new EventReport(FlightEvents.CREWKILLED, part, c.name,
                        "radiation", 0, "", 0f));
                    if (vessel != null)
                    {
                        vessel.CrewListSetDirty();
                        GameEvents.onVesselCrewWasModified.Fire(vessel);
                    }
                }

                ScreenMessages.PostScreenMessage(msg, 8f, ScreenMessageStyle.UPPER_LEFT);
                Debug.Log("[BDNukes]: " + msg);
            }
            catch (System.Exception e)
            {
                Debug.LogError("[BDNukes]: Failed to kill irradiated kerbal " + c?.name + ": " + e);
            }
        }

        // Clicks at random intervals, faster as the active vessel's dose rate rises
        void UpdateGeiger(NukeSettings s)
        {
            if (!s.geigerCounter || !s.falloutRadiation || ActiveRate < 0.005f || NukeAssets.Geiger == null)
                return;
            if (Time.time < nextClick)
                return;
            // Clicks per second: 0.05 Sv/h gives 4, 1 Sv/h gives about 17.9, clamped to 0.5–60.
            float rate = Mathf.Clamp(4f * Mathf.Sqrt(ActiveRate * 20f), 0.5f, 60f);
            // Exponential waits (-ln u / rate) give random Poisson-like clicks; Max avoids log(0).
            nextClick = Time.time + -Mathf.Log(Mathf.Max(0.001f, UnityEngine.Random.value)) / rate;
            geiger.PlayOneShot(NukeAssets.Geiger,
                0.25f * s.volume * GameSettings.SHIP_VOLUME * UnityEngine.Random.Range(0.6f, 1f));
        }

        /// <summary>
        /// 0.25 gives "250.0 mSv/h" and 2.5 gives "2.50 Sv/h", using the current culture's number
        /// format.
        /// </summary>
        public static string FormatRate(float svPerHour)
        {
            if (svPerHour < 1f)
                return (svPerHour * 1000f).ToString("0.0") + " mSv/h";
            return svPerHour.ToString("0.00") + " Sv/h";
        }

        /// <summary>
        /// 0.4 gives "400 mSv" and 1.5 gives "1.50 Sv".
        /// </summary>
        public static string FormatDose(float sv)
        {
            if (sv < 1f)
                return (sv * 1000f).ToString("0") + " mSv";
            return sv.ToString("0.00") + " Sv";
        }
    }

    // Persists the per-kerbal fallout dose in the save.
    [KSPScenario(ScenarioCreationOptions.AddToAllGames,
        GameScenes.FLIGHT, GameScenes.SPACECENTER, GameScenes.TRACKSTATION, GameScenes.EDITOR)]
    public class NukeDoseScenario : ScenarioModule
    {
        /// <summary>
        /// Loading replaces NukeRadiation's static tables with the saved ones; saving writes them
        /// back.
        /// </summary>
        public override void OnLoad(ConfigNode node) => NukeRadiation.LoadDoses(node);
        public override void OnSave(ConfigNode node) => NukeRadiation.SaveDoses(node);
    }
}
