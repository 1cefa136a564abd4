/*
 * Checks the mechanical effects of a burst: blast timing and suction in air and in near-vacuum,
 * EMP damage less shielding, and the ballistic motor cutoff with its conic prediction. Blast
 * detonates a burst with a 5000 m radius and runs until its NukeFX deactivates, after which the
 * test reads the recorded Executed hit events. Settings such as vacuumPhysics are changed in place
 * between blasts, so the order of steps inside a test matters.
 */
using System.Linq;
using BDArmory.Damage;
using BDArmory.FX;
using BDArmory.Weapons.Missiles;
using StandIn;
using UnityEngine;
using Xunit;

namespace BDNukes.Tests
{
    public class BlastPhysicsTests
    {
        static NukeFX Blast(double alt)
        {
            Game.Explode(Game.At(0, 0, alt), blastRadius: 5000f);
            // Filtering on activeSelf picks the live effect; finished ones stay in the scene
            // deactivated.
            NukeFX fx = Host.FindAll<NukeFX>().Single(f => f.gameObject.activeSelf);
            // Runs up to 20 s in 0.1 s frames and stops once the effect deactivates, so Executed
            // then holds every hit.
            Host.Run(20f, 0.1f, () => !fx.gameObject.activeSelf);
            return fx;
        }

        // Job 8: in thin air debris flies straight at vacuumDebrisSpeed and the suction is skipped.
        [Fact]
        public void VacuumBurstsSendDebrisStraightAndSkipTheSuction()
        {
            Game.Flight();
            Vessel high = Game.Spawn("test.probe", 0, 0.01, 90000);
            // A probe held near the ground gives the later low burst something to hit.
            Game.Spawn("test.probe", 0, 0.01, 100).HoldPhysics = true;
            NukeFX fx = Blast(90000);
            NukeHitEvent hit = fx.Executed.First(e => e.Distance < 2000f);
            // 4000 m/s is the vacuum debris speed, so a hit at 1000 m lands after 0.25 s.
            Assert.Equal(hit.Distance / 4000f, hit.TimeToImpact, 4);
            Assert.DoesNotContain(fx.Executed, e => e.IsNegativePressure);
            // The 0.5 t probe keeps the whole push, 1000 × 20 kt / distance, with no pull after it.
            Vector3 away = (high.transform.position - Game.At(0, 0, 90000)).normalized;
            // For example, a hit at 1000 m gives 1000 × 20 / 1000 = 20, and over 0.5 t that is 40
            // m/s along the outward line.
            Assert.Equal(20000f / hit.Distance / 0.5f, Vector3.Dot(high.velocity, away), 1);

            fx = Blast(100);
            hit = fx.Executed.First(e => e.Distance < 2000f && !e.IsNegativePressure);
            // At 100 m the shock moves at 343 m/s, so a hit at 1000 m takes about 2.92 s, and the
            // suction events appear.
            Assert.Equal(hit.Distance / 343f, hit.TimeToImpact, 4);
            Assert.Contains(fx.Executed, e => e.IsNegativePressure);

            // With vacuumPhysics off the high burst acts like an air burst: suction returns and no
            // near hit keeps the 4000 m/s timing.
            NukeSettings.Current.vacuumPhysics = false;
            fx = Blast(90000);
            Assert.Contains(fx.Executed, e => e.IsNegativePressure && e.Distance < 2000f);
            Assert.DoesNotContain(fx.Executed, e => e.Distance < 2000f && e.TimeToImpact == e.Distance / 4000f);
        }

        // Job 9: vessels in the EMP radius take radius / distance × 100 less the armour on the ray,
        // soft beyond the thermal radius.
        [Fact]
        public void EmpDamagesVesselsLessTheirShielding()
        {
            Game.Flight();
            Vessel shielded = Game.Spawn("test.pod", 0, 0, 100);
            shielded.AddPart("test.armour", shielded.rootPart, new Vector3(0f, 3f, 0f));
            Vessel bare = Game.Spawn("test.probe", 0.1, 0, 100);
            Vector3 burst = Game.At(0, 0, 400);
            Part bomb = Game.Spawn("test.bomb", 0, 0, 400).rootPart;
            PartModule nuke = bomb.Modules.First(m => m.moduleName == "BDModuleNuke");
            // The fields are set by name on the module. Latitude 0.1 on a 600 km body is about
            // 1047 m from the burst, so the bare probe lies outside the 500 m thermal radius while
            // the pod, about 300 m below, lies inside it.
            nuke.Fields.SetValue("isEMP", true);
            nuke.Fields.SetValue("thermalRadius", 500f);
            Game.Detonate(bomb);
            Host.Step(0.1f);
            // For 20 kt the EMP radius is about 4472 m, so the pod about 300 m below takes roughly
            // 4472 / 300 × 100 ≈ 1491, less 50 for the armour plate on the ray.
            float radius = 1000f * Mathf.Sqrt(20f);
            ModuleDrainEC near = shielded.rootPart.FindModuleImplementing<ModuleDrainEC>();
            ModuleDrainEC far = bare.rootPart.FindModuleImplementing<ModuleDrainEC>();
            Assert.Equal(radius / Vector3.Distance(burst, shielded.CoM) * 100f - 50f, near.incomingDamage, 1);
            // softEMP is false inside the thermal radius and true beyond it.
            Assert.False(near.softEMP);
            Assert.Equal(radius / Vector3.Distance(burst, bare.CoM) * 100f, far.incomingDamage, 1);
            Assert.True(far.softEMP);
        }

