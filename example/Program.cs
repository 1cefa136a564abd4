// Plays the game's part through the stand-ins: starts the game with the mod, opens the main menu,
// the editor and a flight over land, drops a bomb from a crewed carrier onto a target near a crewed
// base and an unmanned probe, and prints what the mod does. Every figure comes from the mod.
using System;
using System.IO;
using System.Linq;
using BDArmory.Damage;
using BDNukes;
using KSP.UI.Screens;
using StandIn;
using UnityEngine;

static class Program
{
    static void Main()
    {
        string root = FindRoot();
        // Host output echo is turned off; the mod's log lines are read back from Host.Log and
        // printed at the end instead.
        Host.Echo = false;
        // A fixed seed makes every UnityEngine.Random draw, and so every printed figure, repeat
        // from run to run.
        UnityEngine.Random.InitState(2026);
        Host.StartGame(new[] { Path.Combine(root, "GameData"), Path.Combine(root, "example", "parts") }, "BDNukes");
        Console.WriteLine("== Game start, main menu, editor");
        HighLogic.LoadScene(GameScenes.MAINMENU);
        // Stepping after each scene load lets that scene's addons start. The editor listing below
        // relies on this: the BDNukes filter is only added once the editor toolbar reports ready.
        Host.Step();
        HighLogic.LoadScene(GameScenes.EDITOR);
        Host.Step();
        foreach (var filter in PartCategorizer.Instance.filters)
            foreach (var sub in filter.subcategories)
                Console.WriteLine($"Editor filter {filter.name} / {sub.name}: {string.Join(", ", sub.Parts.Select(p => p.title))}");

        Console.WriteLine("== Flight");
        HighLogic.LoadScene(GameScenes.FLIGHT);
        var kerbin = new GameObject("Kerbin").AddComponent<CelestialBody>();
        kerbin.pqsController = new PQS();
        // Land lies west of longitude 0.4 and sea (height -300) east of it. For example, the base
        // at latitude 0.1 has ground at 100 + 40 × sin(2) ≈ 136 m, and the carrier at latitude 0
        // has ground at 100 m, so it starts 3000 m up.
        kerbin.terrain = (lat, lon) => lon < 0.4 ? 100 + 40 * Math.Sin(lat * 20) : -300;
        kerbin.biome = (lat, lon) => lon < 0.3 ? "Grasslands" : "Shores";
        var sun = new GameObject("Sun").AddComponent<CelestialBody>();
        sun.transform.position = new Vector3(3e8f, 4e8f, 0f);
        Planetarium.fetch = new Planetarium { Sun = sun };
        FlightGlobals.currentMainBody = kerbin;

        // The arguments are body, latitude, longitude, altitude and root part name.
        Vessel carrier = Vessel.Spawn("Carrier", kerbin, 0, 0, 3100, "example.carrier");
        carrier.rootPart.protoModuleCrew.Add(new ProtoCrewMember("Jebediah Kerman"));
        Part bomb = carrier.AddPart("example.bomb", carrier.rootPart, new Vector3(0f, -3f, 0f));
        Vessel baseCamp = Vessel.Spawn("Ground Base", kerbin, 0.1, 0, 100, "example.base");
        baseCamp.rootPart.protoModuleCrew.Add(new ProtoCrewMember("Bill Kerman"));
        baseCamp.rootPart.protoModuleCrew.Add(new ProtoCrewMember("Bob Kerman"));
        Vessel probe = Vessel.Spawn("Survey Probe", kerbin, 0.12, -0.03, 100, "example.probe");
        FlightGlobals.SetActiveVessel(carrier);
        // The camera, and so the listener, sits 20 m above the base; the Geiger clicks counted at
        // the end are the ones heard there.
        FlightCamera.fetch.transform.position = baseCamp.transform.position + (Vector3)baseCamp.upAxis * 20f;
        // A short run lets the spawned parts start, so the yield selector has made its choice
        // before it is read below.
        Host.Run(0.1f);

        // The module is looked up by name because BDModuleNuke is internal to the BDArmory
        // assembly and cannot be named here.
        var nuke = bomb.Modules.First(m => m.moduleName == "BDModuleNuke");
        Console.WriteLine($"Yield chosen: {bomb.FindModuleImplementing<ModuleNukeYieldSelector>().selectedYield}" +
            $" (BDModuleNuke yield {nuke.Fields["yield"].GetValue()} kt, thermal radius {nuke.Fields["thermalRadius"].GetValue():0} m)");

        Console.WriteLine("== Release");
        bomb.force_activate();
        // This is read after activation, so it is the vessel the released bomb is on rather than
        // the carrier.
        Vessel bombVessel = bomb.vessel;
        // The player watches from the base; the carrier, beyond the 2.3 km physics range, goes on rails.
        FlightGlobals.SetActiveVessel(baseCamp);
        carrier.packed = true;
        var chute = bomb.FindModuleImplementing<ModuleNukeParachute>();
        double height = 0;
        // This runs up to 300 s in 0.1 s steps and stops as soon as the detonation object exists.
        // The height is sampled only while the bomb part is not destroyed, so it keeps the last
        // value before the blast.
        Host.Run(300f, 0.1f, () =>
        {
            if (bomb != null) height = bombVessel.altitude - bombVessel.terrainAltitude;
            return Host.Find("BDNukes_Detonation") != null;
        });
        Console.WriteLine($"Chute deployed: {chute.deployed}, descent {-bombVessel.verticalSpeed:0.0} m/s");
        Console.WriteLine($"Detonation at t = {Time.time:0.0} s, {height:0} m above the ground");

        // Two more seconds give the cinematic layers time to emit particles before they are
        // counted.
        Host.Run(2f, 0.1f);
        GameObject burst = Host.Find("BDNukes_Detonation");
        var layers = burst.GetComponentsInChildren<ParticleSystem>(true);
        // The regime is taken from the first marker layer found, in this order. A burst holding
        // both WaterColumn and DustSkirt layers therefore reads as under water.
        string regime = layers.Any(l => l.name == "WaterColumn") ? "under water" : layers.Any(l => l.name == "DebrisShell") ? "vacuum"
            : layers.Any(l => l.name == "HighAltitudeFireball") ? "high altitude" : layers.Any(l => l.name == "DustSkirt") ? "low air burst, with ground layers" : "air burst";
        Console.WriteLine($"Cinematic regime: {regime}; layers: " + string.Join(", ", layers.Select(l =>
            $"{l.name} ({l.particleCount}{(l.GetComponent<ParticleSystemRenderer>().enabled ? "" : ", hidden")})")));
        // The ?. is there because a probe outside the EMP radius never gets a ModuleDrainEC, so
        // the damage part prints empty.
        Console.WriteLine("Probe ElectricCharge after the EMP: " + probe.rootPart.Resources["ElectricCharge"].amount.ToString("0.0") +
            ", EMP damage " + probe.rootPart.FindModuleImplementing<ModuleDrainEC>()?.incomingDamage.ToString("0"));

        Console.WriteLine("== Fallout");
        var kerbals = baseCamp.GetVesselCrew().Concat(carrier.GetVesselCrew()).ToList();
        // Eleven one-minute runs use 0.25 s steps. Once no fallout field is active, the rates line
        // reads "fallout gone".
        for (int minute = 1; minute <= 11; minute++)
        {
            Host.Run(60f, 0.25f);
            var field = NukeFallout.Active.FirstOrDefault();
            string rates = field == null ? "fallout gone" : string.Join(", ", new[] { baseCamp, probe }.Select(v =>
                $"{v.vesselName} {NukeRadiation.FormatRate(field.DoseRate(v.CoM, 0f))}"));
            Console.WriteLine($"t+{minute} min: {rates}; " + string.Join(", ", kerbals.Select(c => $"{c.name} {NukeRadiation.FormatDose(NukeRadiation.DoseOf(c))}")));
        }
        foreach (ProtoCrewMember k in kerbals)
            Console.WriteLine($"{k.name}: {NukeRadiation.FormatDose(NukeRadiation.DoseOf(k))}, " + (k.rosterStatus == ProtoCrewMember.RosterStatus.Dead ? "died"
                : NukeRadiation.DoseOf(k) >= NukeSettings.Current.sicknessDose ? "radiation sickness" : "well"));
        Console.WriteLine("Probe ElectricCharge: " + probe.rootPart.Resources["ElectricCharge"].amount.ToString("0.0"));
        // This sums every clip played by audio sources named BDNukes_Geiger.
        Console.WriteLine("Geiger clicks heard at the base: " + Host.FindAll<AudioSource>().Where(a => a.name == "BDNukes_Geiger").Sum(a => a.played.Count));

        Console.WriteLine("== Save");
        Console.Write(HighLogic.SaveGame());
        Console.WriteLine("== Mod log");
        foreach (string line in Host.Log.Where(l => l.Contains("[BDNukes]"))) Console.WriteLine(line);
        Console.WriteLine("== Screen messages");
        foreach (string m in ScreenMessages.Posted) Console.WriteLine(m);
        // Any log line starting with ERR is printed and ends the run with exit code 1, so errors
        // fail the example.
        if (Host.Log.Any(l => l.StartsWith("ERR"))) { Console.WriteLine(string.Join("\n", Host.Log.Where(l => l.StartsWith("ERR")))); Environment.Exit(1); }
    }

    static string FindRoot()
    {
        // This walks up from the build output folder to the first directory holding both GameData
        // and example, and throws if it reaches the top without finding one.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "GameData")) && Directory.Exists(Path.Combine(d.FullName, "example"))) return d.FullName;
        throw new DirectoryNotFoundException("repository root");
    }
}
