/*
 * Simulates a retarding parachute for a part. It deploys on demand, or automatically deployDelay
 * seconds after the part's vessel first differs from the one it started on. FixedUpdate then
 * applies drag opposing surface velocity at an attach point given in part-local space. The drag
 * ramps through a smoothstep inflation curve that LateUpdate also uses to pose a procedurally
 * built canopy mesh and its riser lines along the velocity. The deployed and cut flags persist, so
 * a chute loaded while deployed returns fully inflated, and a cut chute cannot deploy again. The
 * canopy is built on first show and destroyed with the module, and one static material is shared
 * by every chute.
 */
using System.Collections.Generic;
using System.Globalization;

using KSP.Localization;
using UnityEngine;

namespace BDNukes
{
    public class ModuleNukeParachute : PartModule
    {
        /// <summary>
        /// Square metres of canopy; it also sets the mesh radius as sqrt(area/π), so 1600 gives
        /// about 22.6 m.
        /// </summary>
        [KSPField]
        public float canopyArea = 1600f;

        [KSPField]
        public float dragCoefficient = 0.8f;

        /// <summary>
        /// Seconds after release before an automatic deploy.
        /// </summary>
        [KSPField]
        public float deployDelay = 2f;

        /// <summary>
        /// Seconds from bag to full drag; it is floored at 0.1 in Inflation.
        /// </summary>
        [KSPField]
        public float inflationTime = 3f;

        /// <summary>
        /// Distance from the attach point to the canopy at full inflation; a half-filled canopy
        /// sits closer.
        /// </summary>
        [KSPField]
        public float riserLength = 45f;

        /// <summary>
        /// Deploy, whether manual or automatic, is refused in air thinner than this; the automatic
        /// path retries every physics tick.
        /// </summary>
        [KSPField]
        public float minDensity = 0.005f;

        /// <summary>
        /// Parsed once as "x, y, z" in invariant culture.
        /// </summary>
        [KSPField]
        public string attachPoint = "0, 0, -4";

        [KSPField(isPersistant = true, guiActive = true, guiName = "Retard Chute"),
         UI_Toggle(disabledText = "Off", enabledText = "Auto", scene = UI_Scene.All, affectSymCounterparts = UI_Scene.All)]
        public bool autoDeploy = true;

        [KSPField(isPersistant = true)]
        public bool deployed = false;

        [KSPField(isPersistant = true)]
        public bool cut = false;

        Vessel startVessel;
        float deployTime = 0f;
        /// <summary>
        /// Minus one until the vessel change is seen. It is not persisted, and startVessel is
        /// captured again at every OnStart.
        /// </summary>
        float releaseTime = -1f;
        Vector3 attachLocal;
        GameObject canopy;
        LineRenderer[] risers;
        /// <summary>
        /// Rim vertex positions in canopy space, one per riser.
        /// </summary>
        Vector3[] rimLocal;
        static Material vertexColorMat;

        [KSPEvent(guiActive = true, guiName = "Deploy Chute")]
        public void DeployEvent() { Deploy(); }

        [KSPEvent(guiActive = true, guiName = "Cut Chute")]
        public void CutEvent() { Cut(); }

        [KSPAction("Deploy Chute")]
        public void DeployAction(KSPActionParam p) { Deploy(); }

        [KSPAction("Cut Chute")]
        public void CutAction(KSPActionParam p) { Cut(); }

        public override void OnStart(StartState state)
        {
            attachLocal = ParseVector(attachPoint);

            if (!HighLogic.LoadedSceneIsFlight) return;

            startVessel = vessel;
            if (deployed && !cut)
            {
                // Backdating by the full inflation time makes Inflation return 1 at once.
                deployTime = Time.time - inflationTime;
                ShowCanopy(true);
            }
        }

        static Vector3 ParseVector(string s)
        {
            string[] parts = s.Split(',');
            // Any count other than three components gives the origin; a component that fails to
            // parse becomes 0, because TryParse zeroes its output.
            if (parts.Length != 3) return Vector3.zero;
            var inv = CultureInfo.InvariantCulture;
            var num = NumberStyles.Float;
            float.TryParse(parts[0].Trim(), num, inv, out float x);
            float.TryParse(parts[1].Trim(), num, inv, out float y);
            float.TryParse(parts[2].Trim(), num, inv, out float z);
            return new Vector3(x, y, z);
        }

