using System.Linq;
using BDArmory.Utils;
using BDArmory.Weapons;
using StandIn;
using UnityEngine;
using Xunit;

namespace BDNukes.Tests
{
    public class ModuleTests
    {
        /// <summary>
        /// Spawns a carrier at altitude alt and attaches the named part 3 m below the carrier's
        /// root part. The part starts out as part of the carrier vessel.
        /// </summary>
        static (Vessel carrier, Part part) Carried(string part, double alt)
        {
            Vessel carrier = Game.Spawn("test.carrier", alt: alt);
            return (carrier, carrier.AddPart(part, carrier.rootPart, new Vector3(0f, -3f, 0f)));
        }

        static void Release(Vessel carrier, Part part)
        {
            // Time runs for 0.1 s before staging, because DelayedDecouplerIgnoresEarlyStaging
            // shows that staging in the first physics frames is dropped. The carrier is marked
            // packed only after force_activate, since staging while packed is also dropped.
            Host.Run(0.1f);
            part.force_activate();
            carrier.packed = true;
        }

        // Job 15: one press fires exactly one round though the pointer is on the part menu.
        [Fact]
        public void GunTriggerFiresExactlyOneRoundOrSaysWhyNot()
        {
            Game.Flight();
            Vessel v = Game.Spawn("test.gun");
            FlightGlobals.SetActiveVessel(v);
            Host.Step();
            var weapon = v.rootPart.FindModuleImplementing<ModuleWeapon>();
            var trigger = v.rootPart.FindModuleImplementing<ModuleNukeGunTrigger>();
            // The pointer stays over a window for the press, so the trigger must fire even while
            // GUIUtils.PointerOverWindow is set.
            GUIUtils.PointerOverWindow = true;
            trigger.Events["FireEvent"].Invoke();
            Host.Run(2f);
            // One round is spent over two seconds of running, so the count is the starting ammo
            // minus one. A second round would show up here as 3.
            Assert.Equal(4, weapon.ammoCount);
            Assert.Equal("Fired", trigger.status);

            // Each refusal reason is turned on alone and then undone before the next one, so every
            // status string comes from a single cause: reloading, then time warp, then empty.
            weapon.isReloading = true;
            trigger.Actions["FireAction"].Invoke(new KSPActionParam(KSPActionType.Activate));
            Assert.Equal("Reloading", trigger.status);
            weapon.isReloading = false;
            TimeWarp.CurrentRate = 4f;
            trigger.Events["FireEvent"].Invoke();
            Assert.Equal("Not during time warp", trigger.status);
            TimeWarp.CurrentRate = 1f;
            weapon.ammoCount = 0;
            trigger.Events["FireEvent"].Invoke();
            Assert.Equal("Out of rounds", trigger.status);
            Assert.Contains("Test Gun: Out of rounds", ScreenMessages.Posted);
            // Another vessel becomes active, so the gun's vessel is no longer the active one. The
            // press must then spend nothing (ammo stays 3) and post the switch hint.
            FlightGlobals.SetActiveVessel(Game.Spawn("test.pod"));
            weapon.ammoCount = 3;
            trigger.Events["FireEvent"].Invoke();
            Host.Run(1f);
            Assert.Equal(3, weapon.ammoCount);
            Assert.Contains("Switch to this vessel to fire the Test Gun", ScreenMessages.Posted);
        }

