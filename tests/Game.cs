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

        /// <summary>A fresh flight over a body with an oxygen atmosphere, flat land at 100 m and
        /// sea east of longitude 10, with the shipped settings only.</summary>
        public static CelestialBody Flight(Func<double, double, double> terrain = null, string biome = "Grasslands")
        {
            Start();
            if (File.Exists(NukeSettings.UserFile)) File.Delete(NukeSettings.UserFile);
            NukeSettings.Reload();
            HighLogic.LoadScene(GameScenes.FLIGHT);
            var body = new GameObject("Kerbin").AddComponent<CelestialBody>();
            body.terrain = terrain ?? ((lat, lon) => lon > 10 ? -500 : 100);
            body.pqsController = new PQS();
            body.biome = (lat, lon) => biome;
            var sun = new GameObject("Sun").AddComponent<CelestialBody>();
            sun.transform.position = new Vector3(0f, 1e9f, 0f);
            Planetarium.fetch = new Planetarium { Sun = sun };
            FlightGlobals.currentMainBody = body;
            return body;
        }
    }
}
