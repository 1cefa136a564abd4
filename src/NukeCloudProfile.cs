using System.Globalization;
using UnityEngine;

namespace BDNukes
{
    // Resolved decor parameters for one burst. Built from an explicit profile (or
    // defaults) and resolved against the burst environment: yield, altitude, the
    // biome tag at the burst point and whether it is over water.
    internal class NukeCloudProfile
    {
        // Dust tints for the biome map and the style presets.
        static readonly Color RedBrown = new Color(0.55f, 0.31f, 0.2f);
        static readonly Color GreyBrown = new Color(0.47f, 0.39f, 0.31f);
        static readonly Color Rocky = new Color(0.45f, 0.41f, 0.37f);
        static readonly Color Sandy = new Color(0.62f, 0.53f, 0.42f);
        static readonly Color WhiteGrey = new Color(0.76f, 0.76f, 0.79f);
        static readonly Color Spray = new Color(0.92f, 0.93f, 0.95f);

        public string style = "auto";
        public float dustiness = -1f;   // 0 = pure yellow/orange fresh condensate, 1 = fully brown dirty cloud
        public float capAspect = -1f;   // cap width / height; < 1 tall dome, > 1 flat disc
        public float capSpread = -1f;   // how quickly the cap mushrooms outward
        public float stemWidth = -1f;   // stem footprint at the ground
        public int stemCollars = -1;    // 0 = bare pipe, more = cooling flange rings
        public float skirtScale = -1f;  // base condensation skirt amount
        public float billowScale = -1f; // vertical build-up of the stacked billows (heat signature)
        public float glowScale = -1f;   // scale on the internal self-illumination (glow colours/defaults unchanged)
        public bool hasTint;
        public Color tint = Color.white;
        public float rollSpeed = 1f;    // KHI roll animation speed
        public float turbulence = 1f;   // noise-channel animation speed
        public float rimLight = 0.35f;  // extra self-illumination (tsar, for visibility)
        public float stemTaper = 1f;    // stem width at the top relative to the bottom

        // resolver outputs
        public bool Resolved { get; private set; }
        /// <summary>
        /// The resolver value runs 0–1 over water and at most 0.68 over land. The oceanic and
        /// tropicalMegaton presets raise it.
        /// </summary>
        public float humidity;
        public bool water;              // over-ocean vapour/spray column
        public float overhang;          // cap lobes hanging below the base line
        public float stack;             // stacked billow rings on top of the cap
        public float pancake;           // tropopause-spread layer (subtracted from full height fraction)
        /// <summary>
        /// Example: one decade under the threshold gives 0.67. Yields below 1e-4 are treated as
        /// 1e-4 so the log stays finite.
        /// </summary>
        public float lowYield;          // 0 at or above the low-yield threshold, 1 at 1.5 decades below it
        public float hiAltBias;         // high-altitude shape bias (tsar / high-altitude presets)
        public Color dustTint;
        public string biome = "";       // biome tag the resolver actually read

        // Explicit requests recorded by Latch(); -1 leaves the field to the resolver.
        float reqDustiness = -1f, reqCapAspect = -1f, reqCapSpread = -1f, reqStemWidth = -1f;
        float reqSkirtScale = -1f, reqBillowScale = -1f, reqGlowScale = -1f;
        int reqStemCollars = -1;

        // "R, G, B" (0..1), as written in cfg files; further components are ignored; white on failure
        public static bool TryParseColor(string s, out Color c)
        {
            c = Color.white;
            if (string.IsNullOrEmpty(s)) return false;
            var parts = s.Split(new char[] { ',' });
            // Fewer than three components fail. Alpha is always 1.
            if (parts.Length < 3) return false;
            float[] v = new float[3];
            for (int i = 0; i < 3; ++i)
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            // Out-of-range components are clamped, e.g. 1.4 becomes 1.
            c = new Color(Mathf.Clamp01(v[0]), Mathf.Clamp01(v[1]), Mathf.Clamp01(v[2]));
            return true;
        }