        void Deploy()
        {
            if (deployed || cut || !HighLogic.LoadedSceneIsFlight) return;
            // Checked here so that both the button and automatic deploy respect the density floor.
            if (vessel == null || vessel.atmDensity < minDensity) return;

            deployed = true;
            deployTime = Time.time;
            ShowCanopy(true);
        }

        void Cut()
        {
            // Cut only hides the canopy; the flag makes the chute unusable for good.
            if (!deployed || cut) return;
            cut = true;
            ShowCanopy(false);
        }

        void OnDestroy()
        {
            if (canopy == null) return;
            var mesh = canopy.GetComponent<MeshFilter>();
            // A mesh created at run time is not freed with its GameObject, so it is destroyed
            // explicitly.
            if (mesh != null && mesh.sharedMesh != null) Destroy(mesh.sharedMesh);
            Destroy(canopy);
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || vessel.packed) return;

            // The first tick on a different vessel marks the release time.
            if (releaseTime < 0f && startVessel != null && vessel != startVessel)
                releaseTime = Time.time;

            // Example: released at t=50 with a 2 s delay, it deploys on the first tick after t=52
            // if the air is dense enough.
            if (autoDeploy && !deployed && !cut && releaseTime >= 0f && Time.time - releaseTime > deployDelay)
                Deploy();

            if (!deployed || cut) return;

            Vector3 v = vessel.srf_velocity;
            float speed = v.magnitude;
            // Skips near-zero speed, which also keeps the division below well away from zero.
            if (speed < 0.5f) return;

            float inflation = Inflation();
            // 0.5·ρ·v²·Cd·A, divided by 1000 for kilonewtons. Example: ρ 1.2, v 100, Cd 0.8, A
            // 1600 at full inflation gives 7680 kN.
            float drag = 0.5f * (float)vessel.atmDensity * speed * speed
                       * dragCoefficient * canopyArea * inflation / 1000f;

            // Applied at the attach point rather than the centre, so the drag also swings the part
            // to trail behind it.
            part.AddForceAtPosition(-v / speed * drag, part.transform.TransformPoint(attachLocal));
        }

        // Smoothstep ramp from bag (0) to full open (1): the canopy fills gradually
        // rather than snapping to full drag.
        float Inflation()
        {
            // Example with a 3 s inflation time: at 0.75 s, x is 0.25 and the result is 0.156; at
            // 1.5 s the result is 0.5.
            float x = Mathf.Clamp01((Time.time - deployTime) / Mathf.Max(0.1f, inflationTime));
            return x * x * (3f - 2f * x);
        }

        void LateUpdate()
        {
            if (canopy == null || !canopy.activeSelf || vessel == null) return;

            Vector3 vel = vessel.srf_velocity;
            // The canopy points against the velocity, or along the vessel's up axis below 1 m/s.
            Vector3 upAxis = vel.sqrMagnitude > 1f ? -vel.normalized : (Vector3)vessel.upAxis;
            Vector3 attach = part.transform.TransformPoint(attachLocal);

            // Animate inflation: the canopy plays out from a small bundle on the end of the
            // risers to a full, slightly wavy dome.
            float inf = Inflation();
            // A ±3% breathing of the width, repeating about every 2.7 s.
            float wave = 1f + 0.03f * Mathf.Sin(Time.time * 2.3f);
            float scaleXZ = Mathf.Lerp(0.08f, 1f, inf) * wave;
            // Across inflation the width grows from 8% to 100%, the height shrinks from 140% to
            // 100%, and the riser stretches from 60% to full length.
            float riser = riserLength * Mathf.Lerp(0.6f, 1f, inf);

            canopy.transform.position = attach + upAxis * riser;
            // Maps the mesh's +Y onto the chosen up axis.
            canopy.transform.rotation = Quaternion.FromToRotation(Vector3.up, upAxis);
            canopy.transform.localScale = new Vector3(scaleXZ, Mathf.Lerp(1.4f, 1f, inf), scaleXZ);

            // Risers run in world space from the attach point to their rim vertices.
            for (int i = 0; i < risers.Length; i++)
            {
                risers[i].SetPosition(0, attach);
                risers[i].SetPosition(1, canopy.transform.TransformPoint(rimLocal[i]));
            }
        }