        // Job 16: the chute opens after deployDelay, drags the bomb down slowly, and can be cut;
        // it refuses thin air.
        [Fact]
        public void RetardChuteDeploysDragsAndCuts()
        {
            Game.Flight();
            var (carrier, part) = Carried("test.chute", 3000);
            var chute = part.FindModuleImplementing<ModuleNukeParachute>();
            Release(carrier, part);
            // Release staged the part after its 0.1 s wait. Checking at 0.9 s and again at 1.2 s
            // after staging places deployDelay between those two times.
            Host.Run(0.9f);
            Assert.False(chute.deployed);
            Host.Run(0.3f);
            Assert.True(chute.deployed);
            Host.Run(15f, 0.1f);
            Vessel bomb = part.vessel;
            float rho = (float)bomb.atmDensity, v = (float)bomb.srfSpeed;
            // At steady descent, 0.5·ρ·v² times the test's constants must come within ±10% of
            // 9.81. For example, with ρ = 1.0 the speed must settle near 22.1 m/s, since
            // 0.5·1·22.1²·0.8·50/1000 ≈ 9.77.
            Assert.InRange(0.5f * rho * v * v * 0.8f * 50f / 1000f, 0.9f * 9.81f, 1.1f * 9.81f);  // drag holds the weight
            GameObject canopy = Host.Find("BDNukes_Canopy");
            Assert.True(canopy.activeSelf);
            Assert.True(Vector3.Distance(canopy.transform.position, part.transform.position) > 20f);
            LineRenderer riser = canopy.GetComponentsInChildren<LineRenderer>().First();
            // The riser's first point must sit within 1 cm of the part's local point (0, 0, -4).
            Assert.True(Vector3.Distance(riser.GetPosition(0), part.transform.TransformPoint(new Vector3(0, 0, -4))) < 0.01f);
            chute.Events["CutEvent"].Invoke();
            Assert.False(canopy.activeSelf);
            Host.Run(5f, 0.1f);
            // With the canopy cut, five seconds of falling must add more than 20 m/s over the
            // speed that was held under canopy.
            Assert.True(bomb.srfSpeed > v + 20);

            // At 90 km the air is too thin for the chute, so a manual deploy is refused.
            var (high, highPart) = Carried("test.chute", 90000);
            var thin = highPart.FindModuleImplementing<ModuleNukeParachute>();
            Release(high, highPart);
            thin.Events["DeployEvent"].Invoke();
            Assert.False(thin.deployed);
        }

        // Job 17: the pick sets BDModuleNuke's yield, thermal radius and fluence, and locks on release.
        [Fact]
        public void YieldSelectorSetsTheNukeAndLocksOnRelease()
        {
            Game.Flight();
            var (carrier, part) = Carried("test.yield", 500);
            var selector = part.FindModuleImplementing<ModuleNukeYieldSelector>();
            PartModule nuke = part.Modules.First(m => m.moduleName == "BDModuleNuke");
            Host.Step();
            // Before any choice the selector shows its default of 0.5 kt.
            Assert.Equal("0.5 kt", selector.selectedYield);
            Assert.Equal(0.5f, nuke.Fields["yield"].GetValue());
            // The thermal radius scales with the cube root of yield from 2400 at 8 kt. At 0.5 kt
            // that is 2400·(1/16)^(1/3) ≈ 952.4, checked to two decimal places.
            Assert.Equal(2400f * Mathf.Pow(0.5f / 8f, 1f / 3f), (float)nuke.Fields["thermalRadius"].GetValue(), 2);
            selector.Fields["selectedYield"].SetValue("8 kt");
            Host.Step();
            Assert.Equal(8f, nuke.Fields["yield"].GetValue());
            Assert.Equal(8f, nuke.Fields["fluence"].GetValue());
            Assert.Equal(2400f, (float)nuke.Fields["thermalRadius"].GetValue(), 2);
            // Once released, changing the selection to 1 kt no longer reaches the nuke, which
            // keeps 8. The readout field becomes visible.
            Release(carrier, part);
            Host.Step();
            selector.Fields["selectedYield"].SetValue("1 kt");
            Host.Step();
            Assert.Equal(8f, nuke.Fields["yield"].GetValue());
            Assert.True(selector.Fields["yieldReadout"].guiActive);
        }

