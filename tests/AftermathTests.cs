/*
 * Checks what a burst leaves behind, through the StandIn host. Each flight test resets with
 * Game.Flight, tunes NukeSettings.Current, detonates with Game.Explode and then advances simulated
 * time with Host.Run before inspecting state. The fallout test follows dose from the field's
 * DoseRate into each kerbal's stored dose, the screen messages, a probe's charge, the Geiger
 * audio, the save's SCENARIO node and a scene reload. The dose-table test round-trips LoadDoses
 * and SaveDoses directly. The ground test watches the scorch and fire objects over time.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace BDNukes.Tests
{
    public class AftermathTests
    {
        /// <summary>
        /// Spawns a pod at the given latitude, longitude 0 and altitude 100, and adds one named
        /// crew member to its root part, so GetVesselCrew()[0] returns that kerbal.
        /// </summary>
        static Vessel Crewed(string kerbal, double lat)
        {
            Vessel v = Game.Spawn("test.pod", lat, 0, 100, kerbal + "'s pod");
            v.rootPart.protoModuleCrew.Add(new ProtoCrewMember(kerbal));
            return v;
        }

        // Job 6: a dusty ground burst leaves a fallout field that doses and kills crews, drains probes,
        // clicks the Geiger counter, and the doses go into the save and come back.
        [Fact]
        public void FalloutDosesCrewDrainsProbesAndIsSaved()
        {
            Game.Flight();
            NukeSettings s = NukeSettings.Current;
            // A short field and low thresholds let the whole dose cycle fit in the 15 + 30 + 20 =
            // 65 simulated seconds run below.
            s.falloutDuration = 60f;
            s.lethalDose = 2f;
            s.sicknessDose = 0.2f;
            // Latitude 0.003 puts Near almost over the burst at (0, 0), and 0.15 puts Far much
            // further out, so Far gathers some dose but stays under lethal.
            Vessel near = Crewed("Near Kerman", 0.003), far = Crewed("Far Kerman", 0.15);
            Vessel probe = Game.Spawn("test.probe", 0.003, 0.003, 100);
            ProtoCrewMember nearKerbal = near.GetVesselCrew()[0], farKerbal = far.GetVesselCrew()[0];
            FlightGlobals.SetActiveVessel(near);
            Game.Explode(Game.At(0, 0, 100));
            NukeFallout field = NukeFallout.Active.Single();
            // Rates are sampled at 15 s and again 30 s later: the field must be stronger near the
            // burst than far from it, and must weaken over time.
            Host.Run(15f, 0.25f);
            float nearEarly = field.DoseRate(near.CoM, 0f);
            Assert.True(nearEarly > field.DoseRate(far.CoM, 0f));
            Host.Run(30f, 0.25f);
            Assert.True(field.DoseRate(near.CoM, 0f) < nearEarly);
            // By 65 s Near has passed both sicknessDose and lethalDose, so both messages are
            // posted and the pod's crew list is empty.
            Host.Run(20f, 0.25f);

            Assert.Equal(ProtoCrewMember.RosterStatus.Dead, nearKerbal.rosterStatus);
            Assert.Empty(near.GetVesselCrew());
            Assert.Contains(ScreenMessages.Posted, m => m.StartsWith("Near Kerman has radiation sickness"));
            Assert.Contains(ScreenMessages.Posted, m => m.StartsWith("Near Kerman has died of radiation poisoning"));
            float farDose = NukeRadiation.DoseOf(farKerbal);
            // Far's dose must be positive but no more than the lethal 2.
            Assert.InRange(farDose, 1e-4f, s.lethalDose);
            Assert.True(probe.rootPart.Resources["ElectricCharge"].amount < 100);
            Assert.Contains(Host.FindAll<AudioSource>(), a => a.name == "BDNukes_Geiger" && a.played.Count > 0);

            // The save must hold Far's dose as a KERBAL node under NukeDoseScenario, and leaving
            // flight and coming back must restore the exact same float.
            ConfigNode save = HighLogic.SaveGame();
            Assert.Contains(save.GetNodes("SCENARIO"), n => n.GetValue("name") == "NukeDoseScenario"
                && n.GetNodes("KERBAL").Any(k => k.GetValue("name") == "Far Kerman"));
            HighLogic.LoadScene(GameScenes.SPACECENTER);
            HighLogic.LoadScene(GameScenes.FLIGHT);
            Assert.Equal(farDose, NukeRadiation.DoseOf(farKerbal));
        }

        // Saved doses: nameless and non-positive entries are dropped, and warned comes back with its dose.
        [Fact]
        public void DoseTableLoadKeepsOnlyValidEntries()
        {
            // Four entries: one valid, one with zero dose, one without a name and one whose dose
            // does not parse; only Val must survive the round trip.
            var node = ConfigNode.Parse(@"
                KERBAL { name = Val Kerman
                    dose = 0.25
                    warned = True }
                KERBAL { name = Zero Kerman
                    dose = 0
                    warned = True }
                KERBAL { dose = 3 }
                KERBAL { name = Junk Kerman
                    dose = lots }");
            NukeRadiation.LoadDoses(node);
            var saved = new ConfigNode();
            NukeRadiation.SaveDoses(saved);
            var kerbals = saved.GetNodes("KERBAL");
            Assert.Single(kerbals);
            Assert.Equal("Val Kerman", kerbals[0].GetValue("name"));
            Assert.Equal("True", kerbals[0].GetValue("warned"));
            Assert.Equal(0.25f, NukeRadiation.DoseOf(new ProtoCrewMember("Val Kerman")));
            // Loading an empty node clears the table, so a kerbal missing from it reads as 0.
            NukeRadiation.LoadDoses(new ConfigNode());
            Assert.Equal(0f, NukeRadiation.DoseOf(new ProtoCrewMember("Val Kerman")));
        }

        // Job 7: a surface burst over land leaves a scorch, an afterglow and fires, which burn out; none on water.
        [Fact]
        public void SurfaceBurstLeavesScorchAfterglowAndFiresButNotOnWater()
        {
            Game.Flight();
            NukeSettings s = NukeSettings.Current;
            // Fires last 10 s and the scorch 60 s, so 11 s after the burst the fires are out while
            // the scorch still shows.
            s.scorchLifetime = 60f;
            s.fireDuration = 10f;
            Game.Explode(Game.At(0, 0, 100));
            GameObject ground = Host.Find("BDNukes_GroundEffects");
            Host.Run(1f, 0.1f);
            Transform scorch = ground.transform.Find("Scorch");
            Assert.True(scorch.GetComponent<MeshFilter>().sharedMesh.vertices.Length > 1000);
            Assert.True(scorch.GetComponent<MeshRenderer>().enabled);
            Assert.True(scorch.Find("Afterglow").GetComponent<MeshRenderer>().enabled);
            Renderer fires = ground.transform.Find("Fires").GetComponent<ParticleSystemRenderer>();
            Light fireLight = ground.transform.Find("FireLight").GetComponent<Light>();
            Assert.True(fires.enabled);
            Assert.True(fireLight.intensity > 0f);
            Host.Run(10f, 0.25f);
            Assert.False(fires.enabled);
            Assert.False(fireLight.enabled);
            Assert.True(scorch.GetComponent<MeshRenderer>().enabled);

            // Longitude 20 at altitude 0 is the water spot the regime tests use; a burst there
            // must not add a second NukeGroundEffects.
            Game.Explode(Game.At(0, 20, 0));
            Assert.Single(Host.FindAll<NukeGroundEffects>());
        }
    }
}
