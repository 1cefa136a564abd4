/*
 * Turns a part module's config (a radius profile, color bands, fin sets and named transforms) into
 * a runtime model under the part's model transform. OnLoad parses the config into a Spec,
 * registers it in a static table under a key string that encodes every parsed value, and builds at
 * once. OnStart builds again for instances that did not parse, and GetSpec resolves their spec
 * from this instance, the static table, the prefab's module at the same position, or the part
 * config. Meshes and materials live in static caches keyed by value strings, so parts with
 * identical specs share them. The body is a lathed mesh with a generated paneled texture; fins are
 * thin slabs with an optional box or ring shroud.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BDNukes {
    // Rebuilds a missile's model in memory from the part cfg: a surface of revolution (the nose/body
    // profile spun around the part's long axis), optional straight fins with optional ring/box shroud,
    // and the transforms the base classes find by name, all parented under the part's model transform.
    // Authoring is PROFILE/BAND/FINS/TRANSFORM child nodes of this module.
    public class ModuleProceduralModel : PartModule {
        /// <summary>
        /// Name of the child created under the model transform; Build looks for an existing child
        /// with this name to decide whether to skip or replace it.
        /// </summary>
        public const string RootName = "BDNukes_ProceduralModel";
        /// <summary>
        /// Child of the root that holds the body, the fins and the collider, and takes the axis-Y
        /// rotation; the named transforms are siblings of it, so that rotation never applies to
        /// them.
        /// </summary>
        private const string GeometryName = "Geometry";

        // Specs are stored per content key; instances reach them either directly or through the
        // loaded part prefab.
        static readonly Dictionary<string, Spec> specs = new Dictionary<string, Spec>();
        /// <summary>
        /// Keys are "body|" or "fins&lt;index&gt;|" followed by the spec key; an entry whose Mesh
        /// has been destroyed compares equal to null and is rebuilt by CachedMesh.
        /// </summary>
        static readonly Dictionary<string, Mesh> meshCache = new Dictionary<string, Mesh>();
        /// <summary>
        /// Holds body materials under a key of texture-relevant values and fin materials under
        /// "fin|color|shininess".
        /// </summary>
        static readonly Dictionary<string, Material> materialCache = new Dictionary<string, Material>();

        /// <summary>
        /// from and to are distances along the profile's x axis (from the nose), the same units the
        /// body texture uses for its rows; Parse swaps them so from &lt;= to.
        /// </summary>
        class BandSpec { public float from, to; public Color color; }
        class FinSpec {
            /// <summary>
            /// Front and back values are distances from the nose along the profile's x axis; span
            /// is the tip's radial distance from the axis, not its length beyond the hull.
            /// </summary>
            public int count = 4; public float roll, rootFront, rootBack, tipFront, tipBack, span, thickness = 0.03f;
            public Color color; public string shroud = "none"; public float shroudChord;
        }
        /// <summary>
        /// position is in root space; forward becomes the created transform's local +Z, and up is
        /// used only when hasUp is set.
        /// </summary>
        class TransformSpec { public string name; public Vector3 position, forward, up; public bool hasUp; }
        /// <summary>
        /// Every parsed value lives here; key concatenates them all, so two configs with equal
        /// values produce the same key and share the static spec entry and the cached meshes.
        /// </summary>
        class Spec {
            public bool axisY;
            public float length;
            public Color bodyColor;
            public float shininess;
            public bool panelLines;
            public float seamSpacing;
            public string collider;
            public int segments;
            public Vector2[] profile;
            public readonly List<BandSpec> bands = new List<BandSpec>();
            public readonly List<FinSpec> fins = new List<FinSpec>();
            public readonly List<TransformSpec> transforms = new List<TransformSpec>();
            /// <summary>
            /// Largest radius in the profile; it feeds the capsule radius, the default fin span,
            /// the body texture width and the widest-section range in BodyMaterial.
            /// </summary>
            public float maxRadius;
            public string key;
        }

        // Serialized so a copied part keeps its spec key even if the prefab lookup fails.
        [SerializeField] string specKey;
        /// <summary>
        /// Key of the spec this instance last built; Build(true) skips rebuilding when an existing
        /// root was built from the same key.
        /// </summary>
        [SerializeField] string builtKey;
        /// <summary>
        /// Cached reference only; it is not serialized, so copies find their spec again through
        /// GetSpec.
        /// </summary>
        Spec spec;

        // Specs with axis = Y have their geometry rotated so the profile's nose points along +Y
        // instead of +Z.
        public bool AxisIsY => GetSpec()?.axisY ?? false;

        /// <summary>
        /// Only nodes carrying PROFILE are parsed; a node without one, or a profile with fewer than
        /// two points, leaves the current spec and model as they are.
        /// </summary>
        public override void OnLoad(ConfigNode node) {
            base.OnLoad(node);
            if (!node.HasNode("PROFILE")) return;
            Spec parsed = Parse(node, part != null && part.partInfo != null ? part.partInfo.name : part?.name);
            if (parsed == null) return;
            spec = parsed;
            specKey = parsed.key;
            // Registering the spec under its key lets other instances with the same specKey
            // resolve it without reparsing.
            specs[parsed.key] = parsed;
            // fromConfig true means an existing root built from a different key is destroyed and
            // rebuilt.
            Build(true);
        }

        /// <summary>
        /// Build(false) never replaces an existing root, and after building it clears the part's
        /// cached renderer lists.
        /// </summary>
        public override void OnStart(StartState state) {
            base.OnStart(state);
            Build(false);
        }

        /// <summary>
        /// Lookup order is this instance's spec, the static table by specKey, the prefab module at
        /// the same ordinal, then the matching MODULE node in the part config; each hit is stored
        /// in spec.
        /// </summary>
        Spec GetSpec() {
            if (spec != null) return spec;
            if (!string.IsNullOrEmpty(specKey) && specs.TryGetValue(specKey, out Spec cached)) return spec = cached;
            // Instances that never parsed the cfg take the spec from the loaded prefab's module at the
            // same ordinal, so several procedural modules on one part each keep their own spec.
            int ordinal = 0;
            // Counts the ModuleProceduralModel modules listed before this one; the second such
            // module on a part gets ordinal 1.
            foreach (PartModule m in part.Modules) { if (m == this) break; if (m is ModuleProceduralModel) ordinal++; }
            Part prefab = part.partInfo?.partPrefab;
            // The prefab itself is skipped here so it does not look up its own modules.
            if (prefab != null && prefab != part) {
                int i = 0;
                foreach (PartModule pm in prefab.Modules) {
                    if (!(pm is ModuleProceduralModel s)) continue;
                    // Only the module at the matching ordinal is examined; if it has neither a
                    // spec nor a known key, no later module can match and control falls through to
                    // the config lookup.
                    if (i++ != ordinal) continue;
                    if (s.spec != null) return spec = s.spec;
                    if (!string.IsNullOrEmpty(s.specKey) && specs.TryGetValue(s.specKey, out Spec shared)) return spec = shared;
                }
            }
            // Prefab has no spec yet: read the same ordinal's config node directly.
            ConfigNode partConfig = part.partInfo?.partConfig;
            if (partConfig != null) {
                int i = 0;
                foreach (ConfigNode module in partConfig.GetNodes("MODULE")) {
                    if (module.GetValue("name") != nameof(ModuleProceduralModel)) continue;
                    if (i++ != ordinal) continue;
                    spec = Parse(module, part.partInfo.name);
                    if (spec != null) { specKey = spec.key; specs[spec.key] = spec; }
                    // Returns Parse's result even when it is null, without trying any further
                    // source.
                    return spec;
                }
            }
            // Reached when no prefab module and no config node supplied a spec; Build then returns
            // without creating anything.
            return null;
        }

        /// <summary>
        /// Commas, spaces and tabs all separate numbers, so "0.5, 1" and "0.5 1" parse alike.
        /// </summary>
        static readonly char[] Separators = new char[] { ',', ' ', '\t' };

        /// <summary>
        /// Tokens that fail to parse are dropped rather than kept as zero, so "1, x, 2" yields [1,
        /// 2] and the later values move up a position. Invariant culture means '.' is always the
        /// decimal mark.
        /// </summary>
        static float[] Floats(string s) {
            if (string.IsNullOrEmpty(s)) return new float[0];
            string[] parts = s.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            List<float> result = new List<float>(parts.Length);
            foreach (string p in parts) if (float.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) result.Add(f);
            return result.ToArray();
        }

        /// <summary>
        /// Returns def when the value is missing or does not parse as a float.
        /// </summary>
        static float F(ConfigNode n, string name, float def) {
            string s = n.GetValue(name);
            return s != null && float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : def;
        }

        /// <summary>
        /// Parses as a float and rounds, so "4.6" gives 5; a missing or unparseable value gives
        /// def.
        /// </summary>
        static int I(ConfigNode n, string name, int def) {
            string s = n.GetValue(name);
            return s != null && float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? Mathf.RoundToInt(f) : def;
        }

        static bool B(ConfigNode n, string name, bool def) {
            string s = n.GetValue(name);
            return s != null && bool.TryParse(s.Trim(), out bool b) ? b : def;
        }

        /// <summary>
        /// Needs at least three numbers; alpha defaults to 1, so "1 0 0" is opaque red, and fewer
        /// than three numbers return def.
        /// </summary>
        static Color C(string s, Color def) {
            float[] v = Floats(s);
            return v.Length >= 3 ? new Color(v[0], v[1], v[2], v.Length > 3 ? v[3] : 1f) : def;
        }

        static Vector3 V(string s, Vector3 def) {
            float[] v = Floats(s);
            return v.Length >= 3 ? new Vector3(v[0], v[1], v[2]) : def;
        }

        /// <summary>
        /// The "R" format round-trips floats, so equal values give identical key text and distinct
        /// values give distinct text. The color form leaves alpha out.
        /// </summary>
        static string K(float f) { return f.ToString("R", CultureInfo.InvariantCulture); }
        static string K(Color c) { return K(c.r) + "," + K(c.g) + "," + K(c.b); }
        static string K(Vector3 v) { return K(v.x) + "," + K(v.y) + "," + K(v.z); }

        /// <summary>
        /// Returns null only when fewer than two usable PROFILE points are found; every other
        /// missing value falls back to a default.
        /// </summary>
        static Spec Parse(ConfigNode node, string partName) {
            Spec s = new Spec {
                axisY = string.Equals(node.GetValue("axis")?.Trim(), "Y", StringComparison.OrdinalIgnoreCase),
                length = F(node, "length", 0f),
                bodyColor = C(node.GetValue("bodyColor"), new Color(0.7f, 0.7f, 0.68f)),
                shininess = F(node, "shininess", 0.3f),
                panelLines = B(node, "panelLines", true),
                seamSpacing = Mathf.Max(0f, F(node, "seamSpacing", 0f)),
                collider = (node.GetValue("collider") ?? "capsule").Trim().ToLowerInvariant(),
                segments = Mathf.Clamp(I(node, "segments", 48), 8, 128),
            };
            List<Vector2> profile = new List<Vector2>();
            ConfigNode profileNode = node.GetNode("PROFILE");
            // Each point is "x, radius" with x the distance from the nose; negative radii clamp to
            // 0. Points keep file order and are not sorted, while RadiusAt expects x to increase.
            if (profileNode != null) foreach (string pv in profileNode.GetValues("point")) {
                float[] xy = Floats(pv);
                if (xy.Length >= 2) profile.Add(new Vector2(xy[0], Mathf.Max(0f, xy[1])));
            }
            if (profile.Count < 2) { Debug.LogError("[BDNukes]: ModuleProceduralModel on " + partName + " needs a PROFILE with at least two points."); return null; }
            s.profile = profile.ToArray();
            // A profile ending at x = 3.2 with no length gives length 3.2, and the lathe then
            // places the nose at z = +1.6 and x = 3.2 at z = -1.6.
            if (s.length <= 0f) s.length = profile[profile.Count - 1].x;
            // maxRadius is computed before the fins are parsed because it supplies the default fin
            // span.
            foreach (Vector2 p in profile) s.maxRadius = Mathf.Max(s.maxRadius, p.y);
            foreach (ConfigNode band in node.GetNodes("BAND")) {
                BandSpec b = new BandSpec { from = F(band, "from", 0f), to = F(band, "to", 0f), color = C(band.GetValue("color"), s.bodyColor) };
                if (b.to < b.from) { float t = b.to; b.to = b.from; b.from = t; }
                s.bands.Add(b);
            }
            foreach (ConfigNode fins in node.GetNodes("FINS")) {
                FinSpec f = new FinSpec {
                    count = Mathf.Clamp(I(fins, "count", 4), 1, 32),
                    roll = F(fins, "roll", 0f),
                    rootFront = F(fins, "rootFront", 0f), rootBack = F(fins, "rootBack", 0f),
                    tipFront = F(fins, "tipFront", 0f), tipBack = F(fins, "tipBack", 0f),
                    span = F(fins, "span", s.maxRadius * 2f), thickness = Mathf.Max(0.001f, F(fins, "thickness", 0.03f)),
                    color = C(fins.GetValue("color"), s.bodyColor * 0.8f),
                    shroud = (fins.GetValue("shroud") ?? "none").Trim().ToLowerInvariant(),
                };
                // Defaults to the tip chord, the distance between tipFront and tipBack; it is read
                // after those are set.
                f.shroudChord = F(fins, "shroudChord", Mathf.Abs(f.tipBack - f.tipFront));
                // Alpha is forced to 1 so the fin material and its cache key do not depend on a
                // configured alpha.
                f.color.a = 1f;
                s.fins.Add(f);
            }
            // Default transform direction is the nose direction in root space: +Y for axis-Y
            // specs, +Z otherwise.
            Vector3 defaultForward = s.axisY ? Vector3.up : Vector3.forward;
            foreach (ConfigNode tn in node.GetNodes("TRANSFORM")) {
                string name = tn.GetValue("name");
                if (string.IsNullOrEmpty(name)) continue;
                TransformSpec t = new TransformSpec {
                    name = name.Trim(), position = V(tn.GetValue("position"), Vector3.zero), forward = V(tn.GetValue("forward"), defaultForward),
                };
                // A zero or near-zero forward falls back to the default, since it could not be
                // normalized later.
                if (t.forward.sqrMagnitude < 1e-8f) t.forward = defaultForward;
                if (tn.HasValue("up")) { t.up = V(tn.GetValue("up"), Vector3.up); t.hasUp = t.up.sqrMagnitude > 1e-8f; }
                s.transforms.Add(t);
            }
            // Every parsed field, including transform names and fin settings, goes into the key,
            // so any config change makes OnLoad's Build(true) discard the old root and rebuild.
            var key = new System.Text.StringBuilder();
            key.Append(s.axisY ? "Y" : "Z").Append('|').Append(K(s.length)).Append('|').Append(K(s.bodyColor)).Append('|').Append(K(s.shininess)).Append('|').Append(s.panelLines).Append('|')
               .Append(K(s.seamSpacing)).Append('|').Append(s.collider).Append('|').Append(s.segments).Append("|P");
            foreach (Vector2 p in s.profile) key.Append(K(p.x)).Append(':').Append(K(p.y)).Append(';');
            key.Append("|B");
            foreach (BandSpec b in s.bands) key.Append(K(b.from)).Append(':').Append(K(b.to)).Append(':').Append(K(b.color)).Append(';');
            key.Append("|F");
            foreach (FinSpec f in s.fins) key.Append(f.count).Append(':').Append(K(f.roll)).Append(':').Append(K(f.rootFront)).Append(':').Append(K(f.rootBack)).Append(':').Append(K(f.tipFront)).Append(':').Append(K(f.tipBack)).Append(':').Append(K(f.span)).Append(':').Append(K(f.thickness)).Append(':').Append(K(f.color)).Append(':').Append(f.shroud).Append(':').Append(K(f.shroudChord)).Append(';');
            key.Append("|T");
            foreach (TransformSpec t in s.transforms) key.Append(t.name).Append(':').Append(K(t.position)).Append(':').Append(K(t.forward)).Append(':').Append(t.hasUp ? K(t.up) : "-").Append(';');
            s.key = key.ToString();
            return s;
        }

        /// <summary>
        /// Builds Root &gt; Geometry &gt; Body and Fins&lt;i&gt;, adds an optional collider on
        /// Geometry, then the named transforms under Root. With fromConfig false an existing root
        /// is kept whatever its key.
        /// </summary>
        void Build(bool fromConfig) {
            Spec s = GetSpec();
            if (s == null || part == null) return;
            // Falls back to the part transform when there is no "model" child.
            Transform model = part.transform.Find("model");
            if (model == null) model = part.transform;
            Transform existing = model.Find(RootName);
            if (existing != null) {
                if (!fromConfig || builtKey == s.key) return;
                UnityEngine.Object.DestroyImmediate(existing.gameObject);
            }
            // Runs only when a new root is about to be built, after any old root has been
            // destroyed.
            StripPlaceholder(model);
            // New objects take the model's layer.
            int layer = model.gameObject.layer;
            GameObject root = new GameObject(RootName) { layer = layer };
            root.transform.SetParent(model, false);
            GameObject geometry = new GameObject(GeometryName) { layer = layer };
            geometry.transform.SetParent(root.transform, false);
            // Author in +Z / nose +Z; Y-up specs reorient here.
            if (s.axisY) geometry.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);

            GameObject bodyGo = new GameObject("Body") { layer = layer };
            bodyGo.transform.SetParent(geometry.transform, false);
            // The body mesh is cached under the spec key, so identical specs reuse one Mesh.
            Mesh bodyMesh = CachedMesh("body|" + s.key, () => BuildLathe(s));
            bodyGo.AddComponent<MeshFilter>().sharedMesh = bodyMesh;
            bodyGo.AddComponent<MeshRenderer>().sharedMaterial = BodyMaterial(s);

            // Bounds is a struct, so encapsulating fin bounds grows this copy and leaves the
            // mesh's own bounds unchanged; the box collider uses it.
            Bounds bounds = bodyMesh.bounds;
            for (int i = 0; i < s.fins.Count; i++) {
                FinSpec fs = s.fins[i];
                GameObject finGo = new GameObject("Fins" + i) { layer = layer };
                finGo.transform.SetParent(geometry.transform, false);
                // The fin index is in the cache key because one spec can hold several FINS sets
                // with different meshes.
                Mesh finMesh = CachedMesh("fins" + i + "|" + s.key, () => BuildFins(s, fs));
                finGo.AddComponent<MeshFilter>().sharedMesh = finMesh;
                finGo.AddComponent<MeshRenderer>().sharedMaterial = FinMaterial(fs.color, s.shininess);
                bounds.Encapsulate(finMesh.bounds);
            }

            // Only "capsule" and "box" add a collider; any other value adds none and leaves
            // part.collider as it was.
            Collider target = null;
            if (s.collider == "capsule") {
                float near = s.profile[0].x, far = s.profile[s.profile.Length - 1].x;
                CapsuleCollider cap = geometry.AddComponent<CapsuleCollider>();
                // Direction 2 is the Z axis, the axis the lathe spins around.
                cap.direction = 2;
                cap.radius = Mathf.Max(0.01f, s.maxRadius);
                // Height never drops below the diameter, which a capsule needs to keep both
                // hemispheres.
                cap.height = Mathf.Max(Mathf.Abs(far - near), cap.radius * 2f);
                // The body runs from z = half - near to z = half - far, so this is its midpoint.
                // With length 5 and a profile from 0 to 4, the center is 2.5 - 2 = 0.5, halfway
                // between z = 2.5 and z = -1.5.
                cap.center = new Vector3(0f, 0f, s.length / 2f - (near + far) / 2f);
                target = cap;
            } else if (s.collider == "box") {
                BoxCollider box = geometry.AddComponent<BoxCollider>();
                box.center = bounds.center;
                box.size = Vector3.Max(bounds.size, Vector3.one * 0.01f);
                target = box;
            }

            // These transforms hang from Root rather than Geometry, so their position and forward
            // are read in root space and are not rotated for axis-Y specs.
            foreach (TransformSpec t in s.transforms) {
                GameObject go = new GameObject(t.name) { layer = layer };
                go.transform.SetParent(root.transform, false);
                go.transform.localPosition = t.position;
                // The spec's forward becomes the transform's local +Z through LookRotation.
                Vector3 up = t.forward.normalized;
                Vector3 refUp = t.hasUp ? t.up : Vector3.up;
                // When the reference up is within about 2.6 degrees of forward, LookRotation has
                // no usable roll, so forward is tried instead, or up when forward itself is mostly
                // along Z. For forward (0,1,0) with the default up, the dot is 1 and refUp becomes
                // (0,0,1).
                if (Mathf.Abs(Vector3.Dot(up, refUp.normalized)) > 0.999f) refUp = Mathf.Abs(up.z) < 0.9f ? Vector3.forward : Vector3.up;
                go.transform.localRotation = Quaternion.LookRotation(up, refUp);
            }

            builtKey = s.key;
            if (target != null) part.collider = target;
            // The renderer caches are cleared only on the OnStart path, which ran after the part's
            // renderers may already have been gathered.
            if (!fromConfig) { part.ResetModelMeshRenderersCache(); part.ResetModelRenderersCache(); }
        }

        /// <summary>
        /// Removes every collider, renderer and mesh filter under the model, inactive ones
        /// included, right away rather than at the end of the frame, so only the new components
        /// remain.
        /// </summary>
        static void StripPlaceholder(Transform model) {
            foreach (Collider c in model.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(r);
            foreach (MeshFilter f in model.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(f);
        }

        /// <summary>
        /// Builds and stores the mesh only on a miss or when the stored Mesh was destroyed.
        /// </summary>
        static Mesh CachedMesh(string key, Func<Mesh> make) {
            if (meshCache.TryGetValue(key, out Mesh cached) && cached != null) return cached;
            Mesh mesh = make();
            meshCache[key] = mesh;
            return mesh;
        }

        // Surface of revolution: rings along the profile, nose/aft caps when the radius ends nonzero.
        static Mesh BuildLathe(Spec s) {
            // Each profile point becomes a ring of segs+1 vertices; the last repeats the first
            // position at angle 2π so U runs from 0 to 1 without sharing a vertex across the seam.
            Vector2[] profile = s.profile;
            int count = profile.Length, segs = s.segments;
            float half = s.length / 2f;
            List<Vector3> verts = new List<Vector3>(), norms = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            for (int i = 0; i < count; i++) {
                // Central difference for inner points, one-sided at the two ends.
                Vector2 prev = profile[Mathf.Max(0, i - 1)], next = profile[Mathf.Min(count - 1, i + 1)];
                // Outward normal in the (z, radius) plane.
                float dz = next.x - prev.x, dr = next.y - prev.y;
                // Perpendicular to the profile tangent (dz, dr). Because mesh z is half - x, the
                // axial part is -n.x: a section that widens away from the nose gets a normal
                // tilted toward +Z, and a straight section (dr = 0) gets a purely radial one.
                Vector2 n = new Vector2(-dr, dz);
                // Repeated points give a zero tangent, which falls back to a purely radial normal.
                n = n.sqrMagnitude > 1e-12f ? n.normalized : new Vector2(0f, 1f);
                float z = half - profile[i].x;
                for (int seg = 0; seg <= segs; seg++) {
                    float ang = (float)seg / segs * 2f * Mathf.PI;
                    float cos = Mathf.Cos(ang), sin = Mathf.Sin(ang);
                    verts.Add(new Vector3(cos * profile[i].y, sin * profile[i].y, z));
                    norms.Add(new Vector3(cos * n.y, sin * n.y, -n.x).normalized);
                    // V is the distance from the nose over the length, matching the row layout of
                    // the body texture.
                    uvs.Add(new Vector2((float)seg / segs, profile[i].x / s.length));
                }
            }
            int stride = segs + 1;
            // Two triangles per quad between neighbouring rings; FixWinding later flips any that
            // face against the normals.
            for (int i = 0; i < count - 1; i++) for (int seg = 0; seg < segs; seg++) {
                int a = i * stride + seg, b = a + 1, c = a + stride, d = c + 1;
                tris.Add(a); tris.Add(b); tris.Add(c);
                tris.Add(b); tris.Add(d); tris.Add(c);
            }
            // Caps are added only where an end radius is at least 0.001, so a pointed nose stays
            // open.
            AddCap(verts, norms, uvs, tris, profile[0], half, segs, s.length, true);
            AddCap(verts, norms, uvs, tris, profile[count - 1], half, segs, s.length, false);
            return FinishMesh("ProceduralBody", verts, norms, uvs, tris);
        }

        /// <summary>
        /// Fan cap with its own vertices and a flat normal along the axis, giving a hard edge
        /// against the side.
        /// </summary>
        static void AddCap(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, Vector2 p, float half, int segs, float length, bool front) {
            if (p.y < 0.001f) return;
            float z = half - p.x;
            Vector3 normal = front ? Vector3.forward : Vector3.back;
            float vCoord = p.x / length;
            int center = v.Count;
            v.Add(new Vector3(0f, 0f, z)); n.Add(normal); uv.Add(new Vector2(0.5f, vCoord));
            for (int seg = 0; seg <= segs; seg++) {
                float ang = (float)seg / segs * 2f * Mathf.PI;
                v.Add(new Vector3(Mathf.Cos(ang) * p.y, Mathf.Sin(ang) * p.y, z)); n.Add(normal); uv.Add(new Vector2((float)seg / segs, vCoord));
            }
            for (int seg = 0; seg < segs; seg++) { t.Add(center); t.Add(center + 1 + seg); t.Add(center + 2 + seg); }
        }

        static Mesh FinishMesh(string name, List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris) {
            Mesh mesh = new Mesh { name = name };
            // 16-bit indices cannot address more than 65535 vertices, so larger meshes switch to
            // 32-bit indices.
            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            // Winding is corrected before bounds and tangents are computed from the final
            // triangles.
            FixWinding(mesh);
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return mesh;
        }

        // Triangles whose geometric normal opposes the stored vertex normals get flipped.
        static void FixWinding(Mesh mesh) {
            // These properties return arrays that are edited here and written back through
            // mesh.triangles.
            Vector3[] verts = mesh.vertices;
            Vector3[] norms = mesh.normals;
            int[] tris = mesh.triangles;
            for (int i = 0; i < tris.Length; i += 3) {
                Vector3 geo = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                // The sum of the three vertex normals stands for the triangle's intended facing.
                Vector3 stored = norms[tris[i]] + norms[tris[i + 1]] + norms[tris[i + 2]];
                if (Vector3.Dot(geo, stored) < 0f) { int t = tris[i + 1]; tris[i + 1] = tris[i + 2]; tris[i + 2] = t; }
            }
            mesh.triangles = tris;
        }

        /// <summary>
        /// Linear interpolation along a profile sorted by x; positions before the first point or
        /// past the last take that end's radius. With points (0,0) and (1,0.5), fromNose 0.4 gives
        /// 0.2.
        /// </summary>
        static float RadiusAt(Vector2[] profile, float fromNose) {
            if (fromNose <= profile[0].x) return profile[0].y;
            for (int i = 1; i < profile.Length; i++) {
                if (fromNose <= profile[i].x) {
                    float t = Mathf.InverseLerp(profile[i - 1].x, profile[i].x, fromNose);
                    return Mathf.Lerp(profile[i - 1].y, profile[i].y, t);
                }
            }
            return profile[profile.Length - 1].y;
        }

        /// <summary>
        /// Each fin is a slab of five quads: two side faces plus leading, tip and trailing edges;
        /// the root edge stays open since it sits inside the hull.
        /// </summary>
        static Mesh BuildFins(Spec s, FinSpec f) {
            List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            float half = s.length / 2f;
            float faceHalf = f.thickness / 2f;
            for (int i = 0; i < f.count; i++) {
                // Fins are spread evenly from roll degrees: count 4 with roll 45 gives 45, 135,
                // 225 and 315.
                float ang = (f.roll + 360f / f.count * i) * Mathf.Deg2Rad;
                Vector3 radial = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                Vector3 tangent = new Vector3(-Mathf.Sin(ang), Mathf.Cos(ang), 0f);
                // Maps (distance from nose, radial distance) into mesh space with the same z
                // mapping the lathe uses.
                Vector3 P(float fromNose, float y) { return radial * y + new Vector3(0f, 0f, half - fromNose); }
                Vector3 off = tangent * faceHalf;
                // The root edge sits slightly inside the hull surface.
                float insetF = Mathf.Min(0.02f, RadiusAt(s.profile, f.rootFront) * 0.1f);
                float insetB = Mathf.Min(0.02f, RadiusAt(s.profile, f.rootBack) * 0.1f);
                Vector3 rootF = P(f.rootFront, Mathf.Max(0f, RadiusAt(s.profile, f.rootFront) - insetF));
                Vector3 rootB = P(f.rootBack, Mathf.Max(0f, RadiusAt(s.profile, f.rootBack) - insetB));
                Vector3 tipF = P(f.tipFront, f.span), tipB = P(f.tipBack, f.span);
                Quad(v, n, uv, t, rootF + off, tipF + off, tipB + off, rootB + off);
                Quad(v, n, uv, t, rootB - off, tipB - off, tipF - off, rootF - off);
                Quad(v, n, uv, t, rootF - off, tipF - off, tipF + off, rootF + off);
                Quad(v, n, uv, t, tipF - off, tipB - off, tipB + off, tipF + off);
                Quad(v, n, uv, t, tipB - off, rootB - off, rootB + off, tipB + off);
            }
            // "box" needs at least three fins to enclose anything; with fewer it becomes a ring,
            // and any other value adds no shroud.
            if (f.shroud == "box" || f.shroud == "ring") {
                // The shroud's aft end lines up with the tip trailing edge and extends forward
                // (toward +Z) by the chord, with a 0.01 minimum.
                float zA = half - f.tipBack, zB = zA + Mathf.Max(0.01f, f.shroudChord);
                if (f.shroud == "box" && f.count >= 3) {
                    BoxShroud(v, n, uv, t, f, zB, zA, faceHalf);
                } else {
                    RingShroud(v, n, uv, t, f.span, zB, zA, faceHalf, s.segments);
                }
            }
            return FinishMesh("ProceduralFins", v, n, uv, t);
        }

        /// <summary>
        /// One flat plate per pair of neighbouring fin tips, thickness 2*half, lengthened by half
        /// at both ends so neighbouring plates overlap at the corners. Four fins of span 1 at roll
        /// 0 form a square whose sides lie about 0.707 from the axis.
        /// </summary>
        static void BoxShroud(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, FinSpec f, float zFront, float zBack, float half) {
            for (int i = 0; i < f.count; i++) {
                float a1 = (f.roll + 360f / f.count * i) * Mathf.Deg2Rad;
                float a2 = (f.roll + 360f / f.count * (i + 1)) * Mathf.Deg2Rad;
                Vector3 p1 = new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0f) * f.span;
                Vector3 p2 = new Vector3(Mathf.Cos(a2), Mathf.Sin(a2), 0f) * f.span;
                Vector3 u = (p2 - p1).normalized;
                // w offsets the plate outward and inward along the direction of its midpoint,
                // giving the outer and inner faces.
                Vector3 w = ((p1 + p2) * 0.5f).normalized * half;
                p1 -= u * half; p2 += u * half;
                Vector3 f1 = new Vector3(0f, 0f, zFront), b1 = new Vector3(0f, 0f, zBack);
                Vector3 p1a = p1 + w + f1, p2a = p2 + w + f1, p2b = p2 + w + b1, p1b = p1 + w + b1;
                Vector3 n1 = p1 - w + f1, n2 = p2 - w + f1, n2b = p2 - w + b1, n1b = p1 - w + b1;
                Quad(v, n, uv, t, p1b, p2b, p2a, p1a);
                Quad(v, n, uv, t, n1, n2, n2b, n1b);
                Quad(v, n, uv, t, p1a, p2a, n2, n1);
                Quad(v, n, uv, t, n1b, n2b, p2b, p1b);
            }
        }

        /// <summary>
        /// A tube of radius r with wall thickness 2*half: outer and inner cylinders with normals
        /// facing away from the wall, then front and back rings. The inner radius never drops below
        /// 0.001.
        /// </summary>
        static void RingShroud(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, float r, float zFront, float zBack, float half, int segs) {
            float outer = r + half, inner = Mathf.Max(0.001f, r - half);
            for (int side = 0; side < 2; side++) {
                float rad = side == 0 ? outer : inner;
                float faceSign = side == 0 ? 1f : -1f;
                int vstart = v.Count;
                for (int seg = 0; seg <= segs; seg++) {
                    float ang = (float)seg / segs * 2f * Mathf.PI;
                    Vector3 dir = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                    v.Add(dir * rad + new Vector3(0f, 0f, zFront)); n.Add(dir * faceSign); uv.Add(new Vector2((float)seg / segs, 0f));
                    v.Add(dir * rad + new Vector3(0f, 0f, zBack)); n.Add(dir * faceSign); uv.Add(new Vector2((float)seg / segs, 1f));
                }
                for (int seg = 0; seg < segs; seg++) {
                    int m = vstart + seg * 2;
                    t.Add(m); t.Add(m + 1); t.Add(m + 2);
                    t.Add(m + 1); t.Add(m + 3); t.Add(m + 2);
                }
            }
            foreach (float z in new float[] { zFront, zBack }) {
                // Exact comparison works because z comes straight from the array, and zFront and
                // zBack always differ by at least 0.01.
                Vector3 normal = z == zFront ? Vector3.forward : Vector3.back;
                int vstart = v.Count;
                for (int seg = 0; seg <= segs; seg++) {
                    float ang = (float)seg / segs * 2f * Mathf.PI;
                    Vector3 dir = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                    v.Add(dir * outer + new Vector3(0f, 0f, z)); n.Add(normal); uv.Add(new Vector2((float)seg / segs, 0f));
                    v.Add(dir * inner + new Vector3(0f, 0f, z)); n.Add(normal); uv.Add(new Vector2((float)seg / segs, 0.05f));
                }
                for (int seg = 0; seg < segs; seg++) {
                    int m = vstart + seg * 2;
                    t.Add(m); t.Add(m + 1); t.Add(m + 2);
                    t.Add(m + 1); t.Add(m + 3); t.Add(m + 2);
                }
            }
        }

        /// <summary>
        /// Each quad gets four vertices of its own with one flat normal from cross(b - a, d - a),
        /// triangles (a,b,c) and (a,c,d), and the full 0..1 UV square.
        /// </summary>
        static void Quad(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, Vector3 a, Vector3 b, Vector3 c, Vector3 d) {
            int start = v.Count;
            Vector3 normal = Vector3.Cross(b - a, d - a).normalized;
            v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            for (int i = 0; i < 4; i++) n.Add(normal);
            uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f)); uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(0f, 1f));
            t.Add(start); t.Add(start + 1); t.Add(start + 2);
            t.Add(start); t.Add(start + 2); t.Add(start + 3);
        }

        /// <summary>
        /// Shaders are tried in order and the first one found is used; _Color is white so the
        /// texture's colors show unchanged.
        /// </summary>
        static Material MakeMaterial(Texture2D tex, float shininess) {
            Shader shader = Shader.Find("KSP/Specular") ?? Shader.Find("KSP/Diffuse") ?? Shader.Find("Standard");
            Material mat = new Material(shader) { mainTexture = tex };
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            if (mat.HasProperty("_SpecColor")) mat.SetColor("_SpecColor", new Color(0.35f, 0.35f, 0.35f));
            if (mat.HasProperty("_Shininess")) mat.SetFloat("_Shininess", shininess);
            return mat;
        }

        // Deterministic cheap noise for the weathering/panel pass.
        static float Hash(int x, int y, int seed) {
            // Integer mixing that relies on multiplication wrapping; the low 16 bits are scaled to
            // the range 0 to 1.
            int h = x * 374761393 + y * 668265263 + seed * 1442695041;
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
        }

        /// <summary>
        /// Hash values at the four surrounding lattice corners, blended with smoothstep weights, so
        /// the result stays between 0 and 1 and is the same for the same inputs.
        /// </summary>
        static float ValueNoise(float x, float y, int seed) {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float fx = x - xi, fy = y - yi;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            return Mathf.Lerp(Mathf.Lerp(Hash(xi, yi, seed), Hash(xi + 1, yi, seed), fx),
                              Mathf.Lerp(Hash(xi, yi + 1, seed), Hash(xi + 1, yi + 1, seed), fx), fy);
        }

        // Paneled body with subtle weathering: circumference maps to U, body length to V, seams run around
        // the body at fixed lengths with thin panel lines beside them, and lengthwise join lines darken the
        // widest section of the body.
        static Material BodyMaterial(Spec s) {
            // About 96 texels per meter, clamped to 128..1024 and rounded up to a power of two:
            // maxRadius 0.25 gives circumference 1.571, 151 texels, width 256; length 3 gives 288
            // rows, height 512.
            float circ = 2f * Mathf.PI * Mathf.Max(0.01f, s.maxRadius);
            int w = Mathf.NextPowerOfTwo(Mathf.Clamp(Mathf.RoundToInt(circ * 96f), 128, 1024));
            int h = Mathf.NextPowerOfTwo(Mathf.Clamp(Mathf.RoundToInt(s.length * 96f), 128, 1024));
            // Range of profile x where the radius is at least 85% of the widest; the widest point
            // always qualifies, so plumeAft <= plumeForward.
            float plumeAft = s.length, plumeForward = 0f;
            foreach (Vector2 p in s.profile)
                if (p.y >= s.maxRadius * 0.85f) { plumeAft = Mathf.Min(plumeAft, p.x); plumeForward = Mathf.Max(plumeForward, p.x); }

            // The key holds only values the texture depends on, so specs that differ only in fins
            // or profile shape share one material.
            var key = new System.Text.StringBuilder("body|");
            key.Append(w).Append('x').Append(h).Append('|').Append(K(s.length)).Append('|').Append(K(s.maxRadius)).Append('|').Append(K(s.bodyColor)).Append('|')
               .Append(K(s.shininess)).Append('|').Append(s.panelLines).Append('|').Append(K(s.seamSpacing)).Append('|').Append(K(plumeAft)).Append('|').Append(K(plumeForward)).Append('|');
            foreach (BandSpec b in s.bands) key.Append(K(b.from)).Append(':').Append(K(b.to)).Append(':').Append(K(b.color)).Append(';');
            string k = key.ToString();
            if (materialCache.TryGetValue(k, out Material cached) && cached != null) return cached;

            Color[] pixels = new Color[w * h];
            // mPerU is meters around per full U, vPerM is rows per meter of length, and uPerRad is
            // columns per meter around.
            float mPerU = circ, vPerM = h / s.length, uPerRad = w / circ;
            // Seams are at least 0.75 row or 12 mm wide on each side of the seam line, whichever
            // is larger.
            float seamHalf = Mathf.Max(0.75f, 0.012f * vPerM);
            float joinHalfU = Mathf.Max(0.6f, 0.01f * uPerRad);
            float panelGap = 0.05f, panelPitch = 0.07f, panelHalfU = 0.012f;
            List<float> seams = new List<float>();
            // With length 3 and spacing 1, seams fall at 1 and 2; the tail is excluded, and a
            // spacing of 0 gives none.
            if (s.seamSpacing > 0f) for (float z = s.seamSpacing; z < s.length - 0.01f; z += s.seamSpacing) seams.Add(z);
            for (int vi = 0; vi < h; vi++) {
                // Dividing by h - 1 puts the last row exactly at the full length.
                float z = (float)vi / (h - 1) * s.length;
                Color bg = s.bodyColor;
                // When bands overlap, the later band wins.
                foreach (BandSpec b in s.bands) if (z >= b.from && z <= b.to) bg = b.color;
                for (int ui = 0; ui < w; ui++) {
                    // Dividing by w, not w - 1, leaves column 0 to follow the last column, which
                    // the repeating wrap needs.
                    float u = (float)ui / w;
                    float mAround = u * mPerU;
                    Color c = bg;
                    // The two noise octaves and the per-texel hash sum to between 0 and 0.11, so
                    // brightness is scaled by 0.95 to 1.06.
                    float n = ValueNoise(mAround / 0.5f, z / 1.6f, 3) * 0.06f + ValueNoise(mAround / 0.08f, z / 0.12f, 5) * 0.03f
                              + Hash(ui, vi, 7) * 0.02f;
                    c *= 0.95f + n;
                    foreach (float sz in seams) {
                        float dv = Mathf.Abs(z - sz);
                        // Each seam within range darkens the pixel and skips the panel-line test
                        // for that seam.
                        if (dv * vPerM < seamHalf) { c *= 0.55f; continue; }
                        // Short dark marks in rows about 5 cm from each seam, repeating every 7 cm
                        // around the body.
                        if (s.panelLines && Mathf.Abs(dv - panelGap) < panelHalfU && Mathf.Repeat(mAround, panelPitch) < panelHalfU * 1.5f) c *= 0.75f;
                    }
                    if (s.panelLines && z > plumeAft && z < plumeForward) {
                        // ju is the distance from u*8 to the nearest whole number, giving eight
                        // lengthwise lines at multiples of 1/8 in U; multiplying by w/8 turns it
                        // into columns. With w = 256, lines sit at columns 0, 32, 64 and so on.
                        float ju = Mathf.Abs(Mathf.Repeat(u * 8f + 0.5f, 1f) - 0.5f);
                        if (ju * w / 8f < joinHalfU) c *= 0.62f;
                    }
                    c.a = 1f;
                    pixels[vi * w + ui] = c;
                }
            }
            // Apply(true, true) generates mipmaps and releases the CPU copy, so these pixels
            // cannot be read back afterwards.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.anisoLevel = 4;
            tex.name = "BDNukesProcBody";
            tex.SetPixels(pixels);
            tex.Apply(true, true);
            Material mat = MakeMaterial(tex, s.shininess);
            materialCache[k] = mat;
            return mat;
        }

        /// <summary>
        /// 128x128 noisy texture with a 3-texel border darkened to 70%; since each quad maps the
        /// full 0..1 UV square, every fin face gets the dark edge. Cached by color and shininess
        /// alone.
        /// </summary>
        static Material FinMaterial(Color color, float shininess) {
            string k = "fin|" + K(color) + "|" + K(shininess);
            if (materialCache.TryGetValue(k, out Material cached) && cached != null) return cached;
            Color[] pixels = new Color[128 * 128];
            for (int vi = 0; vi < 128; vi++) for (int ui = 0; ui < 128; ui++) {
                float n = ValueNoise(ui / 16f, vi / 16f, 11) * 0.08f + Hash(ui, vi, 13) * 0.04f;
                float edge = (ui < 3 || vi < 3 || ui > 124 || vi > 124) ? 0.7f : 1f;
                Color c = color * (0.95f + n) * edge;
                c.a = 1f;
                pixels[vi * 128 + ui] = c;
            }
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "BDNukesProcFin";
            tex.SetPixels(pixels);
            tex.Apply(true, true);
            Material mat = MakeMaterial(tex, shininess);
            materialCache[k] = mat;
            return mat;
        }
    }
}
