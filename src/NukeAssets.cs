using System;
using UnityEngine;

namespace BDNukes
{
    // Procedurally generated materials, textures and sounds. No asset files ship with the mod;
    // everything below is built at run time. Particle materials use the legacy particle shaders
    // that KSP ships, with a fallback shader when none of them is found.
    internal static class NukeAssets
    {
        public static Material Smoke;   // cauliflower head: atlas of 4 billow cells, back/front lit
        public static Material Mist;    // soft alpha blended glow disc
        public static Material Glow;    // fireball, heat and lightning glow, additive
        public static Material Ring;    // condensation shell and shockwave, ring outline only
        public static AudioClip Crack;  // near field cracking report
        public static AudioClip Rumble; // sustained low rumble
        public static AudioClip StockBoom; // BDArmory's own nuke sound, if it is loaded
        public static Material Bolt;    // electric arc, bright core with a wide blue halo
        public static AudioClip Geiger; // single crackly Geiger-counter click

        private static bool ready;
        private static float builtTextureScale;
        private static Shader alpha;
        private static Shader additive;
        private static Texture2D groundNoise;

        public static void Init()
        {
            // The flag is set before anything is built so that the RebuildTextures call below sees
            // ready and builds textures instead of calling Init again.
            if (ready) return;
            ready = true;

            alpha = FindShader("KSP/Particles/Alpha Blended", "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended");
            additive = FindShader("KSP/Particles/Additive", "Legacy Shaders/Particles/Additive", "Particles/Additive");

            // Render queues put the alpha blended smoke and mist (3000, 3001) first, then the bolt
            // (3050), then the additive glow and ring (3100, 3101). Decals at 2900 and 2902 draw
            // before all of them.
            Smoke = MakeMaterial(alpha, null, 3000);
            Mist = MakeMaterial(alpha, null, 3001);
            Glow = MakeMaterial(additive, null, 3100);
            Ring = MakeMaterial(additive, null, 3101);
            // The bolt texture does not depend on the quality slider, so it is built once here and
            // RebuildTextures never replaces it.
            Bolt = MakeMaterial(additive, MakeBoltTexture(), 3050);
            RebuildTextures();

            Crack = MakeCrack();
            Rumble = MakeRumble();
            Geiger = MakeGeigerClick();
            // StockBoom stays null when the game database is not available yet.
            StockBoom = GameDatabase.Instance != null
                ? GameDatabase.Instance.GetAudioClip("BDArmory/Models/explosion/nuke/nukeBoom")
                : null;
        }

        // Rebuilds the source textures when the player changes the quality slider. Does nothing in the
        // steady state, so the renderers can call it before every new effect.
        public static void RebuildTextures()
        {
            if (!ready) { Init(); return; }
            float scale = NukeSettings.Current.textureScale;
            // builtTextureScale starts at 0 and Smoke has no texture on the first call, so the
            // first call always builds.
            if (scale == builtTextureScale && Smoke.mainTexture != null) return;
            builtTextureScale = scale;

            // At scale 1 each atlas cell is 256 px and the atlas is 512 x 512. At scale 0.5 the
            // cell is 128 px.
            Swap(Smoke, MakeCauliflowerAtlas(Pow2(256f * scale), 7));
            Swap(Mist, MakeGlowTexture(Pow2(128f * scale), 2.2f));
            Swap(Glow, MakeGlowTexture(Pow2(128f * scale), 3.5f));
            Swap(Ring, MakeRingTexture(Pow2(256f * scale)));
            // Decal materials made earlier keep the ground texture they were given. Only later
            // MakeDecalMaterial calls get this one.
            groundNoise = MakeGroundNoise(Pow2(256f * scale));
        }

        /// <summary>
        /// Snaps to the nearest power of two and clamps it to 32..2048. For example, 256 x 0.6 =
        /// 153.6 rounds to 154, which snaps to 128.
        /// </summary>
        private static int Pow2(float size) => Mathf.Clamp(Mathf.ClosestPowerOfTwo(Mathf.RoundToInt(size)), 32, 2048);

