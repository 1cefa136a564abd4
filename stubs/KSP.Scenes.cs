// Stand-in for KSP's game start, scenes and UI hooks (Assembly-CSharp, KSP.UI.Screens, RUI): scene
// loads that create [KSPAddon] and [KSPScenario] classes, GameEvents, the application launcher and
// the editor's part categorizer.
using System;
using System.Collections.Generic;
using System.Reflection;
using KSP.UI.Screens;
using StandIn;
using UnityEngine;

/// <summary>
/// Imitates game start and scene changes: a scene load fires its events, saves scenario modules
/// into CurrentGame, clears the old scene, then creates the addons and scenario modules whose
/// attributes match the new scene. The application launcher and part categorizer come up on their
/// first frame and fire their ready events.
/// </summary>
public enum GameScenes { LOADING, MAINMENU, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION }
public enum ScenarioCreationOptions { None, AddToAllGames }

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly, MainMenu, SpaceCentre, EditorAny, Flight, TrackingStation }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPScenario : Attribute
{
    public readonly GameScenes[] tgtScenes;
    /// <summary>
    /// createOptions is ignored, unlike KSP; a scenario class is created in any of its target
    /// scenes whether or not it would be added to the game.
    /// </summary>
    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes) { this.tgtScenes = tgtScenes; }
}

public class ScenarioModule : MonoBehaviour
{
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
}

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire() { foreach (OnEvent h in handlers.ToArray()) h(); }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire(T data) { foreach (OnEvent h in handlers.ToArray()) h(data); }
}

public static class GameEvents
{
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static readonly EventData<GameScenes> onGUIApplicationLauncherUnreadifying = new EventData<GameScenes>();
    public static readonly EventVoid onGUIEditorToolbarReady = new EventVoid();
    public static readonly EventVoid onHideUI = new EventVoid();
    public static readonly EventVoid onShowUI = new EventVoid();
    public static readonly EventData<EventReport> onCrewKilled = new EventData<EventReport>();
    public static readonly EventData<Vessel> onVesselCrewWasModified = new EventData<Vessel>();
}

public static class HighLogic
{
    public static GameScenes LoadedScene { get; private set; } = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
    /// <summary>The save: one SCENARIO node per scenario module, written on save and on every scene change.</summary>
    public static ConfigNode CurrentGame = new ConfigNode("GAME");
    static readonly HashSet<Type> onceCreated = new HashSet<Type>();
    static readonly List<Assembly> plugins = new List<Assembly>();

    /// <summary>The game's start: loads GameData, the plugin assemblies and the parts, then
    /// creates the Instantly addons.</summary>
    internal static void Start(IEnumerable<string> gameData, IEnumerable<string> pluginNames)
    {
        GameDatabase.Load(gameData);
        foreach (string name in pluginNames) plugins.Add(Assembly.Load(name));
        PartLoader.CompileParts();
        CreateAddons(KSPAddon.Startup.Instantly);
    }

    public static void LoadScene(GameScenes scene)
    {
        GameEvents.onGameSceneLoadRequested.Fire(scene);
        if (ApplicationLauncher.Instance != null) GameEvents.onGUIApplicationLauncherUnreadifying.Fire(scene);
        SaveGame();
        Host.UnloadScene();
        LoadedScene = scene;
        if (scene == GameScenes.FLIGHT)
        {
            var cam = new GameObject("FlightCamera");
            FlightCamera.fetch = cam.AddComponent<FlightCamera>();
            FlightCamera.fetch.mainCamera = cam.AddComponent<Camera>();
            new GameObject("ApplicationLauncher").AddComponent<ApplicationLauncher>();
        }
        if (scene == GameScenes.EDITOR) new GameObject("PartCategorizer").AddComponent<PartCategorizer>();
        CreateAddons(scene == GameScenes.MAINMENU ? KSPAddon.Startup.MainMenu : scene == GameScenes.FLIGHT ? KSPAddon.Startup.Flight
            : scene == GameScenes.EDITOR ? KSPAddon.Startup.EditorAny : scene == GameScenes.SPACECENTER ? KSPAddon.Startup.SpaceCentre
            : KSPAddon.Startup.TrackingStation);
        var runner = new GameObject("ScenarioRunner");
        foreach (Type t in Types())
        {
            var attr = t.GetCustomAttribute<KSPScenario>();
            if (attr == null || Array.IndexOf(attr.tgtScenes, scene) < 0) continue;
            var module = (ScenarioModule)runner.AddComponent(t);
            module.OnLoad(Array.Find(CurrentGame.GetNodes("SCENARIO"), n => n.GetValue("name") == t.Name) ?? new ConfigNode("SCENARIO"));
        }
    }

