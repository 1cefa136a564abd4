/*
 * Plain data record describing one burst, passed by reference to NukeFallout.Spawn, whose Setup
 * keeps it and reads its fields every frame. NukeFallout reads the position, timing, wind,
 * source-geometry and colour fields.
 */
using UnityEngine;

namespace BDNukes
{
    /// <summary>Everything the aftermath effects need to know about a burst.</summary>
    internal class NukeAftermathParams
    {
        public CelestialBody body;
        public double lat;
        public double lon;
        public double groundAlt;
        public float W;
        public float R;
        public float hb;
        public float yieldTimeScale;
        /// <summary>
        /// NukeFallout.Now subtracts both spawnTime and delay from Time.time, so aftermath time
        /// zero falls delay seconds after spawnTime.
        /// </summary>
        public float spawnTime;
        public float delay;
        public NukeWind wind;
        public float particleScale;
        public float t0;
        public float tauRise;
        public float riseTime;
        public float srcTop;
        public float srcR0;
        public float srcR1;
        public float falloutK;
        public bool water;
        public Color plumeCol;
        public Color plumeDark;
        public Color dustTint;
        public bool scorch;
        public bool fires;
        public bool afterglow;
        public float rScorch;
        public float rOuter;
    }
}
