/*
 * Covers the visual side of a detonation: the cinematic object and the particle layers its regime
 * builds, the flash, camera shake and shared sound, part cloud styles, MIRV release, the stock
 * model's visibility, texture scale and cloud-profile resolution. Most tests start a flight,
 * detonate through Game.Explode or Game.Detonate, step the host, and then look up objects by name
 * such as BDNukes_Detonation or read private fields through Game.Private.
 */
using System.Collections.Generic;
using System.Linq;
using BDArmory.FX;
using StandIn;
using UnityEngine;
using Xunit;

namespace BDNukes.Tests
{
    public class CinematicTests
    {
        /// <summary>
        /// Includes inactive children, so layers that exist but are switched off are still found by
        /// name.
        /// </summary>
        static List<ParticleSystem> Layers(GameObject go) => go.GetComponentsInChildren<ParticleSystem>(true).ToList();

        /// <summary>
        /// Counts particles that could be seen, those with nonzero alpha and size, after copying
        /// them into a buffer sized to particleCount.
        /// </summary>
        static int VisibleParticles(ParticleSystem ps)
        {
            var buf = new ParticleSystem.Particle[ps.particleCount];
            ps.GetParticles(buf);
            return buf.Count(p => p.startColor.a > 0 && p.startSize > 0f);
        }

        // Job 2: a detonation makes a cinematic that animates, blanks the stock visuals and goes away.
        [Fact]
        public void DetonationAnimatesACinematicThatBlanksTheStockVisualsAndExpires()
        {
            Game.Flight();
            NukeSettings s = NukeSettings.Current;
            s.cloudRiseTime = 5f;
            s.cloudLifetime = 20f;
            Game.Explode(Game.At(0, 0, 400));
            // The NukeFX records which stock visuals it blanked, here the model and the sound.
            Assert.Equal(new[] { "model", "sound" }, Host.FindAll<NukeFX>().Single().StockVisuals);
            GameObject go = Host.Find("BDNukes_Detonation");
            Host.Run(0.1f);
            Light light = go.transform.Find("NukeLight").GetComponent<Light>();
            float early = light.intensity;
            Assert.True(early > 1f);
            Assert.All(Layers(go), l => Assert.True(l.GetComponent<ParticleSystemRenderer>().enabled, l.name));
            Assert.True(Layers(go).Sum(VisibleParticles) > 100);
            Host.Run(10f, 0.25f);
            // By about 10 s the light must fall below half of its 0.1 s value.
            Assert.True(light.intensity < early * 0.5f);
            Host.Run(15f, 0.5f);
            // After about 25 s, past the 20 s cloudLifetime, the object is gone.
            Assert.Null(Host.Find("BDNukes_Detonation"));

            // With the mod disabled, a detonation creates no cinematic object.
            s.enabled = false;
            Game.Explode(Game.At(0, 0, 400));
            Assert.Null(Host.Find("BDNukes_Detonation"));
        }

        // The regime decides which layers are built.
        [Theory]
        [InlineData(0.0, 2000.0, "CapSmoke", "DustSkirt")]           // air burst
        [InlineData(0.0, 100.0, "DustSkirt", "HighAltitudeFireball")] // surface burst
        [InlineData(0.0, 30000.0, "HighAltitudeFireball", "CapSmoke")] // high altitude
        [InlineData(0.0, 90000.0, "DebrisShell", "CapSmoke")]         // vacuum
        [InlineData(20.0, -50.0, "WaterColumn", "CapSmoke")]          // under water
        [InlineData(20.0, 10.0, "RingWaves", "WaterColumn")]          // water surface
        public void RegimeBuildsItsLayers(double lon, double alt, string built, string absent)
        {
            Game.Flight();
            // Longitude 20 is over water; altitude picks the air, surface, high-altitude or vacuum
            // regime.
            Game.Explode(Game.At(0, lon, alt));
            var names = Layers(Host.Find("BDNukes_Detonation")).Select(l => l.name).ToList();
            Assert.Contains(built, names);
            Assert.DoesNotContain(absent, names);
        }