        private static void Swap(Material m, Texture2D tex)
        {
            Texture old = m.mainTexture;
            m.mainTexture = tex;
            // The identity check keeps the texture just assigned from being destroyed when the
            // same instance is passed in.
            if (old != null && old != tex) UnityEngine.Object.Destroy(old);
        }

        // Soft scorch/dust decal material.
        public static Material MakeDecalMaterial(bool add)
        {
            Init();
            return MakeMaterial(add ? additive : alpha, groundNoise, add ? 2902 : 2900);
        }

        private static Shader FindShader(params string[] names)
        {
            foreach (string n in names)
            {
                Shader s = Shader.Find(n);
                if (s != null) return s;
            }
            Debug.LogWarning("[BDNukes]: No particle shader found from " + string.Join(", ", names));
            // Last resort when no particle shader is found, so a material can still be created.
            return Shader.Find("Sprites/Default");
        }

        private static Material MakeMaterial(Shader shader, Texture2D tex, int queue)
        {
            Material m = new Material(shader)
            {
                mainTexture = tex,
                renderQueue = queue
            };
            // The legacy particle shaders double the tint, so a mid grey tint leaves texture
            // colour and alpha as they are.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            // Light soft-particle fade so quads do not cut as hard lines against terrain.
            if (m.HasProperty("_InvFade")) m.SetFloat("_InvFade", 0.02f);
            return m;
        }

        #region Noise

