using System;
using UnityEngine;

namespace BDNukes;

/// <summary>Turbulent wind. Builds one random meandering gust path (2 s control points, unit direction chain) and
/// reuses it for every sample: wind(time) = Unit(time) * speed, with the speed blended between a low and a high value.
/// Times at or below 0 return zero (idle cloud).</summary>
internal class NukeWind
{
    private const float Step = 2f;          // control-point spacing, seconds
    private readonly Vector2[] table;       // cumulative-integral positions at spline knots
    private readonly Vector2[] dirs;        // unit direction per segment
    public readonly float lowSpeed;
    public readonly float hiSpeed;

    public NukeWind(float headingDeg, float speed, float shear, int seed, float maxTime)
    {
        lowSpeed = Mathf.Max(0f, speed);
        // Shear is floored at 0.5, so hiSpeed is at least half of lowSpeed. For example, speed 10
        // with shear 0.2 gives 5.
        hiSpeed = lowSpeed * Mathf.Max(0.5f, shear);
        // The same seed always gives the same path. Reordering the NextDouble draws below changes
        // the path for every seed.
        System.Random r = new System.Random(seed);
        // Steady heading drift of at most ±0.08 degrees per second.
        float dPhase = ((float)r.NextDouble() * 2f - 1f) * 0.08f;
        // The meander swings between 6 and 14 degrees either side.
        float control = 6f + 8f * (float)r.NextDouble();
        float freq = (2f * Mathf.PI) / (180f + 240f * (float)r.NextDouble()); // 180-420 s gust period
        float phase = (float)r.NextDouble() * 2f * Mathf.PI;
        float start = headingDeg + ((float)r.NextDouble() * 2f - 1f) * 10f;
        // One knot per 2 s plus two spare, kept within 4 to 20000 knots. For example, maxTime 600
        // gives 302 knots, reaching 602 s.
        int n = Mathf.Clamp(Mathf.CeilToInt(maxTime / Step) + 2, 4, 20000);
        table = new Vector2[n];
        dirs = new Vector2[n];
        Vector2 p = Vector2.zero;
        for (int i = 0; i < n; i++)
        {
            float t = i * Step;
            float a = (start + dPhase * t + control * Mathf.Sin(freq * t + phase)) * Mathf.Deg2Rad;
            // Heading 0 gives (0,1), north; 90 gives (1,0), east.
            Vector2 d = new Vector2(Mathf.Sin(a), Mathf.Cos(a)); // heading → x=east, z=north
            dirs[i] = d;
            table[i] = p; // position at knot i
            p += d * Step; // integrate one control-point segment
        }
    }

    private Vector2 Unit(float time)
    {
        if (time <= 0f) return Vector2.zero;
        float f = time / Step;
        int i = Mathf.FloorToInt(f);
        if (i >= table.Length - 1) // beyond the pregenerated horizon: extrapolate the final segment
            return table[table.Length - 1] + dirs[dirs.Length - 1] * (time - (table.Length - 1) * Step);
        return Vector2.Lerp(table[i], table[i + 1], f - i);
    }

    private static Vector3 V3(Vector2 v) { return new Vector3(v.x, 0f, v.y); }
    public Vector3 Low(float time) { return V3(Unit(time) * lowSpeed); }
    public Vector3 Hi(float time) { return V3(Unit(time) * hiSpeed); }
    public Vector3 At(float time, float frac) { return V3(Unit(time) * Mathf.Lerp(lowSpeed, hiSpeed, Mathf.Clamp01(frac))); }
    public Vector3 Dir(float time)
    {
        // Negative time uses the first segment, and times past the table use the last.
        int i = Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(0f, time) / Step), 0, dirs.Length - 1);
        return V3(dirs[i]);
    }
}

/// <summary>Per-cloud shape parameters. W thermal width, R outer radius, hb breakup height.</summary>
internal struct NukeCloudEnv
{
    public CelestialBody body;
    public double lat, lon, alt;
    public float W, R, hb, groundFactor;
    public bool overOcean;
    public float cloudTopASL;  // atmosphere column top above the detonation point (ASL)
    public float tropopauseASL; // tropopause ASL
}

// ===================================================================
// Quality preset.
// ===================================================================
internal enum NukeQuality { Low, Medium, High, Ultra, Custom }
