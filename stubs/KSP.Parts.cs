// Stand-in for KSP's parts and part modules (Assembly-CSharp): Part, PartModule with its
// KSPField/KSPEvent/KSPAction lists and UI controls, part resources, ModuleCommand and ModuleDecouple.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Imitates parts and part modules: each module's KSPField, KSPEvent and KSPAction members are
/// found by reflection on first use and wrapped so cfg text or a simulated player can set fields
/// and fire events and actions. A part runs its modules' start, update and fixed-update hooks once
/// the flight or editor scene has started it.
/// </summary>
public delegate void Callback();
public delegate void Callback<T, U>(T arg1, U arg2);

public enum UI_Scene { None = 0, Editor = 1, Flight = 2, All = 3 }
public enum KSPActionType { Activate, Deactivate, Toggle }

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool guiActive, guiActiveEditor, isPersistant;
    public string guiName, guiUnits;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive, guiActiveEditor;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;
    public KSPAction(string guiName) { this.guiName = guiName; }
}

public class KSPActionParam
{
    public KSPActionType type;
    public KSPActionParam(KSPActionType type) { this.type = type; }
}

[AttributeUsage(AttributeTargets.Field)]
public class UI_Control : Attribute
{
    public UI_Scene scene = UI_Scene.All, affectSymCounterparts = UI_Scene.All;
    public Callback<BaseField, object> onFieldChanged, onSymmetryFieldChanged;
}

public class UI_FloatRange : UI_Control { public float minValue, maxValue = 1f, stepIncrement = 0.1f; }
public class UI_Toggle : UI_Control { public string disabledText = "False", enabledText = "True"; }
public class UI_ChooseOption : UI_Control { public string[] options, display; }

public class BaseField
{
    public readonly string name;
    readonly FieldInfo field;
    readonly object host;
    public bool guiActive, guiActiveEditor;
    public UI_Control uiControlEditor { get; }
    public UI_Control uiControlFlight { get; }

    internal BaseField(FieldInfo field, object host, KSPField attr)
    {
        name = field.Name;
        this.field = field;
        this.host = host;
        guiActive = attr.guiActive;
        guiActiveEditor = attr.guiActiveEditor;
        // Each call makes fresh attribute instances, so the editor and flight controls are separate.
        uiControlEditor = field.GetCustomAttribute<UI_Control>();
        uiControlFlight = field.GetCustomAttribute<UI_Control>();
    }

    public object GetValue() => field.GetValue(host);

    /// <summary>Sets the field from a value or from cfg text, converted to the field's type.</summary>
    public void SetValue(object value)
    {
        Type t = field.FieldType;
        if (value is string s && t != typeof(string))
            value = t.IsEnum ? Enum.Parse(t, s.Trim(), true)
                : t == typeof(bool) ? bool.Parse(s.Trim())
                : Convert.ChangeType(s.Trim(), t, CultureInfo.InvariantCulture);
        field.SetValue(host, t.IsEnum || t.IsInstanceOfType(value) ? value : Convert.ChangeType(value, t, CultureInfo.InvariantCulture));
    }
}

public class BaseFieldList
{
    readonly Dictionary<string, BaseField> fields = new Dictionary<string, BaseField>();

    internal BaseFieldList(object host)
    {
        for (Type t = host.GetType(); t != null && t != typeof(PartModule); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var attr = f.GetCustomAttribute<KSPField>();
                if (attr != null && !fields.ContainsKey(f.Name)) fields[f.Name] = new BaseField(f, host, attr);
            }
    }

    internal IEnumerable<BaseField> All => fields.Values;
    public BaseField this[string name] => fields.TryGetValue(name, out BaseField f) ? f : null;

    public bool SetValue(string name, object value)
    {
        BaseField f = this[name];
        if (f == null) return false;
        f.SetValue(value);
        return true;
    }
}

public class BaseEvent
{
    public string guiName;
    readonly Action invoke;
    internal BaseEvent(string guiName, Action invoke) { this.guiName = guiName; this.invoke = invoke; }
    /// <summary>The player pressing the event's button in the part menu.</summary>
    public void Invoke() => invoke();
}

public class BaseAction
{
    public string guiName;
    readonly Action<KSPActionParam> invoke;
    internal BaseAction(string guiName, Action<KSPActionParam> invoke) { this.guiName = guiName; this.invoke = invoke; }
    /// <summary>The player triggering the action (an action group).</summary>
    public void Invoke(KSPActionParam param) => invoke(param);
}

public class BaseEventList
{
    readonly Dictionary<string, BaseEvent> events = new Dictionary<string, BaseEvent>();
    internal BaseEventList(object host)
    {
        foreach (MethodInfo m in host.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            var attr = m.GetCustomAttribute<KSPEvent>();
            if (attr != null) events[m.Name] = new BaseEvent(attr.guiName, () => m.Invoke(host, null));
        }
    }
    public BaseEvent this[string name] => events.TryGetValue(name, out BaseEvent e) ? e : null;
}

public class BaseActionList
{
    readonly Dictionary<string, BaseAction> actions = new Dictionary<string, BaseAction>();
    internal BaseActionList(object host)
    {
        foreach (MethodInfo m in host.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            var attr = m.GetCustomAttribute<KSPAction>();
            if (attr != null) actions[m.Name] = new BaseAction(attr.guiName, p => m.Invoke(host, new object[] { p }));
        }
    }
    public BaseAction this[string name] => actions.TryGetValue(name, out BaseAction a) ? a : null;
}