        /// <summary>
        /// The integer multiplies are meant to wrap. Masking the sign bit and dividing by
        /// int.MaxValue gives a value in [0, 1].
        /// </summary>
        private static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                int h = x * 374761393 + y * 668265263 + seed * 1442695041;
                h = (h ^ (h >> 13)) * 1274126177;
                return ((h ^ (h >> 16)) & 0x7fffffff) / (float)int.MaxValue;
            }
        }

        private static float ValueNoise(float x, float y, int seed)
        {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            // The smoothstep weight 3t^2 - 2t^3 has zero slope at lattice points, so cell borders
            // do not show as creases.
            float ux = fx * fx * (3f - 2f * fx), uy = fy * fy * (3f - 2f * fy);
            float a = Hash(x0, y0, seed), b = Hash(x0 + 1, y0, seed);
            float c = Hash(x0, y0 + 1, seed), d = Hash(x0 + 1, y0 + 1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, ux), Mathf.Lerp(c, d, ux), uy);
        }

        /// <summary>
        /// The result is divided by the summed amplitudes, so it stays in [0, 1]. octaves must be
        /// at least 1, because zero gives 0/0.
        /// </summary>
        private static float Fbm(float x, float y, int seed, int octaves)
        {
            float sum = 0f, amp = 0.5f, weight = 0f;
            for (int i = 0; i < octaves; i++)
            {
                sum += amp * ValueNoise(x, y, seed + i * 31);
                weight += amp;
                // A factor of 2.03 instead of exactly 2 keeps lattice points of successive octaves
                // from lining up.
                x *= 2.03f;
                y *= 2.03f;
                amp *= 0.5f;
            }
            return sum / weight;
        }

        #endregion

        #region Textures

        private static Texture2D NewTex(int size)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 2;
            return t;
        }

        // Antialiased fireball disc, soft radial falloff.
        private static Texture2D MakeGlowTexture(int size, float falloff)
        {
            Texture2D t = NewTex(size);
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres map to -1..1 across the texture.
                    float dx = (x + 0.5f) / size * 2f - 1f;
                    float dy = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Subtracting the value at r = 1 brings alpha to zero at the rim. With falloff
                    // 2.2 the centre is 1 - e^-4.4, about 0.99. Corners with r > 1 clamp to 0.
                    float a = Mathf.Clamp01(Mathf.Exp(-r * r * falloff * 2f) - Mathf.Exp(-falloff * 2f));
                    px[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            }
            t.SetPixels(px);
            t.Apply(true, true);
            return t;
        }

        // Thin outline circle, used for the expanding shockwave and for the cloud top condensation shell.
        // Combines a bright antialiased band near r = 0.9 with a faint filled interior.
        private static Texture2D MakeRingTexture(int size)
        {
            Texture2D t = NewTex(size);
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f) / size * 2f - 1f;
                    float dy = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Gaussian band of width 0.05 around r = 0.9. At r = 0.95 it is e^-1, about
                    // 0.37.
                    float band = Mathf.Exp(-Mathf.Pow((r - 0.9f) / 0.05f, 2f));
                    float interior = r < 0.9f ? 0.12f * Mathf.Pow(r / 0.9f, 4f) : 0f;
                    // This fade is full inside r = 0.935 and reaches zero at 0.995, so the band
                    // never touches the texture edge.
                    float a = Mathf.Clamp01(band + interior) * Mathf.Clamp01((0.995f - r) / 0.06f);
                    px[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            }
            t.SetPixels(px);
            t.Apply(true, true);
            return t;
        }

        // Cauliflower billow: 4 independent cells packed into a 2x2 atlas. Each cell is built from 48 to 67
        // overlapping soft spheres scattered over a disc, shaded by a fake sun vector so the top reads
        // sunlit and the underside shadowed, with per lobe brightness jitter and noise blotches.
        private static Texture2D MakeCauliflowerAtlas(int tile, int seed)
        {
            int size = tile * 2;
            Texture2D t = NewTex(size);
            Color[] atlas = new Color[size * size];
            Vector3 sun = new Vector3(0f, 0.8f, 0.6f).normalized;
            // A fixed seed gives the same clouds on every rebuild.
            System.Random rng = new System.Random(seed);
            Color[] cell = new Color[tile * tile];

            for (int c = 0; c < 4; c++)
            {
                // The cell buffer is reused for all four cells, so it is cleared first.
                for (int i = 0; i < cell.Length; i++) cell[i] = new Color(0f, 0f, 0f, 0f);
                // Next(20) returns 0..19, so each cell has 48 to 67 lobes.
                int lobes = 48 + rng.Next(20);
                float[] cx = new float[lobes], cy = new float[lobes], rad = new float[lobes], bright = new float[lobes];
                for (int i = 0; i < lobes; i++)
                {
                    float ang = (float)rng.NextDouble() * Mathf.PI * 2f;
                    // Raising the random value to the power 0.7 pushes lobes towards the rim.
                    // Distances stay within 0.62.
                    float dist = Mathf.Pow((float)rng.NextDouble(), 0.7f) * 0.62f;
                    cx[i] = Mathf.Cos(ang) * dist;
                    cy[i] = Mathf.Sin(ang) * dist * 0.85f; // squashed disc vertically, billow is wider than tall
                    float fr = (float)rng.NextDouble();
                    // Lobes shrink towards the rim, from 0.32 at the centre to 0.09 at the edge,
                    // and are then scaled by 0.45 to 1.55. A centre lobe can reach a radius of
                    // 0.5.
                    rad[i] = Mathf.Lerp(0.32f, 0.09f, dist / 0.62f) * (0.45f + 1.1f * fr * fr);
                    bright[i] = 0.86f + 0.24f * (float)rng.NextDouble();
                }
                for (int i = 0; i < lobes; i++)
                {
                    // Pixel bounding box of the lobe with 1 px slack, clamped to the cell.
                    int minX = Mathf.Max(0, Mathf.FloorToInt(((cx[i] - rad[i]) * 0.5f + 0.5f) * tile) - 1);
                    int maxX = Mathf.Min(tile - 1, Mathf.CeilToInt(((cx[i] + rad[i]) * 0.5f + 0.5f) * tile) + 1);
                    int minY = Mathf.Max(0, Mathf.FloorToInt(((cy[i] - rad[i]) * 0.5f + 0.5f) * tile) - 1);
                    int maxY = Mathf.Min(tile - 1, Mathf.CeilToInt(((cy[i] + rad[i]) * 0.5f + 0.5f) * tile) + 1);
                    for (int y = minY; y <= maxY; y++)
                    {
                        for (int x = minX; x <= maxX; x++)
                        {
                            float qx = (x + 0.5f) / tile * 2f - 1f;
                            float qy = (y + 0.5f) / tile * 2f - 1f;
                            float ux = (qx - cx[i]) / rad[i];
                            float uy = (qy - cy[i]) / rad[i];
                            float d2 = ux * ux + uy * uy;
                            if (d2 >= 1f) continue;
                            float dz = Mathf.Sqrt(1f - d2); // normal faces the camera
                            float lit = Mathf.Max(0f, ux * sun.x + uy * sun.y + dz * sun.z);
                            float blotch = Fbm(qx * 7f + i * 1.7f, qy * 7f + c * 3.1f, seed + i, 3);
                            // Despite its name, this is the lobe brightness. The Lambert term has
                            // a floor of 0.56, and the vertical factor runs from 0.86 at row 0
                            // (bottom) to 1.04 at the top.
                            float random = (0.56f + 0.44f * lit) * (0.86f + 0.18f * (qy * 0.5f + 0.5f)) * bright[i];
                            random *= 0.8f + 0.4f * blotch;
                            float a = Mathf.Clamp01((1f - d2) * 1.7f) * Mathf.Clamp01(1.5f - d2 * (0.4f + 1.1f * blotch)) * (0.75f + 0.25f * blotch);
                            int idx = y * tile + x;
                            Color prev = cell[idx];
                            // "Over" compositing: each later lobe lies in front of what is already
                            // there. Colour is weighted by alpha, and the guard avoids dividing by
                            // zero alpha.
                            float a2 = a + prev.a * (1f - a);
                            float b2 = a2 > 0.00001f ? (random * a + prev.r * prev.a * (1f - a)) / a2 : 0f;
                            cell[idx] = new Color(b2, b2, b2, a2);
                        }
                    }
                }
                // Cell packing, edge alpha fade so bilinear filtering never bleeds one cell into its neighbour.
                int ox = (c % 2) * tile, oy = (c / 2) * tile;
                for (int y = 0; y < tile; y++)
                {
                    for (int x = 0; x < tile; x++)
                    {
                        float qx = (x + 0.5f) / tile * 2f - 1f;
                        float qy = (y + 0.5f) / tile * 2f - 1f;
                        // Full alpha inside 0.87 of the half width, falling to zero at 0.97.
                        float fade = Mathf.Clamp01((0.97f - Mathf.Max(Mathf.Abs(qx), Mathf.Abs(qy))) / 0.1f);
                        Color p = cell[y * tile + x];
                        p.a *= fade;
                        atlas[(oy + y) * size + ox + x] = p;
                    }
                }
            }
            // The second true makes the texture unreadable from script after upload. A texture is
            // therefore replaced, never edited.
            t.SetPixels(atlas);
            t.Apply(true, true);
            return t;
        }

        // Lightning strip: a bright near-white core across the middle rows with a wider soft blue halo,
        // fully opaque so the additive blend takes its colour from the RGB.
        private static Texture2D MakeBoltTexture()
        {
            Texture2D t = new Texture2D(8, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            Color[] px = new Color[8 * 64];
            for (int y = 0; y < 64; y++)
            {
                float dx = (y + 0.5f) / 64f * 2f - 1f;
                // Narrow core exp(-60 dx^2) over a wider halo exp(-5 dx^2) at 45 %.
                float core = Mathf.Exp(-dx * dx * 60f);
                float halo = Mathf.Exp(-dx * dx * 5f) * 0.45f;
                // Intensity goes into RGB, because the additive blend ignores alpha here.
                Color col = new Color(0.75f + 0.25f * core, 0.8f + 0.2f * core, 1f, 1f) * Mathf.Clamp01(core + halo);
                col.a = 1f;
                for (int x = 0; x < 8; x++) px[y * 8 + x] = col;
            }
            t.SetPixels(px);
            t.Apply(false, true);
            return t;
        }

        // Seamless grey noise tile for the ground scorch/dust decals: low frequency blotches with
        // finer detail on top, alpha following the same noise.
        private static Texture2D MakeGroundNoise(int size)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // u and v span 0..8 across the tile, which matches period 8. The finer layers
                    // span 32 and 64 with matching periods, so all three wrap seamlessly.
                    float u = (float)x / size * 8f, v = (float)y / size * 8f;
                    float a = TileNoise(u, v, 8, 91);
                    float b = TileNoise(u * 4f, v * 4f, 32, 92) * 0.5f + TileNoise(u * 8f, v * 8f, 64, 93) * 0.5f;
                    float grey = Mathf.Clamp01(0.62f + 0.3f * a + 0.18f * (b - 0.5f));
                    float alpha = Mathf.Clamp01(0.75f + 0.35f * (a - 0.5f) + 0.25f * (b - 0.5f));
                    px[y * size + x] = new Color(grey, grey, grey, alpha);
                }
            }
            t.SetPixels(px);
            t.Apply(true, true);
            return t;
        }

        // Value noise that wraps: lattice coordinates are taken modulo the period before hashing.
        private static float TileNoise(float x, float y, int period, int seed)
        {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            float ux = fx * fx * (3f - 2f * fx), uy = fy * fy * (3f - 2f * fy);
            // A double modulo keeps the result in 0..period-1 for negative coordinates too.
            int m = ((x0 % period) + period) % period, n = ((y0 % period) + period) % period;
            // The neighbour wraps to 0 at the period, so the last lattice cell blends back into
            // the first.
            int m1 = (m + 1) % period, n1 = (n + 1) % period;
            float a = Hash(m, n, seed), b = Hash(m1, n, seed);
            float c = Hash(m, n1, seed), d = Hash(m1, n1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, ux), Mathf.Lerp(c, d, ux), uy);
        }

        // Launch button icon: a three blade trefoil with a hub and an outer ring. Alpha is 4x4 supersampled
        // coverage so the icon antialiases.
        public static Texture2D MakeTrefoilIcon(int size, Color col)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int hits = 0;
                    for (int sy = 0; sy < 4; sy++)
                    {
                        for (int sx = 0; sx < 4; sx++)
                        {
                            float dx = (x + (sx + 0.5f) / 4f) / size * 2f - 1f;
                            float dy = (y + (sy + 0.5f) / 4f) / size * 2f - 1f;
                            float r = Mathf.Sqrt(dx * dx + dy * dy);
                            // Blades lie where the shifted angle modulo 120 is under 60: centred
                            // at 90, 210 and 330 degrees, so one blade points straight up. Each
                            // blade is 60 degrees wide with 60 degree gaps.
                            float ang = Mathf.Repeat(Mathf.Atan2(dy, dx) * Mathf.Rad2Deg - 90f + 30f, 120f);
                            bool blade = r > 0.24f && r < 0.78f && ang < 60f;
                            bool hub = r < 0.15f;
                            bool ring = r > 0.86f && r < 0.97f;
                            if (blade || hub || ring) hits++;
                        }
                    }
                    Color c = col;
                    // Coverage scales the colour's alpha. For example, 8 of 16 samples hit gives
                    // half alpha.
                    c.a = col.a * hits / 16f;
                    px[y * size + x] = c;
                }
            }
            t.SetPixels(px);
            t.Apply(false);
            return t;
        }
        #endregion

        #region Sound

        private const int SampleRate = 44100;

        // 4 second report: a 20 ms white noise click, a low passed broadband crack, and a low pressure
        // pulse whose pitch sweeps down from 55 Hz to 22 Hz.
        private static AudioClip MakeCrack()
        {
            float duration = 4f;
            // 4 s at 44100 Hz is 176400 samples.
            int n = (int)(SampleRate * duration);
            float[] data = new float[n];
            System.Random r = new System.Random(1234);
            float lp1 = 0f, lp2 = 0f, phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SampleRate;
                float noise = (float)r.NextDouble() * 2f - 1f;
                // Two one-pole stages with coefficient 0.08 cut off at about 585 Hz.
                lp1 += (noise - lp1) * 0.08f;
                lp2 += (lp1 - lp2) * 0.08f;
                float tonal = noise * Mathf.Exp(-t / 0.02f);
                float stick = lp2 * 6f * Mathf.Exp(-t / 0.45f);
                // The pulse sweeps from 55 Hz at t = 0 to about 34 Hz at 0.35 s, approaching 22
                // Hz.
                float f = Mathf.Lerp(22f, 55f, Mathf.Exp(-t / 0.35f));
                // Phase is accumulated because the frequency changes. Computing sin(2 pi f t)
                // directly would jump as f moves.
                phase += 2f * Mathf.PI * f / SampleRate;
                // A 4 ms attack avoids a click at the start of the pulse.
                float pressure = Mathf.Sin(phase) * Mathf.Exp(-t / 0.9f) * Mathf.Clamp01(t / 0.004f);
                data[i] = 0.7f * tonal + 0.9f * stick + 1.1f * pressure;
            }
            Normalize(data, 0.95f);
            AudioClip clip = AudioClip.Create("bdnukesCrack", n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // 26 s rumble: leaky integrated noise, low passed twice at about 140 Hz, with slow random
        // surges in level, a quick swell in, an exponential decay and a 3 s fade at the end.
        private static AudioClip MakeRumble()
        {
            float duration = 26f;
            int n = (int)(SampleRate * duration);
            float[] data = new float[n];
            System.Random rng = new System.Random(4321);
            float brown = 0f, lp1 = 0f, lp2 = 0f;
            float surge = 0.6f, surgeTarget = 0.6f;
            int surgeCountdown = 0;
            // One-pole coefficient for 140 Hz, about 0.0198.
            float coeff = 1f - Mathf.Exp(-2f * Mathf.PI * 140f / SampleRate);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SampleRate;
                float noise = (float)rng.NextDouble() * 2f - 1f;
                // The 0.997 leak keeps the integrated noise bounded near 0.06 / 0.003 = 20 instead
                // of drifting.
                brown = brown * 0.997f + noise * 0.06f;
                lp1 += (brown - lp1) * coeff;
                lp2 += (lp1 - lp2) * coeff;
                // The countdown starts at 0, so the first sample already picks a target. Later
                // targets last 0.25 to 0.85 s.
                if (--surgeCountdown <= 0)
                {
                    surgeCountdown = (int)(SampleRate * (0.25f + (float)rng.NextDouble() * 0.6f));
                    surgeTarget = 0.35f + (float)rng.NextDouble() * 0.65f;
                }
                // Slew of 0.00012 per sample, a time constant of about 0.19 s.
                surge += (surgeTarget - surge) * 0.00012f;
                float env = Mathf.Clamp01(t / 0.35f) * Mathf.Exp(-t / 7.5f);
                // The linear fade over the last 3 s ends the clip at exact silence.
                float tail = Mathf.Clamp01((duration - t) / 3f);
                data[i] = lp2 * env * surge * tail;
            }
            Normalize(data, 0.9f);
            AudioClip clip = AudioClip.Create("bdnukesRumble", n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // About 12 ms click: a very short noise burst over a fast decaying 3.2 kHz tone.
        private static AudioClip MakeGeigerClick()
        {
            // 529 samples at 44100 Hz is 12 ms.
            int n = 529;
            float[] data = new float[n];
            System.Random rng = new System.Random(777);
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SampleRate;
                float noise = (float)rng.NextDouble() * 2f - 1f;
                phase += 2f * Mathf.PI * 3200f / SampleRate;
                // A 0.1 ms ramp avoids a step at the first sample.
                data[i] = (0.8f * noise * Mathf.Exp(-t / 0.0008f) + 0.5f * Mathf.Sin(phase) * Mathf.Exp(-t / 0.002f)) * Mathf.Clamp01(t / 0.0001f);
            }
            Normalize(data, 0.9f);
            AudioClip clip = AudioClip.Create("bdnukesGeiger", n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // Scales the samples so the loudest one reaches the given peak.
        private static void Normalize(float[] data, float peak)
        {
            // The tiny floor avoids dividing by zero on an all-silent buffer.
            float max = 0.000001f;
            for (int i = 0; i < data.Length; i++) max = Mathf.Max(max, Mathf.Abs(data[i]));
            float scale = peak / max;
            for (int i = 0; i < data.Length; i++) data[i] *= scale;
        }
        #endregion
    }
}
