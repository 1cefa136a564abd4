using System;
using BDArmory.Weapons.Missiles;
using HarmonyLib;
using UnityEngine;

namespace BDNukes
{
    // Optional motor cutoff for missiles carrying a cloud profile: while the motor burns, the coasting
    // arc is predicted, and once it would carry the missile as far as the target the motor is cut so
    // the rest of the flight is ballistic.
    [HarmonyPatch(typeof(MissileLauncher), "AGMBallisticGuidance")]
    internal static class Patch_MissileLauncher_AGMBallisticGuidance
    {
        /// <summary>
        /// Runs every fixed update, so only the first failure is logged. Exceptions are swallowed
        /// so that the missile guidance keeps running.
        /// </summary>
        static bool loggedError = false;

        /// <summary>
        /// As a postfix this runs after BDArmory's guidance, so the throttle it sets here overrides
        /// the guidance's throttle.
        /// </summary>
        static void Postfix(MissileLauncher __instance)
        {
            try { NukeBallisticCutoff.Apply(__instance); }
            catch (Exception e)
            {
                if (!loggedError)
                {
                    loggedError = true;
                    Debug.LogError("[BDNukes]: Ballistic cutoff failed: " + e);
                }
            }
        }
    }

    internal static class NukeBallisticCutoff
    {
        internal enum Outcome { Short, Impact, Beyond } // no usable arc, comes down through the target radius, never comes back down to it

        internal static void Apply(MissileLauncher ml)
        {
            Part part = ml.part;
            if (part == null) return;
            ModuleNukeCloudProfile profile = part.FindModuleImplementing<ModuleNukeCloudProfile>();
            if (profile == null || !profile.ballisticCutoff) return;
            // The patch re-runs every fixed update. Once the profile says it is done, just latch the throttle off.
            if (profile.ballisticCutoffDone) { ml.Throttle = 0f; return; }
            if (ml.thrust <= 0f && ml.cruiseThrust <= 0f) return;
            // Only while the motor is in boost or cruise.
            MissileBase.MissileStates state = ml.MissileState;
            if (state != MissileBase.MissileStates.Boost && state != MissileBase.MissileStates.Cruise) return;
            if (!ml.TargetAcquired) return;
            Vessel vessel = ml.vessel;
            if (vessel == null || vessel.packed || vessel.mainBody == null) return;
            CelestialBody body = vessel.mainBody;
            Vector3 targetPos = ml.TargetPosition;
            // A zero target position is treated as no target.
            if (targetPos == Vector3.zero) return;

            // The conic is about the body centre, so position and target are body centred.
            // obt_velocity is the orbital frame velocity the conic needs.
            Vector3d r = vessel.CoMD - body.position;
            Vector3d v = vessel.obt_velocity;
            Vector3d toTarget = (Vector3d)targetPos - body.position;
            // The target's distance from the centre is used as the impact sphere radius.
            double rImpact = toTarget.magnitude;
            if (rImpact < 1.0) return;

            // ----- Conic prediction: where does the current orbit hit the ground, and how long is the flight from here -----
            double sweep, tof;
            Outcome outcome = Predict(r, v, body.gravParameter, rImpact, out sweep, out tof);
            // With no usable arc the motor keeps burning.
            if (outcome == Outcome.Short) return;

            double downRange = 0.0, overflight = 0.0;
            if (outcome == Outcome.Impact)
            {
                // The body spins under the conic arc, so the geometry is in the target's frame:
                // bring the target in by the sidereal rotation over the time of flight before comparing.
                Vector3d targetNow = RotateWithBody(body, toTarget, tof);
                // Only horizontal components are compared, so climbing or diving does not count as
                // heading towards or away from the target.
                Vector3d vh = r.normalized;
                Vector3d vTanNow = v - vh * Vector3d.Dot(v, vh);
                Vector3d dTan = targetNow - vh * Vector3d.Dot(targetNow, vh);
                if (Vector3d.Dot(vTanNow, dTan) <= 0.0) return; // not heading towards the target

                // Angular distance to the target and the angular sweep of the arc to its impact point.
                downRange = Math.Acos(Math.Max(-1.0, Math.Min(1.0, Vector3d.Dot(vh, targetNow.normalized)))); // radians
                overflight = sweep;
                // The margin is floored at 0.5. For example, a downrange of 0.05 rad with margin
                // 0.9 cuts once the sweep reaches 0.045 rad. On a 600 km target radius that is 27
                // km.
                if (overflight < downRange * Math.Max(0.5f, profile.ballisticCutoffMargin)) return; // still short of the target
            }

            // Beyond also cuts at once, because the arc no longer comes down to the target radius.
            profile.ballisticCutoffDone = true;
            ml.Throttle = 0f;
            // Radians times rImpact gives arc length on the target sphere, printed in km.
            Debug.Log("[BDNukes]: " + ml.shortName + ": " + (outcome == Outcome.Impact
                ? "motor cut, ballistic range " + (overflight * rImpact * 0.001).ToString("0.0") + " km for a target " + (downRange * rImpact * 0.001).ToString("0.0") + " km downrange (flight time " + tof.ToString("0") + " s)."
                : "motor cut, trajectory no longer comes back down to the target."));
        }