        /// <summary>
        /// Smoothstep: 0 at or below a, 1 at or above b, and 0.5 halfway between.
        /// </summary>
        static float SS(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        // Resolves the request (or a default profile) unless it already is.
        public static NukeCloudProfile ResolveOrAuto(NukeCloudProfile request, NukeCloudEnv env)
        {
            // A null request becomes a default auto profile with nothing latched.
            NukeCloudProfile p = request ?? new NukeCloudProfile();
            // Resolve writes into the profile itself, so a resolved request comes back unchanged
            // even for a different environment.
            if (!p.Resolved) p.Resolve(env);
            return p;
        }

        public void Resolve(NukeCloudEnv env)
        {
            NukeSettings cfg = NukeSettings.Current;

            // The biome name at the burst point picks the dust colour and the base
            // dustiness/humidity.
            string sampled = "";
            // Any failure of the lookup falls back to the Rocky defaults below.
            try { if (env.body != null) sampled = ScienceUtil.GetExperimentBiome(env.body, env.lat, env.lon) ?? ""; }
            catch (System.Exception) { sampled = ""; }
            this.biome = sampled;
            string biome = this.biome.ToLowerInvariant();
            Color planetColor = Rocky;
            float biomeDust = 0.6f, biomeHumid = 0.4f;
            // Matching is by substring and the first group wins, so a name containing both desert
            // and ice words counts as desert.
            if (Has(biome, "desert", "badland", "mesa", "dune", "canyon"))
            { planetColor = RedBrown; biomeDust = 0.92f; biomeHumid = 0.85f; }
            else if (Has(biome, "ice", "tundra", "pole", "polar", "snow", "glacier", "shelf", "frozen"))
            { planetColor = WhiteGrey; biomeDust = 0.35f; biomeHumid = 0.55f; }
            else if (Has(biome, "grass", "plain", "savanna", "steppe", "meadow", "lowland", "forest", "jungle"))
            { planetColor = GreyBrown; biomeDust = 0.65f; biomeHumid = 0.3f; }
            else if (Has(biome, "shore", "beach", "coast"))
            { planetColor = Sandy; biomeDust = 0.55f; biomeHumid = 0.2f; }
            // Duna overrides every biome match by body name.
            if (env.body != null && env.body.name == "Duna") { planetColor = RedBrown; biomeDust = 0.95f; biomeHumid = 1f; }

            water = env.overOcean || Has(biome, "water", "ocean", "sea");
            // the same dirtiness ramp scales with the local ground's own factor, so
            // progressively less dust is kicked up over lava, salt flats or ice
            float groundFactor = Mathf.Clamp01(env.groundFactor);
            // Water bursts start with no dust. groundFactor is clamped to 0..1.
            float baseDust = water ? 0f : biomeDust * groundFactor;
            // Airless bodies use a 70000 m scale.
            float atmDepth = env.body != null && env.body.atmosphere ? (float)env.body.atmosphereDepth : 70000f;
            // 1 at sea level and below, 0 from 8% of the atmosphere depth upward. A 70 km depth
            // reaches 0 at 5600 m and gives 0.5 at 2800 m.
            float surfaceness = Mathf.Clamp01(1f - (float)env.alt / (0.08f * atmDepth));
            // Over land, a higher biomeHumid gives lower humidity: desert's 0.85 yields about 0.13
            // at the surface.
            humidity = surfaceness * (water ? 1f : 0.85f * (1f - biomeHumid));
            // below the configured low-yield threshold the cap's own heat is too small
            // to lift true dust, so low yields get grittier and physically flatter -
            // universal, not gated to atmosphere bodies
            lowYield = env.W < cfg.lowYieldThreshold
                ? Mathf.Clamp01(Mathf.Log10(cfg.lowYieldThreshold / Mathf.Max(env.W, 1e-4f)) / 1.5f)
                : 0f;
            // pancake: the resolved cloud top spread out under the tropopause
            float pancakeAmt = 0f;
            // Needs a positive tropopause and a top above it. A 10 km tropopause with a 13 km top
            // gives 0.5, and the value is full at 16 km.
            if (env.tropopauseASL > 0f && env.cloudTopASL > env.tropopauseASL)
                pancakeAmt = SS(0f, 1f, (env.cloudTopASL - env.tropopauseASL) / (0.6f * env.tropopauseASL));
            pancake = pancakeAmt;

            // The low-yield grit term also drops to zero over water.
            dustiness = Mathf.Clamp01(baseDust + 0.25f * lowYield * groundFactor * (water ? 0f : 1f));
            capAspect = Mathf.Lerp(Mathf.Lerp(0.6f, 0.85f, baseDust), 0.95f, lowYield);
            capSpread = (1f + 0.25f * humidity * (1f - baseDust)) * Mathf.Lerp(1f, 0.8f, lowYield);
            overhang = (0.15f + 0.4f * humidity * (1f - baseDust)) * (1f - lowYield);
            stemWidth = Mathf.Lerp(1f, 0.78f, baseDust) * Mathf.Lerp(1f, 1.7f, lowYield);
            // Any low-yield burst gets no collars. Otherwise, humidity 1 with no pancake gives
            // round(4.2) = 4.
            stemCollars = lowYield > 0.01f ? 0 : Mathf.Clamp(Mathf.RoundToInt(humidity * 4.2f * (1f - 0.6f * pancakeAmt)), 0, 5);
            skirtScale = (water ? 0.9f : 0.6f + 1.3f * baseDust) * Mathf.Lerp(1f, 1.2f, lowYield);
            billowScale = (1f + 0.25f * baseDust - 0.12f * humidity) * Mathf.Lerp(1f, 1.2f, lowYield);
            glowScale = 1f + 0.8f * pancakeAmt;
            dustTint = water ? Spray : planetColor;
            rollSpeed = 1f;
            turbulence = 1f + 0.4f * baseDust;
            rimLight = 0.35f;
            // stacked billow rings grow with yield
            stack = SS(5000f, 30000f, env.W) * 0.8f;
            // stem taper: the more pancake, the narrower the stem top
            stemTaper = Mathf.Lerp(1f, 0.5f, pancakeAmt);
            hiAltBias = 0f;

            // auto and unknown names match no case and keep the resolver values. Presets leave the
            // fields they don't set, such as stack or pancake, to the resolver.
            switch ((style ?? "auto").ToLowerInvariant())
            {
                case "desert":
                    dustiness = 0.92f; capAspect = 1.1f; capSpread = 0.8f;
                    stemWidth = 0.65f; stemCollars = 0; skirtScale = 2.4f; billowScale = 1.3f;
                    glowScale = 0.85f; // dry dust muffles the glow
                    dustTint = RedBrown; rollSpeed = 0.8f; turbulence = 1.6f;
                    overhang = 0.05f;
                    stemTaper = 0.8f;
                    // Desert forces a dry cloud even over ocean.
                    water = false;
                    break;
                case "oceanic":
                    dustiness = 0f; capAspect = 0.72f; capSpread = 1.3f;
                    stemWidth = 1f; stemCollars = 4; skirtScale = 0.9f; billowScale = 0.85f;
                    glowScale = 1f;
                    dustTint = Spray; rollSpeed = 1.1f; turbulence = 0.9f;
                    // Max keeps a wetter resolved humidity.
                    overhang = 0.5f; humidity = Mathf.Max(humidity, 0.9f);
                    stemTaper = 0.7f;
                    break;
                case "tower":
                    dustiness = 0.55f; capAspect = 0.85f; capSpread = 1f;
                    stemWidth = 0.8f; stemCollars = 1; skirtScale = 1.5f; billowScale = 1.05f;
                    glowScale = 1f;
                    dustTint = GreyBrown; rollSpeed = 1f; turbulence = 1.2f;
                    overhang = 0.2f;
                    break;
                case "tropicalmegaton":
                    dustiness = 0.04f; capAspect = 0.3f; capSpread = 1.5f;
                    stemWidth = 0.55f; stemCollars = 2; skirtScale = 1.1f; billowScale = 0.9f;
                    glowScale = 2.6f; // megatons glow huge
                    dustTint = Spray; rollSpeed = 0.8f; turbulence = 0.8f;
                    overhang = 0.3f;
                    pancake = Mathf.Max(pancake, 0.95f); humidity = Mathf.Max(humidity, 0.8f);
                    stemTaper = 0.4f;
                    break;
                case "tsar":
                    dustiness = 0.12f; capAspect = 0.65f; capSpread = 1.25f;
                    stemWidth = 1.9f; stemCollars = 2; skirtScale = 1f; billowScale = 1.15f;
                    glowScale = 1.6f; // the famously observed searchlight column
                    dustTint = WhiteGrey; rollSpeed = 0.7f; turbulence = 1.1f;
                    overhang = 0.3f;
                    rimLight = 1.5f;
                    stack = 1f;
                    // pancake range: visible spread without a top-heavy twin-cap stack
                    pancake = Mathf.Clamp(pancake, 0.25f, 0.45f);
                    stemTaper = 0.3f;
                    hiAltBias = 1f;
                    break;
                case "highaltitude":
                    dustiness = 0f; capAspect = 0.5f; capSpread = 1.2f;
                    stemWidth = 0.5f; stemCollars = 0; skirtScale = 0.3f; billowScale = 1f;
                    glowScale = 1.8f;
                    dustTint = WhiteGrey; rollSpeed = 1.3f; turbulence = 0.8f;
                    overhang = 0.1f;
                    hiAltBias = 1f;
                    break;
            }

            // explicit values always win over the resolver and the preset
            if (reqDustiness >= 0f) dustiness = reqDustiness;
            if (reqCapAspect >= 0f) capAspect = reqCapAspect;
            if (reqCapSpread >= 0f) capSpread = reqCapSpread;
            if (reqStemWidth >= 0f) stemWidth = reqStemWidth;
            if (reqStemCollars >= 0) stemCollars = reqStemCollars;
            if (reqSkirtScale >= 0f) skirtScale = reqSkirtScale;
            if (reqBillowScale >= 0f) billowScale = reqBillowScale;
            if (reqGlowScale >= 0f) glowScale = reqGlowScale;
            // The tint override likewise beats the preset's dust colour.
            if (hasTint) dustTint = tint;

            // clamp to sane ranges
            dustiness = Mathf.Clamp01(dustiness);
            // The clamps bind explicit values too, e.g. a requested capAspect of 3 becomes 1.8.
            capAspect = Mathf.Clamp(capAspect, 0.15f, 1.8f);
            capSpread = Mathf.Clamp(capSpread, 0.3f, 4f);
            stemWidth = Mathf.Clamp(stemWidth, 0.2f, 4f);
            stemCollars = Mathf.Clamp(stemCollars, 0, 6);
            // Collars off in the settings: for auto-resolved bursts as much as cfg overrides.
            if (!cfg.stemCollars) stemCollars = 0;
            skirtScale = Mathf.Clamp(skirtScale, 0f, 5f);
            billowScale = Mathf.Clamp(billowScale, 0.4f, 2.5f);
            glowScale = Mathf.Clamp(glowScale, 0.2f, 5f);
            // pancakeStrength is applied after the preset, so tsar's 0.25–0.45 band is scaled as
            // well.
            pancake = Mathf.Clamp01(pancake * cfg.pancakeStrength); // 0 = top at tropopause
            // Set last, so a Resolve that throws midway is retried by the next ResolveOrAuto.
            Resolved = true;
        }

        // Records the current values as explicit requests, so a later Resolve keeps
        // them over the resolver's and the preset's choices (-1 stays unset).
        public NukeCloudProfile Latch()
        {
            // Call this after setting explicit fields and before Resolve. Once resolved, every
            // field is non-negative, and all of them would latch as requests.
            reqDustiness = dustiness;
            reqCapAspect = capAspect;
            reqCapSpread = capSpread;
            reqStemWidth = stemWidth;
            reqStemCollars = stemCollars;
            reqSkirtScale = skirtScale;
            reqBillowScale = billowScale;
            reqGlowScale = glowScale;
            return this;
        }

        static bool Has(string s, params string[] keys)
        {
            // Contains is ordinal and case-sensitive. Callers pass a lowercased name against
            // lowercase keys.
            for (int i = 0; i < keys.Length; ++i) if (s.Contains(keys[i])) return true;
            return false;
        }
    }
}