        /// <summary>
        /// Mounts a test missile pitched 45° up on a carrier, sets the cutoff flag and fires at a
        /// point 20 km downrange, which is 20000 / 600000 rad turned into degrees of latitude.
        /// </summary>
        static MissileLauncher Launch(bool cutoff)
        {
            Vessel launcher = Game.Spawn("test.carrier");
            Part part = launcher.AddPart("test.missile", launcher.rootPart, new Vector3(0f, 3f, 0f));
            part.transform.localRotation = Quaternion.Euler(-45f, 0f, 0f);
            part.FindModuleImplementing<ModuleNukeCloudProfile>().ballisticCutoff = cutoff;
            Host.Step();
            var missile = part.FindModuleImplementing<MissileLauncher>();
            missile.TargetAcquired = true;
            missile.TargetPosition = Game.At(20000.0 / 600000.0 * 180.0 / System.Math.PI, 0, 100);
            missile.FireMissile();
            return missile;
        }

        // Job 10: a ballistic missile with a cloud profile cuts its motor once the coasting arc reaches
        // the target, and keeps it cut; without the cutoff it burns on.
        [Fact]
        public void BallisticMissileCutsItsMotorWhenTheArcReachesTheTarget()
        {
            Game.Flight();
            MissileLauncher missile = Launch(true);
            float cutAt = -1f, start = Time.time;
            // The callback records the first time the throttle reads zero and always returns
            // false, so the full 9.5 s runs.
            Host.Run(9.5f, 0.02f, () => { if (cutAt < 0f && missile.Throttle == 0f) cutAt = Time.time - start; return false; });
            Assert.InRange(cutAt, 1f, 9.5f);
            // Cutting the motor leaves the missile in Boost with its throttle held at zero.
            Assert.Equal(MissileBase.MissileStates.Boost, missile.MissileState);
            Assert.Equal(0f, missile.Throttle);
            Assert.Contains(Host.Log, l => l.Contains("TBM: motor cut, ballistic range"));
            Vessel v = missile.vessel;
            Host.Run(120f, 0.1f, () => v.Landed);
            Assert.True(v.Landed);
            // The coasting arc must come down within 3 km of the aim point.
            Assert.InRange(Vector3.Distance(v.CoM, missile.TargetPosition), 0f, 3000f);

            MissileLauncher free = Launch(false);
            // Without the cutoff the run would stop early only if the throttle dropped, and the
            // assert requires that it never did.
            Host.Run(9.5f, 0.02f, () => free.Throttle == 0f);
            Assert.Equal(1f, free.Throttle);
        }

        // The coasting conic's outcomes: no arc, an impact (elliptic or hyperbolic), or never back down.
        [Fact]
        public void BallisticPredictionOutcomes()
        {
            // Predict puts the vessel on the x axis with velocity in the xy plane, so vx is radial
            // and vy tangential, around a body of radius R.
            const double mu = 3.5316e12, R = 600000;
            NukeBallisticCutoff.Outcome Predict(double rx, double vx, double vy, double rImpact, out double tof)
                => NukeBallisticCutoff.Predict(new Vector3d(rx, 0, 0), new Vector3d(vx, vy, 0), mu, rImpact, out _, out tof);
            // sqrt(mu / 700000) is about 2246 m/s; neither this nor 1.1 times it ever falls back
            // to R.
            double circular = System.Math.Sqrt(mu / (R + 100000));

            Assert.Equal(NukeBallisticCutoff.Outcome.Short, Predict(R + 1000, 300, 0, R, out _));            // straight up
            Assert.Equal(NukeBallisticCutoff.Outcome.Impact, Predict(R + 1000, 300, 400, R, out double tof));
            Assert.True(tof > 0);
            Assert.Equal(NukeBallisticCutoff.Outcome.Beyond, Predict(R + 100000, 0, circular, R, out _));   // circular
            Assert.Equal(NukeBallisticCutoff.Outcome.Beyond, Predict(R + 100000, 0, circular * 1.1, R, out _)); // periapsis above
            Assert.Equal(NukeBallisticCutoff.Outcome.Short, Predict(R + 1000, 100, 100, R + 200000, out _)); // radius above apoapsis
            // Escape speed at 601 km is about 3428 m/s, and |(5000, 10000)| ≈ 11180 m/s is well
            // above it while moving outward.
            Assert.Equal(NukeBallisticCutoff.Outcome.Beyond, Predict(R + 1000, 5000, 10000, R, out _));     // escaping hyperbola
            // At 1100 km escape speed is about 2534 m/s; the 8246 m/s speed is hyperbolic, but the
            // −8000 radial part points inward, so it strikes R.
            Assert.Equal(NukeBallisticCutoff.Outcome.Impact, Predict(R + 500000, -8000, 2000, R, out tof)); // incoming hyperbola
            Assert.True(tof > 0);
        }
    }
}
