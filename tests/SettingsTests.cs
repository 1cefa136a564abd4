/*
 * Tests how NukeSettings builds its values: the shipped BDNUKES_SETTINGS node from GameDatabase,
 * then the user file at NukeSettings.UserFile, then clamping, then the quality preset. It also
 * drives the settings window through Host's record of drawn controls. Game.Flight deletes the user
 * file and reloads the settings, so each test starts from the shipped values only.
 */
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using StandIn;
using UnityEngine;
using Xunit;

namespace BDNukes.Tests
{
    public class SettingsTests
    {
        static void UserFile(string body)
        {
            // Writes a complete BDNUKES_SETTINGS node and replaces any earlier file. The folder is
            // created first in case it is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(NukeSettings.UserFile));
            File.WriteAllText(NukeSettings.UserFile, "BDNUKES_SETTINGS\n{\n" + body + "\n}\n");
        }

        // Job 11: the shipped layer is read, then PluginData over it, then validated, then the preset applied.
        [Fact]
        public void SettingsReadShippedThenUserLayerThenValidate()
        {
            Game.Flight();
            ConfigNode shipped = GameDatabase.Instance.GetConfigNodes("BDNUKES_SETTINGS")[0];
            // The shipped node is shared game-database state. The finally block takes the added
            // values out again even when an assert fails.
            try
            {
                shipped.AddValue("windSpeed", "12");
                shipped.AddValue("falloutDoseRate", "300");
                NukeSettings.Reload();
                Assert.Equal(12f, NukeSettings.Current.windSpeed);
                // In the result, falloutDoseRate 300 survives because the user file leaves it out,
                // and the Low preset overrides the user's particleDensity of 3 with 0.35. The
                // sizeScale of -1 is clamped to 0.05, and sicknessDose 2 is lowered to the lethal
                // dose of 0.5.
                UserFile("windSpeed = 20\nquality = low\nparticleDensity = 3\nsizeScale = -1\nlethalDose = 0.5\nsicknessDose = 2");
                NukeSettings.Reload();
                NukeSettings s = NukeSettings.Current;
                Assert.Equal(20f, s.windSpeed);
                Assert.Equal(300f, s.falloutDoseRate);
                Assert.Equal(NukeQuality.Low, s.quality);
                Assert.Equal(0.35f, s.particleDensity);
                Assert.Equal(0.05f, s.sizeScale);
                Assert.Equal(0.5f, s.sicknessDose);
            }
            finally
            {
                shipped.RemoveValue("windSpeed");
                shipped.RemoveValue("falloutDoseRate");
            }
        }

        // Validate's clamps and order, Custom values, and an unknown quality name.
        [Fact]
        public void ValidateAndQualityPresets()
        {
            Game.Flight();
            // An unknown quality name falls back to High. A cloudLifetime of 100, shorter than the
            // 120 s rise, becomes 130. A vacuumLookDensity of 0.02 is lowered to the 0.01
            // high-altitude density. The custom values end up as 2 and 500, while the active High
            // preset keeps textureScale at 1.
            UserFile("quality = nonsense\ncloudRiseTime = 120\ncloudLifetime = 100\nhighAltitudeDensity = 0.01\nvacuumLookDensity = 0.02\ntextureScale = 1.6\nmaxParticles = 100");
            NukeSettings.Reload();
            NukeSettings s = NukeSettings.Current;
            Assert.Equal(NukeQuality.High, s.quality);
            Assert.Equal(130f, s.cloudLifetime);
            Assert.Equal(0.01f, s.vacuumLookDensity);
            Assert.Equal(2f, s.custom.textureScale);
            Assert.Equal(500, s.custom.maxParticles);
            Assert.Equal(1f, s.textureScale);
            UserFile("quality = Custom\ntextureScale = 1.3\nlingeringFires = false");
            NukeSettings.Reload();
            Assert.Equal(1f, NukeSettings.Current.textureScale);
            Assert.False(NukeSettings.Current.lingeringFires);
            Assert.Equal(20000, NukeQualityValues.Preset(NukeQuality.Ultra).maxParticles);
            // Calling BeginCustom twice hands back the same object.
            NukeQualityValues custom = NukeSettings.Current.BeginCustom();
            Assert.Same(custom, NukeSettings.Current.BeginCustom());
        }

