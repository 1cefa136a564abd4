/*
 * Drives ModuleNukeFuze through its triggers by flying bombs in the host and treating any
 * NukeCinematic as proof of a detonation. Carried builds a crewed carrier with a bomb hung 3 m
 * under its root, and force_activate releases the bomb, after which its vessel's height is
 * tracked. Each case in the trigger test restarts with Game.Flight so that earlier bursts are not
 * counted.
 */
using StandIn;
using UnityEngine;
using Xunit;

namespace BDNukes.Tests
{
    public class FuzeTests
    {
        /// <summary>
        /// Any cinematic counts, so this check is valid only from a fresh flight.
        /// </summary>
        static bool Burst => Host.FindAll<NukeCinematic>().Count > 0;

        /// <summary>A carrier at an altitude above the 100 m land with a test bomb under it.</summary>
        static (Vessel carrier, Part bomb) Carried(double alt)
        {
            Vessel carrier = Game.Spawn("test.carrier", alt: alt);
            carrier.rootPart.protoModuleCrew.Add(new ProtoCrewMember("Pilot Kerman"));
            return (carrier, carrier.AddPart("test.bomb", carrier.rootPart, new Vector3(0f, -3f, 0f)));
        }

        // Job 14: a released bomb airbursts at its height once armed; never while still on the carrier,
        // though an escort flies within its proximity range.
        [Fact]
        public void ReleasedBombAirburstsAtItsHeightButNotOnTheCarrier()
        {
            Game.Flight();
            var (carrier, bomb) = Carried(2200);
            // The escort, 0.03° or about 314 m away, is inside the 500 m proximity range yet must
            // not set off the attached bomb.
            Game.Spawn("test.pod", 0.03, 0, 2200, "Escort").HoldPhysics = true;
            var fuze = bomb.FindModuleImplementing<ModuleNukeFuze>();
            fuze.airburstAltitude = 1500f;
            fuze.detonationRange = 500f;
            // Each frame forces a 60 m/s descent and returns false, so the full 14 s runs: 2200 −
            // 840 = 1360 m, about 1260 m above the land and below the 1500 m airburst height.
            Host.Run(14f, 0.1f, () => { carrier.velocity = -(Vector3)carrier.upAxis * 60f; return false; });
            Assert.True(carrier.altitude - 100 < 1400);
            Assert.False(Burst);
            bomb.force_activate();
            float released = Time.time;
            double height = 0;
            Vessel bombVessel = bomb.vessel;
            // Height above terrain is taken every frame until the burst, so it keeps the last
            // value before detonation.
            Host.Run(10f, 0.02f, () => { if (!Burst) height = bombVessel.altitude - bombVessel.terrainAltitude; return Burst; });
            Assert.True(Burst);
            Assert.InRange(Time.time - released, 1f, 1.2f);
            Assert.InRange(height, 1000, 1500);
        }

        // The fuze's other triggers: impact above impactFuzeSpeed, laydown after touchdown,
        // destruction while armed, nothing before arming, and a dud by fuseFailureRate.
        [Fact]
        public void FuzeTriggerPathsAndDud()
        {
            Game.Flight();
            // Spawned 1 m above the 100 m land, the bomb settles without bursting.
            Game.Spawn("test.bomb", alt: 101);
            Host.Run(2f, 0.02f);
            Assert.False(Burst);
            Part early = Game.Spawn("test.bomb", 0.05, 0, 400).rootPart;
            Host.Step();
            // A 30 m/s hit is above the 12 m/s impact threshold; the first hit comes before arming
            // and does nothing, and the one after 1.1 s more detonates.
            var hit = new Collision(null, new Vector3(0f, 30f, 0f));
            Host.Collide(early.gameObject, hit);
            Assert.False(Burst);
            Host.Run(1.1f);
            Host.Collide(early.gameObject, hit);
            Assert.True(Burst);

            Game.Flight();
            // Falling about 300 m to the land, the bomb strikes fast enough for the impact fuze.
            var fast = Game.Spawn("test.bomb", alt: 400).rootPart.FindModuleImplementing<ModuleNukeFuze>();
            Host.Run(12f, 0.02f, () => Burst);
            Assert.True(Burst);
            Assert.True(fast.hasDetonated);

            Game.Flight();
            var (carrier, bomb) = Carried(108);
            var fuze = bomb.FindModuleImplementing<ModuleNukeFuze>();
            fuze.laydownDelay = 3f;
            Host.Run(0.1f);
            bomb.force_activate();
            carrier.packed = true;
            Host.Run(2.5f, 0.02f);
            Assert.True(bomb.vessel.Landed);
            // After touchdown, laydownStatus counts down; at 2.5 s the 3 s delay has not yet run
            // out.
            Assert.StartsWith("Detonation in", fuze.laydownStatus);
            Assert.False(Burst);
            Host.Run(3f, 0.02f, () => Burst);
            Assert.True(Burst);

            Game.Flight();
            Part shot = Game.Spawn("test.bomb", alt: 100).rootPart;
            Host.Run(0.1f);
            // Destroying a bomb that has armed for 0.1 s detonates it.
            shot.explode();
            Assert.True(Burst);

            Game.Flight();
            Part dud = Game.Spawn("test.bomb", alt: 100).rootPart;
            var dudFuze = dud.FindModuleImplementing<ModuleNukeFuze>();
            // A failure rate of 1 turns the destruction into a dud and sets fuseFailed.
            dudFuze.fuseFailureRate = 1f;
            Host.Run(0.1f);
            dud.explode();
            Assert.False(Burst);
            Assert.True(dudFuze.fuseFailed);
        }
    }
}