        // Yield lists: separators, junk and non-positive entries, and the kt/Mt labels.
        [Fact]
        public void YieldParsingAndLabels()
        {
            // Yields of 1000 kt and above are labelled in Mt, with trailing zeros dropped. That is
            // why 999.5 stays in kt.
            Assert.Equal("1.5 Mt", ModuleNukeYieldSelector.FormatYield(1500f));
            Assert.Equal("1 Mt", ModuleNukeYieldSelector.FormatYield(1000f));
            Assert.Equal("0.25 kt", ModuleNukeYieldSelector.FormatYield(0.25f));
            Assert.Equal("999.5 kt", ModuleNukeYieldSelector.FormatYield(999.5f));
            var selector = PartLoader.getPartInfoByName("test.yield").partPrefab.FindModuleImplementing<ModuleNukeYieldSelector>();
            // Semicolons, spaces, tabs and commas all separate entries. Here -1, 0 and x are
            // dropped, leaving 5 and 2000, shown as "5 kt / 2 Mt".
            selector.yields = "5;-1 0\t2000,x";
            Assert.Contains("5 kt / 2 Mt\n", selector.GetInfo());
            selector.yields = "none";
            Assert.Equal("", selector.GetInfo());
            // The prefab outlives this test, so it is left holding a list with valid entries
            // rather than the all-invalid one.
            selector.yields = "1, 8, 0.5, junk";
        }

        // Job 18: staging in the first physics frames, or while the vessel is packed, is dropped.
        [Fact]
        public void DelayedDecouplerIgnoresEarlyStaging()
        {
            Game.Flight();
            var (carrier, part) = Carried("test.bomb", 3000);
            // While the carrier is packed, staging is dropped right after the first step and again
            // 0.2 s later. The part leaves the carrier only after the vessel is unpacked.
            carrier.packed = true;
            Host.Step();
            part.force_activate();
            Assert.Same(carrier, part.vessel);
            Host.Run(0.2f);
            part.force_activate();
            Assert.Same(carrier, part.vessel);
            carrier.packed = false;
            Host.Step();
            part.force_activate();
            Assert.NotSame(carrier, part.vessel);
        }

        // Job 19: the placeholder model gives way to a lathe body, fins, transforms and a collider,
        // with meshes shared between parts of the same spec.
        [Fact]
        public void ProceduralModelReplacesThePlaceholder()
        {
            Game.Flight();
            Part a = Game.Spawn("test.procedural").rootPart, b = Game.Spawn("test.procedural", 0.1).rootPart;
            Host.Step();
            Transform model = a.transform.Find("model");
            Assert.Null(model.Find("placeholder").GetComponent<MeshRenderer>());
            Transform root = model.Find(ModuleProceduralModel.RootName);
            Mesh body = root.Find("Geometry").Find("Body").GetComponent<MeshFilter>().sharedMesh;
            // The count is three rings of 17 vertices plus 18 for the aft cap: 3·17 + 18 = 69.
            Assert.Equal(3 * 17 + 18, body.vertices.Length);    // three rings and the aft cap; the pointed nose has none
            Assert.Equal(0.25f, body.bounds.extents.x, 3);
            Assert.NotNull(root.Find("Geometry").Find("Fins0"));
            // The box shroud's panels between fins at 45° lie across the x axis; each side face points away from the panel.
            Mesh box = root.Find("Geometry").Find("Fins1").GetComponent<MeshFilter>().sharedMesh;
            // Only vertices whose normals lie along ±x are checked. The shroud panel sits at |x| =
            // 0.6·cos 45° ≈ 0.424, so the sign test requires outer faces to point outward and
            // inner faces to point inward.
            for (int i = 0; i < box.vertices.Length; i++)
                if (Mathf.Abs(box.normals[i].x) > 0.99f)
                    Assert.True(box.normals[i].x * box.vertices[i].x * (Mathf.Abs(box.vertices[i].x) - 0.6f * Mathf.Cos(Mathf.PI / 4)) > 0f);
            Transform thrust = root.Find("thrustTransform");
            // The thrust transform sits at the tail (z = -1.5) and faces backward along the part's
            // forward axis.
            Assert.Equal(new Vector3(0, 0, -1.5f), thrust.localPosition);
            Assert.True(Vector3.Dot(thrust.forward, a.transform.forward) < -0.99f);
            var capsule = Assert.IsType<CapsuleCollider>(a.collider);
            Assert.Equal(0.25f, capsule.radius);
            var tex = (Texture2D)root.Find("Geometry").Find("Body").GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
            Assert.Equal(512, tex.height);
            Assert.Equal(256, tex.width);
            // The second part's body mesh is the same object as the first part's, not an equal
            // copy.
            Assert.Same(body, b.transform.Find("model").Find(ModuleProceduralModel.RootName).Find("Geometry").Find("Body").GetComponent<MeshFilter>().sharedMesh);
        }

