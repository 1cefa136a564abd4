// Stand-in for Unity's physics and IMGUI modules. Colliders are boxes, capsules and spheres tested
// by their world bounds; rigidbodies only collect forces, which the KSP stand-in's vessels integrate.
// IMGUI records every control drawn and answers with the inputs the host queued by label.
using System;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum EventType { MouseDown, MouseUp, Repaint, Layout }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        internal abstract Bounds LocalBounds { get; }

        internal Bounds WorldBounds()
        {
            Bounds local = LocalBounds;
            Vector3 c = local.center, e = local.extents;
            var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        /// <summary>
        /// Unity tests a capsule against its rounded shape. This stub tests it, like every
        /// collider, as the world-axis box around its local box, so a ray near a capsule's ends or
        /// a rotated collider's corners can hit here where Unity would miss.
        /// </summary>
        internal override Bounds LocalBounds
        {
            get
            {
                Vector3 size = Vector3.one * (2f * radius);
                float len = Mathf.Max(height, 2f * radius);
                if (direction == 0) size.x = len; else if (direction == 1) size.y = len; else size.z = len;
                return new Bounds(center, size);
            }
        }
    }

    public class Collision
    {
        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        public Collision(Collider collider, Vector3 relativeVelocity) { this.collider = collider; this.relativeVelocity = relativeVelocity; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
    }

    /// <summary>Collects forces and torques as accelerations (an impulse or velocity change as one spread
    /// over the next fixed step); the vessel integrator applies them.</summary>
    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        internal Vector3 acceleration, angularAcceleration;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: acceleration += force / mass; break;
                case ForceMode.Acceleration: acceleration += force; break;
                case ForceMode.Impulse: acceleration += force / mass / Time.fixedDeltaTime; break;
                default: acceleration += force / Time.fixedDeltaTime; break;
            }
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - transform.position, force), mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            // Unity scales torque by the inertia tensor. This stub divides by mass alone,
            // VelocityChange included, and unlike AddForce here it does not divide Impulse or
            // VelocityChange by the fixed step.
            angularAcceleration += mode == ForceMode.Acceleration ? torque : torque / mass;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Cast(new Ray(origin, direction), maxDistance, layerMask).Count > 0;

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask)
        {
            List<RaycastHit> hits = Cast(ray, maxDistance, layerMask);
            int n = Math.Min(results.Length, hits.Count);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) => Cast(ray, maxDistance, layerMask).ToArray();

        static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Host.FindAll<Collider>())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (Enter(c.WorldBounds(), ray, out float d) && d <= maxDistance) hits.Add(new RaycastHit { collider = c, distance = d });
            }
            // Unity gives RaycastAll and RaycastNonAlloc hits in no set order, while this stub
            // always sorts them nearest first.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // Slab test of a ray against an axis-aligned box.
        static bool Enter(Bounds b, Ray r, out float distance)
        {
            // Because near starts at zero, a ray whose origin lies inside a box hits it at
            // distance 0, whereas Unity's raycasts skip colliders that contain the origin.
            float near = 0f, far = float.MaxValue;
            float[] o = { r.origin.x, r.origin.y, r.origin.z }, d = { r.direction.x, r.direction.y, r.direction.z };
            float[] lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return false;
            }
            distance = near;
            return true;
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class Event
    {
        public static Event current { get; set; } = new Event();
        public EventType type { get; set; } = EventType.Repaint;
        public Vector2 mousePosition { get; set; }
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        /// <summary>
        /// Empty in this stub, so windows never move, unlike Unity, where this lets the user drag
        /// the window.
        /// </summary>
        public static void DragWindow() { }
        public static void DrawTexture(Rect position, Texture image) { Host.Drawn.Add(new Host.Control("Texture", image?.name, color)); }
    }

    public static class GUILayout
    {
        const float LineHeight = 20f;
        static string rowLabel;
        static int rows;
        static bool inRow;

        internal static void BeginFrame() { Host.Drawn.Clear(); }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static void BeginHorizontal(params GUILayoutOption[] options) { rowLabel = null; rows++; inRow = true; }
        public static void EndHorizontal() { inRow = false; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            rowLabel ??= text;
            Row();
            Host.Drawn.Add(new Host.Control("Label", text, null));
        }

        public static bool Button(string text, params GUILayoutOption[] options) => Draw("Button", text, false);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Draw("Toggle", text, value);
        /// <summary>
        /// Unlike Unity, the left and right bounds are ignored, so a queued slide value is returned
        /// unclamped.
        /// </summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            Draw("Slider", rowLabel, value);

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            for (int i = 0; i < texts.Length; i++)
                if (Host.TakeInput("Toolbar", texts[i], out object _)) selected = i;
            Row();
            Host.Drawn.Add(new Host.Control("Toolbar", string.Join("|", texts), selected));
            return selected;
        }

        // The window grows to fit its rows of controls, a line height each, below the title.
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text)
        {
            Host.Drawn.Add(new Host.Control("Window", text, id));
            rows = 1;
            func(id);
            screenRect.height = Mathf.Max(screenRect.height, rows * LineHeight);
            return screenRect;
        }

        static void Row() { if (!inRow) rows++; }

        static T Draw<T>(string kind, string label, T value)
        {
            if (Host.TakeInput(kind, label, out object input)) value = kind == "Button" ? (T)(object)true : (T)input;
            Row();
            Host.Drawn.Add(new Host.Control(kind, label, value));
            return value;
        }
    }
}

namespace StandIn
{
    public static partial class Host
    {
        /// <summary>A control drawn this frame: its kind (Label, Button, Toggle, Slider, Toolbar, Window, Texture), text and value.</summary>
        public sealed class Control
        {
            public readonly string Kind, Text;
            public readonly object Value;
            public Control(string kind, string text, object value) { Kind = kind; Text = text; Value = value; }
            public override string ToString() => Kind + " '" + Text + "' = " + Value;
        }

        /// <summary>The IMGUI controls drawn in the last frame's OnGUI.</summary>
        public static readonly List<Control> Drawn = new List<Control>();
        static readonly Dictionary<string, object> inputs = new Dictionary<string, object>();

        /// <summary>Queues a click on the button with this text, for the next frame that draws it.</summary>
        public static void Click(string button) { inputs["Button:" + button] = true; }
        /// <summary>Queues a toggle change, by the toggle's text.</summary>
        public static void SetToggle(string text, bool value) { inputs["Toggle:" + text] = value; }
        /// <summary>Queues a toolbar pick, by the entry's text.</summary>
        public static void Pick(string entry) { inputs["Toolbar:" + entry] = true; }
        /// <summary>Queues a slider move, by the first label drawn on the slider's row.</summary>
        public static void Slide(string label, float value) { inputs["Slider:" + label] = value; }

        internal static bool TakeInput(string kind, string label, out object value) =>
            inputs.Remove(kind + ":" + label, out value);
    }
}