    /// <summary>Writes every live scenario module into CurrentGame and returns it.</summary>
    public static ConfigNode SaveGame()
    {
        foreach (ScenarioModule module in Host.FindAll<ScenarioModule>())
        {
            string name = module.GetType().Name;
            CurrentGame.Nodes.RemoveAll(n => n.name == "SCENARIO" && n.GetValue("name") == name);
            ConfigNode node = CurrentGame.AddNode("SCENARIO");
            node.AddValue("name", name);
            module.OnSave(node);
        }
        return CurrentGame;
    }

    static IEnumerable<Type> Types()
    {
        foreach (Assembly asm in plugins)
            foreach (Type t in PartLoader.SafeTypes(asm))
                if (typeof(MonoBehaviour).IsAssignableFrom(t)) yield return t;
    }

    static void CreateAddons(KSPAddon.Startup startup)
    {
        foreach (Type t in Types())
        {
            var attr = t.GetCustomAttribute<KSPAddon>();
            if (attr == null || attr.startup != startup || (attr.once && !onceCreated.Add(t))) continue;
            new GameObject(t.Name).AddComponent(t);
        }
    }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncher : MonoBehaviour
    {
        [Flags]
        public enum AppScenes { NEVER = 0, FLIGHT = 1, MAPVIEW = 2, ALWAYS = 3 }
        public static ApplicationLauncher Instance { get; private set; }
        public static bool Ready { get; private set; }
        public readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();

        void Awake() { Instance = this; }

        // The launcher comes up on the scene's first frame.
        void Update()
        {
            if (Ready) return;
            Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }

        void OnDestroy()
        {
            if (Instance != this) return;
            Instance = null;
            Ready = false;
        }

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            // Only onTrue, onFalse and the texture are kept; the hover and enable callbacks and
            // visibleInScenes are ignored, unlike KSP, which shows the button only in the scenes
            // given.
            var b = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse, texture = texture };
            buttons.Add(b);
            return b;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) { buttons.Remove(button); }
    }

    public class ApplicationLauncherButton
    {
        public Callback onTrue, onFalse;
        public Texture texture;
        public bool on;
        /// <summary>The player switching the button on; with makeCall its onTrue runs.</summary>
        public void SetTrue(bool makeCall = true) { on = true; if (makeCall) onTrue?.Invoke(); }
        public void SetFalse(bool makeCall = true) { on = false; if (makeCall) onFalse?.Invoke(); }
    }

    /// <summary>Keeps the editor's custom filters and their subcategories with their include functions.</summary>
    public class PartCategorizer : MonoBehaviour
    {
        public static PartCategorizer Instance { get; private set; }
        public readonly List<Category> filters = new List<Category>();
        bool ready;

        void Awake() { Instance = this; }

        // The editor's toolbar comes up on the scene's first frame.
        void Update()
        {
            if (ready) return;
            ready = true;
            GameEvents.onGUIEditorToolbarReady.Fire();
        }

        public static Category AddCustomFilter(string name, string displayName, RUI.Icons.Selectable.Icon icon, Color color)
        {
            var c = new Category { name = name, displayName = displayName, icon = icon, color = color };
            Instance.filters.Add(c);
            return c;
        }

        public static Category AddCustomSubcategoryFilter(Category parent, string categoryName, string displayName,
            RUI.Icons.Selectable.Icon icon, Func<AvailablePart, bool> exclusionFilter)
        {
            var c = new Category { name = categoryName, displayName = displayName, icon = icon, filter = exclusionFilter };
            parent.subcategories.Add(c);
            return c;
        }

        public class Category
        {
            public string name, displayName;
            public RUI.Icons.Selectable.Icon icon;
            public Color color;
            public Func<AvailablePart, bool> filter;
            public readonly List<Category> subcategories = new List<Category>();
            /// <summary>The loaded parts this category lists.</summary>
            public List<AvailablePart> Parts => PartLoader.LoadedPartsList.FindAll(p => filter(p));
        }
    }
}

namespace RUI.Icons.Selectable
{
    public class Icon
    {
        public string name;
        public Texture iconNormal, iconSelected;
        public Icon(string name, Texture iconNormal, Texture iconSelected, bool simple = false)
        {
            this.name = name;
            this.iconNormal = iconNormal;
            this.iconSelected = iconSelected;
        }
    }
}

namespace StandIn
{
    public static partial class Host
    {
        /// <summary>Starts the game: loads the GameData folders and the named plugin assemblies,
        /// then creates the Instantly addons.</summary>
        public static void StartGame(IEnumerable<string> gameData, params string[] plugins) => HighLogic.Start(gameData, plugins);
    }
}