        // Job 20: the plasma shows above plasmaMinSpeed in air and fades below it; after release the
        // vehicle spins up to spinRate.
        [Fact]
        public void ReentryVehicleGlowsWhenFastAndSpinsAfterRelease()
        {
            Game.Flight();
            Vessel falling = Game.Spawn("test.rv", alt: 20000);
            Host.Step();
            // The vessel is pushed straight down at 2500 m/s from 20 km to raise the plasma. The
            // callback that follows resets the speed to 800 m/s on every step, below the plasma
            // threshold.
            falling.velocity = -(Vector3)falling.upAxis * 2500f;
            Host.Run(1f);
            GameObject fx = Host.Find("BDNukes_ReentryPlasma");
            Assert.True(fx.activeSelf);
            Assert.True(fx.GetComponent<Light>().intensity > 2f);
            Host.Run(1f, 0.02f, () => { falling.velocity = -(Vector3)falling.upAxis * 800f; return false; });
            Assert.False(fx.activeSelf);

            var (carrier, part) = Carried("test.rv", 3000);
            Release(carrier, part);
            Host.Run(5f);
            // The roll rate about the part's forward axis, in degrees per second, must round to
            // 90.
            float roll = Vector3.Dot(part.rb.angularVelocity, part.transform.forward) * Mathf.Rad2Deg;
            Assert.Equal(90f, roll, 0);
        }

        // MIRV footprint: the asked number of offsets, all within the spread.
        [Fact]
        public void MirvOffsetsStayWithinTheSpread()
        {
            var bus = PartLoader.getPartInfoByName("test.mirv").partPrefab.FindModuleImplementing<ModuleMIRVBus>();
            Vector2[] offsets = bus.FootprintOffsets(9);
            Assert.Equal(9, offsets.Length);
            // Every offset's length must lie between 0.2/9·3000·0.99 ≈ 66 m and 3000 m. All nine
            // must be distinct, and asking for zero offsets gives an empty array.
            Assert.All(offsets, o => Assert.InRange(o.magnitude, 0.2f / 9f * 3000f * 0.99f, 3000f));
            Assert.Equal(9, offsets.Distinct().Count());
            Assert.Empty(bus.FootprintOffsets(0));
        }

        // The wind: one seeded path, still at or before zero, scaled between the low and high speeds.
        [Fact]
        public void WindPathIsSeededAndScaled()
        {
            // Two winds built with the same arguments give the same path. Changing only the fourth
            // argument from 7 to 8 gives a different one.
            var a = new NukeWind(90f, 10f, 0.2f, 7, 60f);
            var b = new NukeWind(90f, 10f, 0.2f, 7, 60f);
            Assert.Equal(a.Low(30f), b.Low(30f));
            Assert.NotEqual(a.Low(30f), new NukeWind(90f, 10f, 0.2f, 8, 60f).Low(30f));
            Assert.Equal(Vector3.zero, a.Low(0f));
            // Here hiSpeed is half of the 10 passed in, and Hi is exactly Low scaled by 0.5 at the
            // same time.
            Assert.Equal(5f, a.hiSpeed);
            Assert.Equal(a.Hi(40f), a.Low(40f) * 0.5f);
            Assert.True(a.Low(60f).x > 400f);
            Assert.True((a.Low(200f) - a.Low(100f)).magnitude > 900f);
            // Even for a negative time, Dir returns a unit vector.
            Assert.Equal(1f, a.Dir(-5f).magnitude, 3);
        }
    }
}