        void ShowCanopy(bool show)
        {
            // Built lazily; hiding never destroys it.
            if (show && canopy == null) BuildCanopy();
            if (canopy != null) canopy.SetActive(show);
        }

        // Procedural canopy: a hemisphere (local +Y is the velocity-aligned up axis) with
        // alternating warm/light gores. Drag is analytic, so this is purely cosmetic.
        void BuildCanopy()
        {
            float radius = Mathf.Sqrt(canopyArea / Mathf.PI);
            var verts = new List<Vector3>();
            var colors = new List<Color>();
            var tris = new List<int>();
            // This gives 11 rings of 29 vertices; the last vertex of each ring repeats the first,
            // so the seam can close.
            int rings = 10, segs = 28;
            for (int ring = 0; ring <= rings; ring++)
            {
                // Latitude runs from 0.08·90° to 90°, leaving a small hole at the apex. A height
                // factor of 0.6 flattens the dome, and the last ring lies at height 0 with the
                // full radius.
                float lat = Mathf.Lerp(0.08f, 1f, ring / (float)rings) * Mathf.PI * 0.5f;
                float r = Mathf.Sin(lat) * radius;
                float h = Mathf.Cos(lat) * radius * 0.6f;
                for (int s = 0; s <= segs; s++)
                {
                    float a = s / (float)segs * 2f * Mathf.PI;
                    // A slight bulge between gore lines, repeating once per segment.
                    float bulge = 1f + 0.035f * Mathf.Abs(Mathf.Sin(a * segs * 0.5f));
                    verts.Add(new Vector3(Mathf.Cos(a) * r * bulge, h, Mathf.Sin(a) * r * bulge));
                    // Alternates colour by segment; with 28 segments, the duplicate seam vertex is
                    // warm like the first one.
                    bool warm = s % 2 == 0;
                    colors.Add(warm ? new Color(0.95f, 0.45f, 0.12f) : new Color(0.93f, 0.92f, 0.88f));
                }
            }

            int stride = segs + 1;
            for (int ring = 0; ring < rings; ring++)
                for (int s = 0; s < segs; s++)
                {
                    // Corners of one quad: a and b on this ring, c and d on the next.
                    int a = ring * stride + s, b = a + 1, c = a + stride, d = c + 1;
                    tris.Add(a); tris.Add(c); tris.Add(b);
                    tris.Add(b); tris.Add(c); tris.Add(d);
                    // back-face pair: visible from inside the canopy
                    tris.Add(a); tris.Add(b); tris.Add(c);
                    // Each quad is emitted twice with opposite winding, so both faces render.
                    tris.Add(b); tris.Add(d); tris.Add(c);
                }

            var mesh = new Mesh { name = "NukeChuteCanopy" };
            mesh.SetVertices(verts);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            canopy = new GameObject("BDNukes_Canopy");
            canopy.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = canopy.AddComponent<MeshRenderer>();
            mr.sharedMaterial = VertexColorMaterial();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            int nRisers = 14;
            risers = new LineRenderer[nRisers];
            rimLocal = new Vector3[nRisers];
            var lineMat = VertexColorMaterial();
            for (int i = 0; i < nRisers; i++)
            {
                // Every second rim vertex: 14 risers across 28 segments, all on warm columns.
                rimLocal[i] = verts[rings * stride + i * 2];
                var go = new GameObject("Riser" + i);
                // Parented to the canopy so they hide with it; world-space positions are set each
                // frame in LateUpdate.
                go.transform.SetParent(canopy.transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = 2;
                lr.startWidth = lr.endWidth = 0.12f;
                lr.sharedMaterial = lineMat;
                lr.startColor = lr.endColor = new Color(0.85f, 0.83f, 0.78f);
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                risers[i] = lr;
            }

            // Built hidden; ShowCanopy decides whether it is visible.
            canopy.SetActive(false);
        }

        static Material VertexColorMaterial()
        {
            if (vertexColorMat != null) return vertexColorMat;
            // Uses the first of these shaders that is found.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("KSP/Unlit") ?? Shader.Find("KSP/Diffuse");
            vertexColorMat = new Material(shader) { color = new Color(0.9f, 0.9f, 0.9f, 1f) };
            return vertexColorMat;
        }
    }
}