        // Job 12: the launcher button opens the window, whose controls edit, save, revert and close.
        [Fact]
        public void SettingsWindowEditsSavesRevertsAndLocksUnderThePointer()
        {
            Game.Flight();
            Vessel v = Game.Spawn("test.pod");
            v.rootPart.protoModuleCrew.Add(new ProtoCrewMember("Val Kerman"));
            FlightGlobals.SetActiveVessel(v);
            Host.Step();
            ApplicationLauncher launcher = ApplicationLauncher.Instance;
            GameEvents.onGUIApplicationLauncherReady.Fire();
            ApplicationLauncherButton button = launcher.buttons.Single();
            Assert.NotNull(button.texture);
            Host.Step();
            Assert.DoesNotContain(Host.Drawn, c => c.Kind == "Window");
            button.SetTrue();
            // The pointer inside the window adds the BDNukesSettingsWindow input lock. Moving it
            // to (10, 10), outside the window, removes every lock.
            Event.current.mousePosition = new Vector2(450f, 400f);
            Host.Step();
            Assert.Contains(Host.Drawn, c => c.Kind == "Window" && c.Text == "BDNukes");
            Assert.Contains(Host.Drawn, c => c.Kind == "Label" && c.Text == "  Val Kerman: 0 mSv (ok)");
            Assert.True(InputLockManager.lockStack.ContainsKey("BDNukesSettingsWindow"));
            Event.current.mousePosition = new Vector2(10f, 10f);
            Host.Step();
            Assert.Empty(InputLockManager.lockStack);

            Host.Pick("Low");
            Host.Step();
            NukeSettings s = NukeSettings.Current;
            Assert.Equal(NukeQuality.Low, s.quality);
            Assert.Equal(0.35f, s.particleDensity);
            // Editing any control after picking Low switches quality to Custom. The Low preset's
            // particleDensity of 0.35 is kept.
            Host.SetToggle(" Lingering fires", true);
            Host.Slide("Size scale", 2f);
            Host.SetToggle(" Cinematic effect enabled", false);
            Host.Step();
            Assert.Equal(NukeQuality.Custom, s.quality);
            Assert.True(s.lingeringFires);
            Assert.Equal(0.35f, s.particleDensity);
            Assert.Equal(2f, s.sizeScale);
            Assert.False(s.enabled);
            Host.Click("Save");
            Host.Step();
            Assert.True(File.Exists(NukeSettings.UserFile));
            NukeSettings.Reload();
            Assert.Equal(NukeQuality.Custom, NukeSettings.Current.quality);
            Assert.Equal(2f, NukeSettings.Current.sizeScale);
            Assert.False(NukeSettings.Current.enabled);

            // Revert brings back the saved 2 and discards the unsaved 1.5.
            Host.Slide("Size scale", 1.5f);
            Host.Step();
            Assert.Equal(1.5f, NukeSettings.Current.sizeScale);
            Host.Click("Revert");
            Host.Step();
            Assert.Equal(2f, NukeSettings.Current.sizeScale);

            // Hiding the UI stops the window from drawing. After Close, the window is gone and the
            // launcher button is off.
            GameEvents.onHideUI.Fire();
            Host.Step();
            Assert.DoesNotContain(Host.Drawn, c => c.Kind == "Window");
            GameEvents.onShowUI.Fire();
            Host.Click("Close");
            Host.Step();
            Host.Step();
            Assert.DoesNotContain(Host.Drawn, c => c.Kind == "Window");
            Assert.False(button.on);

            button.SetTrue();
            // A pointer over the reopened window holds a lock, and loading another scene must
            // clear both that lock and the launcher button.
            Event.current.mousePosition = new Vector2(300f, 95f);
            Host.Step();
            Assert.NotEmpty(InputLockManager.lockStack);
            HighLogic.LoadScene(GameScenes.SPACECENTER);
            Assert.Empty(launcher.buttons);
            Assert.Empty(InputLockManager.lockStack);
        }
    }
}
