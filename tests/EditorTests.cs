/*
 * Checks the editor's part filter and the part info texts. Filter starts the game, opens the
 * editor, steps once and returns the single category named BDNukes, whose subcategories each carry
 * a filter predicate and a Parts list. The tie cases pass a hand-built AvailablePart through every
 * predicate and require exactly one to accept it, and the info test reads GetInfo from modules on
 * the test parts' prefabs.
 */
using System.Collections.Generic;
using System.Linq;
using KSP.UI.Screens;
using StandIn;
using Xunit;

namespace BDNukes.Tests
{
    public class EditorTests
    {
        static PartCategorizer.Category Filter()
        {
            Game.Start();
            HighLogic.LoadScene(GameScenes.EDITOR);
            Host.Step();
            return PartCategorizer.Instance.filters.Single(f => f.name == "BDNukes");
        }

        // Job 13: the main menu addon adds one filter with a subcategory per kind when the editor opens.
        [Fact]
        public void EditorFilterListsEachNukePartUnderItsKind()
        {
            PartCategorizer.Category filter = Filter();
            // The subcategory names must appear in exactly this order.
            Assert.Equal(new[] { "Bombs", "Missiles", "Ballistic Missiles", "Artillery Shells", "Warheads" },
                filter.subcategories.Select(c => c.name));
            Assert.NotNull(filter.icon.iconNormal);
            var expected = new Dictionary<string, string>
            {
                ["bdnukes.plain"] = "Warheads", ["cat.bomb"] = "Bombs", ["cat.missile"] = "Missiles",
                ["cat.ballistic"] = "Ballistic Missiles", ["cat.rv"] = "Ballistic Missiles",
                ["cat.shell"] = "Artillery Shells", ["cat.warhead"] = "Warheads"
            };
            // Each part must sit under its one kind and no other, and a part without a nuke module
            // must appear under none.
            foreach (var kv in expected)
                Assert.Equal(new[] { kv.Value }, filter.subcategories.Where(c => c.Parts.Any(p => p.name == kv.Key)).Select(c => c.name));
            Assert.DoesNotContain(filter.subcategories, c => c.Parts.Any(p => p.name == "cat.tank"));
            // Opening the editor a second time must not add a second filter.
            HighLogic.LoadScene(GameScenes.EDITOR);
            Host.Step();
            Assert.Single(PartCategorizer.Instance.filters);
        }

        // Ties: ModuleWeapon wins, then a re-entry vehicle or MIRV bus, and bombs keep the Bombs tab.
        [Theory]
        [InlineData("MODULE { name = BDModuleNuke }\nMODULE { name = ModuleWeapon }\nMODULE { name = ModuleReentryVehicle }", "Artillery Shells")]
        [InlineData("MODULE { name = BDModuleNuke }\nMODULE { name = ModuleMIRVBus }\nMODULE { name = MissileLauncher }", "Ballistic Missiles")]
        [InlineData("MODULE { name = BDModuleNuke }\nMODULE { name = MissileLauncher\nhomingType = AGMBallistic\nmissileType = Bomb }", "Bombs")]
        [InlineData("bdacategory = Bombs\nMODULE { name = BDModuleNuke }\nMODULE { name = MissileLauncher\nhomingType = agmballistic }", "Bombs")]
        [InlineData("bdacategory = bombs\nMODULE { name = BDModuleNuke }", "Warheads")]
        public void ClassificationTies(string cfg, string kind)
        {
            // The part is classified by the predicates alone, from a config parsed from the row,
            // including any top-level bdacategory.
            var ap = new AvailablePart { name = "tie", partConfig = ConfigNode.Parse(cfg) };
            Assert.Equal(new[] { kind }, Filter().subcategories.Where(c => c.filter(ap)).Select(c => c.name));
        }

        // Job 22: each module's part info matches its fields.
        [Fact]
        public void PartInfoMatchesTheFields()
        {
            Game.Start();
            string Info<T>(string part) where T : PartModule =>
                PartLoader.getPartInfoByName(part).partPrefab.FindModuleImplementing<T>().GetInfo();
            // Exact text is required where Equal is used, and substrings elsewhere.
            Assert.Equal("MIRV bus: 4 warheads\nFootprint radius: 3 km", Info<ModuleMIRVBus>("test.mirv"));
            Assert.Equal("Cloud style: tsar", Info<ModuleNukeCloudProfile>("test.styled"));
            Assert.Equal("One-press manual fire: \"Fire Nuclear Round\" button and action group.", Info<ModuleNukeGunTrigger>("test.gun"));
            Assert.Contains("Impact fuze: >12 m/s", Info<ModuleNukeFuze>("test.bomb"));
            Assert.Contains("Detonates if destroyed while armed", Info<ModuleNukeFuze>("test.bomb"));
            Assert.Contains("1 kt / 8 kt / 0.5 kt", Info<ModuleNukeYieldSelector>("test.yield"));
            Assert.Contains("Selected: 0.5 kt", Info<ModuleNukeYieldSelector>("test.yield"));
            Assert.Contains("Plasma sheath above 1500 m/s", Info<ModuleReentryVehicle>("test.rv"));
            Assert.Contains("Spin stabilised: 90 deg/s after release", Info<ModuleReentryVehicle>("test.rv"));
        }
    }
}