public class PartModule : MonoBehaviour
{
    [Flags]
    public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Flying = 8, Splashed = 16 }

    public string moduleName;
    public Part part;
    BaseFieldList fields;
    BaseEventList events;
    BaseActionList actions;

    public Vessel vessel => part != null ? part.vessel : null;
    public BaseFieldList Fields => fields ??= new BaseFieldList(this);
    public BaseEventList Events => events ??= new BaseEventList(this);
    public BaseActionList Actions => actions ??= new BaseActionList(this);

    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnStart(StartState state) { }
    public virtual void OnUpdate() { }
    public virtual void OnFixedUpdate() { }
    public virtual void OnActive() { }
    public virtual string GetInfo() => "";
}

public class PartModuleList : IEnumerable<PartModule>
{
    internal readonly List<PartModule> list = new List<PartModule>();
    public IEnumerator<PartModule> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class PartResource
{
    public string resourceName;
    public double amount, maxAmount;
}

public class PartResourceList
{
    internal readonly List<PartResource> list = new List<PartResource>();
    public PartResource this[string name] => list.Find(r => r.resourceName == name);
}

public class Part : MonoBehaviour
{
    public AvailablePart partInfo;
    public Collider collider;
    public float mass;
    public Rigidbody rb;
    public Vessel vessel;
    public Part parent;
    public readonly List<Part> children = new List<Part>();
    public readonly List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public readonly PartModuleList Modules = new PartModuleList();
    public readonly PartResourceList Resources = new PartResourceList();
    public Callback OnJustAboutToBeDestroyed;
    bool modulesStarted;

    void Start()
    {
        if (!HighLogic.LoadedSceneIsFlight && !HighLogic.LoadedSceneIsEditor) return;
        // Only Editor, Landed or Flying is chosen here, so a splashed or prelaunch vessel starts
        // its modules as Flying, whereas KSP passes Splashed or PreLaunch for those.
        PartModule.StartState state = HighLogic.LoadedSceneIsEditor ? PartModule.StartState.Editor
            : vessel != null && vessel.Landed ? PartModule.StartState.Landed : PartModule.StartState.Flying;
        foreach (PartModule pm in Modules.list.ToArray()) pm.OnStart(state);
        modulesStarted = true;
    }

    void Update()
    {
        if (!modulesStarted || !HighLogic.LoadedSceneIsFlight) return;
        foreach (PartModule pm in Modules.list.ToArray()) if (pm != null && pm.enabled) pm.OnUpdate();
    }

    void FixedUpdate()
    {
        if (!modulesStarted || !HighLogic.LoadedSceneIsFlight) return;
        foreach (PartModule pm in Modules.list.ToArray()) if (pm != null && pm.enabled) pm.OnFixedUpdate();
    }

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule pm in Modules.list) if (pm is T t && pm != null) return t;
        return null;
    }

    public List<T> FindModelComponents<T>() where T : Component
    {
        Transform model = transform.Find("model") ?? transform;
        return new List<T>(model.GetComponentsInChildren<T>(true));
    }

    /// <summary>Adds a module by class name, as KSP does for MODULE nodes; null if no such class.</summary>
    public PartModule AddModule(string moduleName)
    {
        Type type = PartLoader.ModuleType(moduleName);
        if (type == null) { Debug.LogWarning("Cannot find a PartModule of type '" + moduleName + "'"); return null; }
        var pm = (PartModule)gameObject.AddComponent(type);
        pm.part = this;
        pm.moduleName = type.Name;
        Modules.list.Add(pm);
        return pm;
    }

    public void AddForceAtPosition(Vector3 force, Vector3 pos) { if (rb != null) rb.AddForceAtPosition(force, pos); }

    /// <summary>Staging: OnActive on every module.</summary>
    public void force_activate()
    {
        foreach (PartModule pm in Modules.list.ToArray()) pm.OnActive();
    }

    /// <summary>Detaches this part and its children from the parent into a new vessel.</summary>
    public void decouple()
    {
        if (parent == null || vessel == null) return;
        parent.children.Remove(this);
        parent = null;
        vessel.Split(this);
    }

    public void explode()
    {
        OnJustAboutToBeDestroyed?.Invoke();
        Debug.Log("[Part] " + name + " exploded");
        foreach (Part child in children.ToArray()) child.decouple();
        if (parent != null) parent.children.Remove(this);
        vessel?.RemovePart(this);
        Destroy(gameObject);
    }

    public void RemoveCrewmember(ProtoCrewMember crew) { protoModuleCrew.Remove(crew); }

    /// <summary>Takes up to demand of the resource from this part, then from the rest of its vessel.</summary>
    public double RequestResource(string resourceName, double demand)
    {
        // Unlike KSP, no flow mode, crossfeed rule or stage priority applies: this part is drained
        // first, then every vessel part in list order, including this part listed a second time.
        double taken = 0;
        var sources = new List<Part> { this };
        if (vessel != null) sources.AddRange(vessel.parts);
        foreach (Part p in sources)
        {
            PartResource r = p.Resources[resourceName];
            if (r == null || taken >= demand) continue;
            double take = Math.Min(r.amount, demand - taken);
            r.amount -= take;
            taken += take;
        }
        return taken;
    }

    public void ResetModelMeshRenderersCache() { }
    public void ResetModelRenderersCache() { }
}

public class ModuleCommand : PartModule
{
    [KSPField] public int minimumCrew;
}

public class ModuleDecouple : PartModule
{
    public bool isDecoupled;
    public override void OnStart(StartState state) { }
    public override void OnActive()
    {
        if (isDecoupled) return;
        isDecoupled = true;
        part.decouple();
    }
}
