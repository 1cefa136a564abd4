// Stand-in for Unity's rendering, particle, light and audio types. Data only: nothing is drawn or
// heard; shaders, materials, textures, meshes, renderers, particles, lights and audio sources keep
// what the code gives them so the host can read it back.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile }
    public enum ParticleSystemAnimationMode { Grid }
    public enum ParticleSystemAnimationType { WholeSheet }
    public enum ParticleSystemCullingMode { Automatic, AlwaysSimulate }
    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemScalingMode { Hierarchy, Local }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemSortMode { None, Distance }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        /// <summary>
        /// Unity returns null for a shader name it cannot find. This stub makes and caches a shader
        /// for any name, so a misspelt name still succeeds.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out Shader s)) shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        public readonly Shader shader;
        public readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// Reading color before "_Color" has been set throws KeyNotFoundException here, whereas
        /// Unity returns the shader's value.
        /// </summary>
        public Color color { get => (Color)properties["_Color"]; set => properties["_Color"] = value; }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; }
        /// <summary>
        /// Always true in this stub, while Unity reports whether the material's shader has the
        /// property.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void SetColor(string name, Color value) { properties[name] = value; }
        public void SetFloat(string name, float value) { properties[name] = value; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public int anisoLevel { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false); Array.Fill(white.pixels, Color.white); }
                return white;
            }
        }
        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// Unity's mesh array getters return copies. Here each getter returns the stored array
        /// itself, and Clone below shares those arrays with the new mesh, so writing into one
        /// mesh's array changes the other.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        /// <summary>
        /// Unity recomputes bounds when triangles are assigned, but here bounds change only in
        /// RecalculateBounds.
        /// </summary>
        public Bounds bounds { get; private set; }
        public Rendering.IndexFormat indexFormat { get; set; }

        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        public void SetNormals(List<Vector3> n) { normals = n.ToArray(); }
        /// <summary>
        /// The channel is ignored, so every call replaces the single uv array, unlike Unity's
        /// separate UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { uv = uvs.ToArray(); }
        public void SetColors(List<Color> c) { colors = c.ToArray(); }
        /// <summary>
        /// The submesh is ignored, so the triangles replace those of the whole mesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) { triangles = t.ToArray(); }
        public void RecalculateTangents() { }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                Vector3 face = Vector3.Cross(b - a, c - a);
                for (int k = 0; k < 3; k++) n[triangles[i + k]] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        internal override Object Clone() => new Mesh
        {
            name = name, vertices = vertices, normals = normals, uv = uv, colors = colors,
            triangles = triangles, bounds = bounds, indexFormat = indexFormat
        };
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];
        public LineAlignment alignment { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) { positions[index] = position; }
        public void SetPositions(Vector3[] p) { Array.Copy(p, positions, Math.Min(p.Length, positions.Length)); }
        public Vector3 GetPosition(int index) => positions[index];
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float lengthScale { get; set; }
        public float velocityScale { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; }
    }

    /// <summary>Keeps its particles; Emit adds up to maxParticles. Nothing is simulated.</summary>
    public sealed class ParticleSystem : Component
    {
        readonly List<Particle> particles = new List<Particle>();
        internal readonly Dictionary<string, object> settings = new Dictionary<string, object>();
        internal int maxParticles = 1000;
        public int particleCount => particles.Count;

        public MainModule main => new MainModule { ps = this };
        public EmissionModule emission => new EmissionModule { ps = this };
        public ShapeModule shape => new ShapeModule { ps = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { ps = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { ps = this };
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule { ps = this };

        internal void Set(string key, object value) { settings[key] = value; }

        public void Play() { }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particles.Clear();
        }

        public void Emit(EmitParams p, int count)
        {
            for (int i = 0; i < count && particles.Count < maxParticles; i++)
                particles.Add(new Particle
                {
                    position = p.position, velocity = p.velocity, startSize = p.startSize,
                    startColor = p.startColor, remainingLifetime = p.startLifetime
                });
        }

        public int GetParticles(Particle[] buffer)
        {
            int n = Math.Min(buffer.Length, particles.Count);
            particles.CopyTo(0, buffer, 0, n);
            return n;
        }

        public void SetParticles(Particle[] buffer, int size)
        {
            particles.Clear();
            for (int i = 0; i < size && i < maxParticles; i++) particles.Add(buffer[i]);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public float remainingLifetime { get; set; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
        }

        public struct MinMaxCurve
        {
            public float min, max;
            public AnimationCurve curve;
            public MinMaxCurve(float min, float max) { this.min = min; this.max = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { min = max = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        public struct MinMaxGradient
        {
            public Color min, max;
            public Gradient gradient;
            public MinMaxGradient(Color min, Color max) { this.min = min; this.max = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { min = max = Color.white; this.gradient = gradient; }
        }

        public struct MainModule
        {
            internal ParticleSystem ps;
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
            /// <summary>
            /// Unity's module properties can be read back. Here all but maxParticles are
            /// write-only, with their values kept in the settings dictionary under the property
            /// name or under the fixed keys the other modules use.
            /// </summary>
            public bool loop { set => ps.Set(nameof(loop), value); }
            public bool playOnAwake { set => ps.Set(nameof(playOnAwake), value); }
            public float duration { set => ps.Set(nameof(duration), value); }
            public ParticleSystemSimulationSpace simulationSpace { set => ps.Set(nameof(simulationSpace), value); }
            public ParticleSystemScalingMode scalingMode { set => ps.Set(nameof(scalingMode), value); }
            public ParticleSystemCullingMode cullingMode { set => ps.Set(nameof(cullingMode), value); }
            public MinMaxCurve startLifetime { set => ps.Set(nameof(startLifetime), value); }
            public MinMaxCurve startSpeed { set => ps.Set(nameof(startSpeed), value); }
            public MinMaxCurve startSize { set => ps.Set(nameof(startSize), value); }
            public MinMaxCurve startRotation { set => ps.Set(nameof(startRotation), value); }
            public MinMaxCurve gravityModifier { set => ps.Set(nameof(gravityModifier), value); }
            public MinMaxGradient startColor { set => ps.Set(nameof(startColor), value); }
        }

        public struct EmissionModule
        {
            internal ParticleSystem ps;
            public bool enabled { set => ps.Set("emission", value); }
            public MinMaxCurve rateOverTime { set => ps.Set(nameof(rateOverTime), value); }
        }

        public struct ShapeModule
        {
            internal ParticleSystem ps;
            public bool enabled { set => ps.Set("shape", value); }
            public ParticleSystemShapeType shapeType { set => ps.Set(nameof(shapeType), value); }
            public float radius { set => ps.Set(nameof(radius), value); }
            public float angle { set => ps.Set(nameof(angle), value); }
            public Vector3 rotation { set => ps.Set(nameof(rotation), value); }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem ps;
            public bool enabled { set => ps.Set("colorOverLifetime", value); }
            public MinMaxGradient color { set => ps.Set("colorOverLifetime.color", value); }
        }

        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem ps;
            public bool enabled { set => ps.Set("sizeOverLifetime", value); }
            public MinMaxCurve size { set => ps.Set("sizeOverLifetime.size", value); }
        }

        public struct TextureSheetAnimationModule
        {
            internal ParticleSystem ps;
            public bool enabled { set => ps.Set("textureSheetAnimation", value); }
            public ParticleSystemAnimationMode mode { set => ps.Set(nameof(mode), value); }
            public int numTilesX { set => ps.Set(nameof(numTilesX), value); }
            public int numTilesY { set => ps.Set(nameof(numTilesY), value); }
            public ParticleSystemAnimationType animation { set => ps.Set(nameof(animation), value); }
            public MinMaxCurve frameOverTime { set => ps.Set(nameof(frameOverTime), value); }
            public int cycleCount { set => ps.Set(nameof(cycleCount), value); }
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour { }

    public sealed class AudioClip : Object
    {
        float[] data;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offsetSamples)
        {
            Array.Copy(d, 0, data, offsetSamples, Math.Min(d.Length, data.Length - offsetSamples));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Every clip started, by Play or PlayOneShot, in order.</summary>
        public readonly List<AudioClip> played = new List<AudioClip>();
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; }
        public int priority { get; set; }
        public void Play() { played.Add(clip); }
        public void PlayOneShot(AudioClip c, float volumeScale) { played.Add(c); }
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; }
    }
}