        /// <summary>
        /// The rotation angle in degrees is 2·atan2(|xyz|, |w|): identity gives 0, and taking |w|
        /// keeps the result between 0 and 180.
        /// </summary>
        static float Angle(Quaternion q) => 2f * Mathf.Atan2(Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z), Mathf.Abs(q.w)) * Mathf.Rad2Deg;

        // Job 3: the flash is drawn, the camera shakes and is restored, and two bursts share one sound.
        [Fact]
        public void NearbyBurstsFlashShakeAndShareOneBlastSound()
        {
            Game.Flight();
            Transform cam = FlightCamera.fetch.transform;
            // The camera sits about 105 m north of and 290 m below the two bursts, which are about
            // 21 m apart.
            cam.position = Game.At(0, 0.01, 110);
            Game.Explode(Game.At(0, 0, 400));
            Game.Explode(Game.At(0, 0.002, 400));
            Host.Step();
            Assert.Contains(Host.Drawn, c => c.Kind == "Texture" && ((Color)c.Value).a > 0.1f);
            float shake = 0f;
            // The callback keeps the largest angle seen and never returns true, so all 4 s run.
            Host.Run(4f, 0.05f, () => (shake = Mathf.Max(shake, Angle(cam.localRotation))) < 0f);
            Assert.True(shake > 0.5f);
            // Two bursts close in space and time must play the crack only once across every audio
            // source.
            int cracks = Host.FindAll<AudioSource>().Sum(a => a.played.Count(c => c == NukeAssets.Crack));
            Assert.Equal(1, cracks);
            Host.Run(20f, 0.25f);
            // After 20 s more the shake is over and the camera's rotation is back to identity.
            Assert.True(Angle(cam.localRotation) < 0.01f);
        }

        // Job 4: the part's style and explicit values win over the resolver; auto takes the biome's dust.
        [Fact]
        public void PartCloudStyleDecidesTheCloud()
        {
            // Flying over the Desert biome lets the auto style pick up desert dust.
            Game.Flight("Desert");
            NukeCloudProfile Burst(string style)
            {
                Part p = Game.Spawn("test.styled").rootPart;
                p.FindModuleImplementing<ModuleNukeCloudProfile>().style = style;
                Game.Detonate(p);
                // Reads the private profile of the last NukeCinematic found, the one this
                // detonation made.
                return Game.Private<NukeCloudProfile>(Host.FindAll<NukeCinematic>().Last(), "prof");
            }
            NukeCloudProfile tsar = Burst("tsar"), desert = Burst("desert"), auto = Burst("auto");
            Assert.Equal(0.65f, tsar.capAspect);
            Assert.Equal(1.1f, desert.capAspect);
            Assert.Equal(2f, tsar.capSpread);
            Assert.NotEqual(tsar.dustTint, desert.dustTint);
            Assert.Equal(desert.dustTint, auto.dustTint);
            Assert.Equal("Desert", auto.biome);
        }

        // Job 5: a MIRV bus releases its other warheads around the primary, staggered, without cascade.
        [Fact]
        public void MirvBusReleasesStaggeredWarheadsWithinTheSpread()
        {
            Game.Flight();
            Game.Detonate(Game.Spawn("test.mirv", alt: 600).rootPart);
            var bursts = Host.FindAll<NukeCinematic>();
            // Four cinematics, the primary among them, matching the "4 warheads" in the bus's part
            // info.
            Assert.Equal(4, bursts.Count);
            Vector3 primary = Game.At(0, 0, 600);
            Assert.All(Host.FindAll<NukeFX>(), fx => Assert.True(Vector3.Distance(fx.Position, primary) <= 3000f * 1.01f));
            var delays = bursts.Select(b => Game.Private<float>(b, "delay")).OrderBy(d => d).ToList();
            // The primary fires with no delay, and each later warhead follows the one before by
            // 0.25 to 0.75 s.
            Assert.Equal(0f, delays[0]);
            Assert.True(delays.Zip(delays.Skip(1), (a, b) => b - a).All(step => step >= 0.25f && step <= 0.75f));

            NukeSettings.Current.mirvBus = false;
            Game.Detonate(Game.Spawn("test.mirv", alt: 600).rootPart);
            // With mirvBus off the part makes just one burst, added to the four still present:
            // five in all.
            Assert.Equal(5, Host.FindAll<NukeCinematic>().Count);
        }

