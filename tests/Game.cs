using System;
using System.IO;
using StandIn;
using UnityEngine;
using Xunit;

// The stand-ins keep static game state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BDNukes.Tests
{
    /// <summary>The game's part in the tests: one game start per run, then scenes and a body.</summary>
    internal static class Game
    {
        public static readonly string Root = FindRoot();
        static bool started;

        static string FindRoot()
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "GameData")) && Directory.Exists(Path.Combine(d.FullName, "src"))) return d.FullName;
            throw new DirectoryNotFoundException("repository root");
        }

        /// <summary>Starts the game once: GameData, the test parts, the BDNukes plugin, the main menu.</summary>
        public static void Start()
        {
            if (started) return;
            started = true;
            Host.Echo = false;
            Host.StartGame(new[] { Path.Combine(Root, "GameData"), Path.Combine(Root, "tests", "parts") }, "BDNukes");
            HighLogic.LoadScene(GameScenes.MAINMENU);
            Host.Step();
        }

        /// <summary>A fresh flight, with an empty save and the shipped settings only, over a body
        /// with an oxygen atmosphere: land 100 m high west of longitude 10, sea (300 m deep) east of it.</summary>
        public static CelestialBody Flight(string biome = "Grasslands")
        {
            Start();
            HighLogic.LoadScene(GameScenes.MAINMENU);
            HighLogic.CurrentGame = new ConfigNode("GAME");
            if (File.Exists(NukeSettings.UserFile)) File.Delete(NukeSettings.UserFile);
            NukeSettings.Reload();
            BDArmory.Utils.GUIUtils.PointerOverWindow = false;
            TimeWarp.CurrentRate = 1f;
            HighLogic.LoadScene(GameScenes.FLIGHT);
            var body = new GameObject("Kerbin").AddComponent<CelestialBody>();
            body.terrain = (lat, lon) => lon > 10 ? -300 : 100;
            body.pqsController = new PQS();
            body.biome = (lat, lon) => biome;
            var sun = new GameObject("Sun").AddComponent<CelestialBody>();
            sun.transform.position = new Vector3(0f, 1e9f, 0f);
            Planetarium.fetch = new Planetarium { Sun = sun };
            FlightGlobals.currentMainBody = body;
            return body;
        }

        public static CelestialBody Body => FlightGlobals.currentMainBody;

        /// <summary>A world position at latitude and longitude (degrees) and altitude above sea level.</summary>
        public static Vector3 At(double lat, double lon, double alt) => Body.GetWorldSurfacePosition(lat, lon, alt);

        /// <summary>A vessel with one part, at a latitude, longitude and altitude.</summary>
        public static Vessel Spawn(string part, double lat = 0, double lon = 0, double alt = 100, string name = null) =>
            Vessel.Spawn(name ?? part, Body, lat, lon, alt, part);

        /// <summary>BDArmory's NukeFX.CreateExplosion as a nuke calls it, with stock models and sound.</summary>
        public static void Explode(Vector3 pos, float yield = 20f, bool emp = false, Part nukePart = null, float blastRadius = 1200f) =>
            BDArmory.FX.NukeFX.CreateExplosion(pos, BDArmory.FX.ExplosionSourceType.Missile, "Test", "Test Nuke", 0f, blastRadius, yield, yield,
                emp, "boom", "flash", "shock", "blast", "plume", "debris", "model", "sound", nukePart, null, Vector3.zero, false);

        /// <summary>BDModuleNuke.Detonate on a part, as BDArmory's fire or a fuze calls it.</summary>
        public static void Detonate(Part p)
        {
            foreach (PartModule m in p.Modules)
                if (m.moduleName == "BDModuleNuke") m.GetType().GetMethod("Detonate").Invoke(m, null);
        }

        /// <summary>A private field of a mod object, for what the mod keeps to itself.</summary>
        public static T Private<T>(object o, string field) =>
            (T)o.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(o);
    }
}
