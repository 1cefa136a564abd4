using System.Collections.Generic;
using UnityEngine;

namespace BDNukes
{
    /// <summary>
    /// Shared coordinator. It owns the active-cinematic registry, the merged blast sound, the
    /// camera shake, the screen flash and a session wind heading. It persists for the whole
    /// session. LateUpdate order 32000 applies the shake late in the frame.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    internal class NukeFXManager : MonoBehaviour
    {
        /// <summary>
        /// Created on first access. Use Existing to read without creating.
        /// </summary>
        public static NukeFXManager Instance
        {
            get
            {
                if (instance == null)
                    instance = new GameObject("BDNukes_Manager").AddComponent<NukeFXManager>();
                return instance;
            }
        }

        public static NukeFXManager Existing => instance;

        private static NukeFXManager instance;

        private readonly List<NukeCinematic> active = new List<NukeCinematic>();

        public void Register(NukeCinematic c) { if (!active.Contains(c)) active.Add(c); }
        public void Unregister(NukeCinematic c) { active.Remove(c); }

        // Scale particle budgets down as more bursts are active at once.
        public static float LODScale()
        {
            var s = NukeSettings.Current;
            if (!s.burstLOD || instance == null) return 1f;
            // Starts at 1, so the count is one more than the live bursts. With lodStrength 0.5 and
            // two live bursts, n=3 gives about 0.58, before the clamp.
            int n = 1;
            for (int i = 0; i < instance.active.Count; i++)
                if (instance.active[i] != null) n++;
            return Mathf.Clamp(Mathf.Pow(n, -s.lodStrength), s.minLODScale, 1f);
        }

        public int ActiveCount => active.Count;

        // Burst blast sound, merged: several bursts within the window share one clip.
        public bool TryClaimBlastSound()
        {
            // The first call always succeeds because the last-sound time starts at -1000. Later
            // calls inside the window return false.
            if (Time.time - lastBlastSound < NukeSettings.Current.soundMergeWindow) return false;
            lastBlastSound = Time.time;
            return true;
        }

        private float lastBlastSound = -1000f;

        // ---- environment camera shake -------------------------------------------------------
        // Perlin-driven rotation shake per burst, decaying quadratically over its duration.

        private struct Shake { public float amplitude, duration, start; }
        private readonly List<Shake> shakes = new List<Shake>();
        private Transform shakenTransform;
        private Quaternion appliedShake = Quaternion.identity;
        private float noiseSeed;

        public void AddShake(float amplitude, float duration)
        {
            if (amplitude <= 0.001f || duration <= 0f) return;
            shakes.Add(new Shake { amplitude = amplitude, duration = duration, start = Time.time });
        }

        private UnityEngine.Texture2D white;

        public float WindHeading { get; private set; } = 0f;

        // ---- lifecycle --------------------------------------------------------------------

        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
            noiseSeed = Random.value * 100f;
            WindHeading = Random.Range(0f, 360f);
            white = Texture2D.whiteTexture;
        }

        private void OnDestroy()
        {
            RestoreCamera();
            if (instance == this) instance = null;
        }

        // Undo the previous frame's offset in Update, then re-apply it in LateUpdate.
        private void Update() => RestoreCamera();

        private void LateUpdate()
        {
            float intensity = 0f;
            for (int i = shakes.Count - 1; i >= 0; i--)
            {
                // Decay is quadratic: halfway through, a shake has 25% of its amplitude.
                float a = (Time.time - shakes[i].start) / shakes[i].duration;
                if (a >= 1f) { shakes.RemoveAt(i); continue; }
                float decay = 1f - a;
                intensity += shakes[i].amplitude * decay * decay;
            }
            // The sum is capped at 1.5 before the user multiplier is applied.
            intensity = Mathf.Min(intensity, 1.5f) * NukeSettings.Current.cameraShake;
            // An early return leaves no offset, since Update has already restored the camera.
            if (intensity < 0.002f || FlightCamera.fetch == null) return;

            float t = Time.time * 22f;
            // Offsets are Euler degrees. Intensity 1 gives about ±2.5° of pitch and yaw and ±1.25°
            // of roll.
            float amp = intensity * 2.5f;
            var offset = new Vector3(
                (Mathf.PerlinNoise(t, noiseSeed) - 0.5f) * 2f * amp,
                (Mathf.PerlinNoise(noiseSeed, t) - 0.5f) * 2f * amp,
                (Mathf.PerlinNoise(t * 0.7f, noiseSeed + 7f) - 0.5f) * amp);
            shakenTransform = FlightCamera.fetch.transform;
            appliedShake = Quaternion.Euler(offset);
            // Applied on the right, the same side where RestoreCamera applies the inverse.
            shakenTransform.localRotation = shakenTransform.localRotation * appliedShake;
        }

        private void RestoreCamera()
        {
            if (shakenTransform != null)
                shakenTransform.localRotation = shakenTransform.localRotation * Quaternion.Inverse(appliedShake);
            appliedShake = Quaternion.identity;
        }

        // ---- screen effects ---------------------------------------------------------------
        // Each burst's dimming multiplies what is left of the screen; the strongest warmth wins.
        // A warm tint is drawn first, then a white flash over it.

        private void OnGUI()
        {
            // Drawing only on Repaint draws once per frame.
            if (Event.current.type != EventType.Repaint || active.Count == 0) return;
            float keep = 1f, warm = 0f;
            for (int i = 0; i < active.Count; i++)
            {
                if (active[i] == null) continue;
                active[i].GetScreenContribution(out float dim, out float warmth);
                // Two bursts each dimming by 0.5 leave 0.25, so the flash is 0.75 before the
                // setting scales it.
                keep *= 1f - Mathf.Clamp01(dim);
                warm = Mathf.Max(warm, warmth);
            }
            var s = NukeSettings.Current;
            float flash = Mathf.Min(Mathf.Clamp01((1f - keep) * s.screenFlash), s.maxScreenFlash);
            warm = Mathf.Clamp01(warm * s.screenTint);
            if (flash < 0.003f && warm < 0.003f) return;
            GUI.depth = 1000;
            var rect = new Rect(0, 0, Screen.width, Screen.height);
            Color prev = GUI.color;
            if (warm > 0.003f) // warmest first; the white lands over it
            {
                GUI.color = new Color(1f, 0.52f, 0.18f, warm);
                GUI.DrawTexture(rect, white);
            }
            if (flash > 0.003f)
            {
                GUI.color = new Color(1f, 0.98f, 0.94f, flash);
                GUI.DrawTexture(rect, white);
            }
            // Restores the colour so later GUI drawing is not tinted.
            GUI.color = prev;
        }
    }
}