        // Job 21: BDArmory's stock model is hidden under the cinematic and shown again without it.
        [Fact]
        public void StockModelHiddenOnlyUnderTheCinematic()
        {
            Game.Flight();
            Game.Explode(Game.At(0, 0, 400));
            NukeFX fx = Host.FindAll<NukeFX>().Single();
            Renderer stock = fx.transform.Find("StockModel").GetComponent<Renderer>();
            Assert.False(stock.enabled);
            Host.Run(0.1f);
            // After 0.1 s the effect deactivates but stays in the scene.
            Assert.False(fx.gameObject.activeSelf);
            NukeSettings.Current.enabled = false;
            Game.Explode(Game.At(0, 0, 400));
            // The next burst reuses the same NukeFX, and with the cinematic off its stock renderer
            // is enabled again.
            Assert.Same(fx, Host.FindAll<NukeFX>().Single());
            Assert.True(stock.enabled);
        }

        // A texture-scale change reaches the next detonation without Save.
        [Fact]
        public void NextDetonationUsesTheCurrentTextureScale()
        {
            Game.Flight();
            Game.Explode(Game.At(0, 0, 400));
            int before = NukeAssets.Smoke.mainTexture.width;
            NukeSettings s = NukeSettings.Current;
            // Validate and ApplyQuality are called without Save, yet the next detonation must use
            // the new scale: 512 halves to 256 at 0.5.
            s.BeginCustom().textureScale = 0.5f;
            s.Validate();
            s.ApplyQuality();
            Game.Explode(Game.At(0, 0, 400));
            Assert.Equal(512, before);
            Assert.Equal(256, NukeAssets.Smoke.mainTexture.width);
        }

        // The cloud profile resolves resolver, then preset, then explicit values and tint, then clamps.
        [Fact]
        public void CloudProfileResolutionOrder()
        {
            Game.Flight();
            // A 20 kt burst 100 m over the test body with a ground factor of 1.
            var env = new NukeCloudEnv { body = Game.Body, alt = 100, W = 20, groundFactor = 1f };
            // Each profile is latched before it is resolved.
            NukeCloudProfile Resolve(NukeCloudProfile p) { p.Latch(); p.Resolve(env); return p; }

            var auto = Resolve(new NukeCloudProfile());
            Assert.Equal(0.65f * 1f, auto.dustiness, 3);                          // grassland resolver
            var preset = Resolve(new NukeCloudProfile { style = "Oceanic" });
            Assert.Equal(0f, preset.dustiness);                                    // preset over resolver
            var explicitValue = Resolve(new NukeCloudProfile { style = "oceanic", dustiness = 0.4f, capAspect = 3f });
            Assert.Equal(0.4f, explicitValue.dustiness);                           // explicit over preset
            Assert.Equal(1.8f, explicitValue.capAspect);                           // clamps bind explicit values
            // The parsed tint ends up clamped, so 1.4 becomes 1 in the resolved colour.
            Assert.True(NukeCloudProfile.TryParseColor("0.9, 1.4, 0.1", out Color tint));
            var tinted = Resolve(new NukeCloudProfile { style = "desert", hasTint = true, tint = tint });
            Assert.Equal(new Color(0.9f, 1f, 0.1f), tinted.dustTint);              // tint over preset colour
            // Two components are not enough for a colour.
            Assert.False(NukeCloudProfile.TryParseColor("0.9, 0.1", out _));
            // Over ocean, the resolver alone marks the cloud as water.
            env.overOcean = true;
            Assert.True(Resolve(new NukeCloudProfile()).water);
        }
    }
}