        // Coasting conic from the current position and velocity, intersected with the impact radius.
        // Only the crossing on the way down counts. Returns the angular sweep (radians) from the current
        // true anomaly to that crossing and the time of flight (s) on an impact outcome.
        internal static Outcome Predict(Vector3d r, Vector3d v, double mu, double rImpact, out double sweep, out double tof)
        {
            sweep = tof = 0.0;
            double rMag = r.magnitude;
            if (rMag < 1.0 || mu <= 0.0) return Outcome.Short;
            double v2 = v.sqrMagnitude;
            double rv = Vector3d.Dot(r, v);
            // |r x v|^2 by Lagrange's identity.
            double h2 = rMag * rMag * v2 - rv * rv;
            if (h2 < 1e-6) return Outcome.Short;            // straight up, no arc to come down
            double p = h2 / mu;
            // Eccentricity vector, pointing at periapsis.
            Vector3d eVec = ((v2 - mu / rMag) * r - rv * v) / mu;
            double e = eVec.magnitude;
            if (e < 1e-9) return rMag > rImpact ? Outcome.Beyond : Outcome.Short; // circular, never comes in
            // Solves r = p / (1 + e cos nu) for cos nu at r = rImpact.
            double ct = (p / rImpact - 1.0) / e;
            if (ct >= 1.0) return Outcome.Beyond;           // does not reach the radius
            if (ct <= -1.0) return Outcome.Short;           // radius above the apoapsis
            if (e >= 1.0 && rv >= 0.0) return Outcome.Beyond; // hyperbola already past periapsis, escaping
            // 2 pi minus acos lies in (pi, 2 pi), the descending crossing.
            double lo = 2.0 * Math.PI - Math.Acos(ct);      // true anomaly at the way down
            double trueAnomaly = Math.Acos(Math.Max(-1.0, Math.Min(1.0, Vector3d.Dot(eVec, r) / (e * rMag))));
            if (rv < 0.0) trueAnomaly = 2.0 * Math.PI - trueAnomaly; // descending half of the orbit
            // A true anomaly past the crossing means the missile is already below the radius on
            // the way down.
            if (trueAnomaly > lo) return Outcome.Short;     // crossing already behind
            sweep = lo - trueAnomaly;
            if (e < 1.0)
            {
                double a = p / (1.0 - e * e);
                double n = Math.Sqrt(mu / (a * a * a));
                // Time of flight is the mean anomaly difference divided by the mean motion.
                tof = (MeanAnomalyElliptic(lo, e) - MeanAnomalyElliptic(trueAnomaly, e)) / n;
            }
            else
            {
                double a = p / (e * e - 1.0);
                double n = Math.Sqrt(mu / (a * a * a));
                // Shifting by 2 pi moves the descending anomaly into (-pi, 0), the incoming branch
                // where the hyperbolic formula applies.
                tof = (MeanAnomalyHyperbolic(lo - 2.0 * Math.PI, e) - MeanAnomalyHyperbolic(trueAnomaly - 2.0 * Math.PI, e)) / n;
            }
            if (double.IsNaN(tof) || tof < 0.0) tof = 0.0;
            return Outcome.Impact;
        }

        private static double MeanAnomalyElliptic(double nu, double e)
        {
            // sin(nu/2) >= 0 for nu in [0, 2 pi), so E lies in [0, 2 pi] and M grows steadily
            // through apoapsis. The difference taken above is then non-negative.
            double E = 2.0 * Math.Atan2(Math.Sqrt(1.0 - e) * Math.Sin(nu / 2.0), Math.Sqrt(1.0 + e) * Math.Cos(nu / 2.0));
            return E - e * Math.Sin(E);
        }

        private static double MeanAnomalyHyperbolic(double nu, double e)
        {
            double w = Math.Sqrt((e - 1.0) / (e + 1.0)) * Math.Tan(nu / 2.0);
            // Clamped so the log stays finite near the asymptotes. hh is the hyperbolic anomaly, 2
            // atanh(w).
            w = Math.Max(-0.999999999, Math.Min(0.999999999, w));
            double hh = Math.Log((1.0 + w) / (1.0 - w));
            return e * Math.Sinh(hh) - hh;
        }

        // Rotates a body centred vector about the body's polar axis by the body's rotation over the
        // given number of seconds, so the prediction is compared against where the target will be.
        private static Vector3d RotateWithBody(CelestialBody body, Vector3d rel, double seconds)
        {
            if (!body.rotates || body.rotationPeriod <= 0.0 || seconds <= 0.0) return rel;
            // Polar axis from the surface point at latitude 90.
            Vector3 polar = ((Vector3)(body.GetWorldSurfacePosition(90.0, 0.0, 0.0) - body.position)).normalized;
            // Degrees turned during the flight. For example, a 21600 s period and a 300 s flight
            // give 5 degrees.
            float angle = (float)(360.0 * (seconds / body.rotationPeriod) % 360.0);
            // The rotation sense is checked against the body's surface velocity rather than assumed.
            Vector3 surfaceVel = (Vector3)body.getRFrmVel(body.position + rel);
            // Displacement from a positive 1 degree turn, compared with the surface velocity to
            // get the sign.
            Vector3 spun = Quaternion.AngleAxis(1f, polar) * (Vector3)rel - (Vector3)rel;
            if (Vector3.Dot(spun, surfaceVel) < 0f) angle = -angle;
            return (Vector3d)(Quaternion.AngleAxis(angle, polar) * (Vector3)rel);
        }
    }
}
