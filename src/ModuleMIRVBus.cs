using System;
using UnityEngine;

namespace BDNukes
{
    // Marks a nuke part as a MIRV bus. On detonation it spawns its remaining warheads
    // as staggered NukeFX blasts at scattered footprint offsets around the primary
    // impact point, each running the cloud sequence on its own.
    public class ModuleMIRVBus : PartModule
    {
        /// <summary>
        /// Includes the primary blast, so the bus adds warheads - 1 sub-warheads.
        /// </summary>
        [KSPField]
        public int warheads = 10;
        [KSPField]
        public float spread = 6000f; // footprint radius covered by the whole volley (m)
        [KSPField]
        public float interval = 0.6f; // airburst stagger between sub-warheads (s)

        public override string GetInfo()
        {
            return string.Format("MIRV bus: {0} warheads\nFootprint radius: {1:0.#} km", Mathf.Max(1, warheads), spread / 1000f);
        }

        // Randomised footprint layout: sunflower (Vogel) spiral with jitter on radius
        // and angle plus a random rotation, shuffled so the visit order isn't a
        // recognisable spiral either. The primary blast sits at the bus location
        // itself.
        public Vector2[] FootprintOffsets(int count)
        {
            // A zero or negative count yields an empty array.
            Vector2[] offsets = new Vector2[Mathf.Max(0, count)];
            // The golden angle, about 2.40 rad (137.5°).
            const float golden = Mathf.PI * (3f - 2.23606798f); // pi * (3 - sqrt 5)
            float rotation = UnityEngine.Random.value * 2f * Mathf.PI;
            for (int i = 0; i < offsets.Length; ++i)
            {
                // The square root of the slot fraction gives equal-area rings. Jitter keeps rFrac
                // within (0.2/n, (n - 0.2)/n), so every r stays inside spread. With n = 9, the
                // first slot lands near 0.24 × spread and the last near 0.97 × spread.
                float rFrac = (i + 0.5f + UnityEngine.Random.Range(-0.3f, 0.3f)) / offsets.Length;
                float r = spread * Mathf.Sqrt(rFrac);
                float theta = rotation + i * golden + UnityEngine.Random.Range(-0.25f, 0.25f);
                offsets[i] = new Vector2(Mathf.Cos(theta), Mathf.Sin(theta)) * r;
            }
            // Fisher-Yates
            for (int i = offsets.Length - 1; i > 0; --i)
            {
                // Range's int upper bound is exclusive, hence i + 1, which lets an element stay in
                // place.
                int j = UnityEngine.Random.Range(0, i + 1);
                Vector2 tmp = offsets[i]; offsets[i] = offsets[j]; offsets[j] = tmp;
            }
            return offsets;
        }
    }
}
