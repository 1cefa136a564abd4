/*
 * Gives a part a one-press fire button and action group for its ModuleWeapon. Fire first checks
 * the vessel and the weapon's readiness. It then starts a coroutine that sets the weapon's
 * non-public agHoldFiring flag by reflection every frame, until the ammo count drops or
 * fireTimeout seconds pass, and reports the outcome in status and a screen message. While any such
 * coroutine runs, the static firingCount is above zero, and the Harmony prefix below reads it to
 * make BDArmory's mouse-over-GUI check return false.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

using HarmonyLib;
using UnityEngine;

using KSP.Localization;
using BDArmory.Control;
using BDArmory.Weapons;

namespace BDNukes {
    // One-press manual fire for a ModuleWeapon: drives the weapon's internal fire-hold flag
    // until one round has been fired or the timeout passes.
    public class ModuleNukeGunTrigger : PartModule {
        /// <summary>
        /// Copied onto both the event and the action names in OnStart, so the attribute text is
        /// only a fallback.
        /// </summary>
        [KSPField]
        public string fireLabel = "Fire Nuclear Round";
        /// <summary>
        /// Seconds of game time (Time.time) that FireOneRound keeps asserting the hold flag before
        /// giving up.
        /// </summary>
        [KSPField]
        public float fireTimeout = 3f;
        [KSPField(guiActive = true, guiName = "Launcher")]
        public string status = "Ready";

        // Number of launchers currently firing; read by the GUI patch below.
        internal static int firingCount = 0;

        ModuleWeapon weapon;
        /// <summary>
        /// Stays null if the loaded BDArmory has no such field; Fire then refuses to run.
        /// </summary>
        FieldInfo holdFiring; // ModuleWeapon.agHoldFiring
        /// <summary>
        /// Guards against starting a second coroutine while one is still running.
        /// </summary>
        bool firing;

        public override void OnStart(StartState state) {
            Events["FireEvent"].guiName = fireLabel;
            Actions["FireAction"].guiName = fireLabel;
            // Labels are renamed in every scene, but the weapon is looked up only in flight, so
            // outside flight weapon stays null and Fire returns at once.
            if (!HighLogic.LoadedSceneIsFlight) return;
            weapon = part.FindModuleImplementing<ModuleWeapon>();
            holdFiring = AccessTools.Field(typeof(ModuleWeapon), "agHoldFiring");
            if (weapon == null) {
                status = "No weapon";
            } else if (holdFiring == null) {
                status = "Unsupported BDArmory";
                Debug.LogWarning("[BDNukes]: ModuleNukeGunTrigger could not find ModuleWeapon.agHoldFiring; manual firing disabled.");
            }

        }

        void OnDisable() {
            // A disabled module stops its coroutine before it can release the counter and the
            // weapon's hold, so they are released here.
            if (firing) { firing = false; firingCount = Mathf.Max(0, firingCount - 1); if (weapon != null) holdFiring.SetValue(weapon, false); }
        }

        [KSPEvent(guiActive = true, guiActiveEditor = false, guiName = "Fire Nuclear Round")]
        public void FireEvent() { Fire(); }

        [KSPAction("Fire Nuclear Round")]
        public void FireAction(KSPActionParam param) {
            // Activate and Toggle presses fire; a Deactivate from the action group does nothing.
            if (param.type == KSPActionType.Activate || param.type == KSPActionType.Toggle) Fire();
        }

        void Fire() {
            if (firing || weapon == null || holdFiring == null) return;
            // Only the active vessel may fire; any other vessel just gets a prompt.
            if (!vessel.isActiveVessel) { Message("Switch to this vessel to fire the " + part.partInfo.title); return; }
            string why = NotReadyReason();
            if (why != null) { status = why; Message(part.partInfo.title + ": " + why); return; }
            StartCoroutine(FireOneRound());
        }

        string NotReadyReason() {
            if (weapon.ammoCount < 1) return "Out of rounds";
            if (weapon.isReloading) return "Reloading";
            // Seconds per round, with roundsPerMinute floored at 0.01 so zero cannot divide: 6 rpm
            // gives 10 s, and 0 rpm gives 6000 s.
            float rpcs = 60f / Mathf.Max(0.01f, weapon.roundsPerMinute);
            // Example at warp rate 1: 10 s per round with timeSinceFired 4 leaves 6, so the status
            // reads "Reloading (6 s)".
            float remaining = rpcs * TimeWarp.CurrentRate - weapon.timeSinceFired;
            if (remaining > 0f)
                return string.Format("Reloading ({0:0} s)", remaining);
            // Only high (on-rails) warp above 1x blocks firing; physics warp is allowed.
            if (TimeWarp.WarpMode == TimeWarp.Modes.HIGH && TimeWarp.CurrentRate > 1f)
                return "Not during time warp";
            return null;
        }

        IEnumerator FireOneRound() {
            firing = true; firingCount++;
            // Ammo snapshot; a count below it later means a round has left the barrel.
            double before = weapon.ammoCount;
            try {
                // If enabling throws, the catch undoes firing and the counter before rethrowing,
                // so the GUI patch is not left active.
                if (weapon.weaponState != ModuleWeapon.WeaponStates.Enabled) weapon.EnableWeapon(false);
                status = "Firing";
            } catch { firing = false; firingCount = Mathf.Max(0, firingCount - 1); throw; }

            float deadline = Time.time + fireTimeout;
            // Stops on the deadline, on the weapon being destroyed (Unity null), or on the first
            // drop in ammo.
            while (Time.time < deadline && weapon != null && weapon.ammoCount >= before) {
                // Re-set every frame until the round has been fired.
                holdFiring.SetValue(weapon, true);
                yield return null;
            }
            // The hold is always released after the loop so the weapon does not keep firing.
            if (weapon != null) holdFiring.SetValue(weapon, false);
            firing = false; firingCount = Mathf.Max(0, firingCount - 1);
            if (weapon == null) yield break;
            if (weapon.ammoCount < before) { status = "Fired"; yield break; }
            // Diagnosis order: the weapon's own-vessel check first, then the same readiness
            // reasons as before firing, else a generic failure.
            string why = weapon.pointingAtSelf
                ? "Barrel blocked by own vessel"
                : NotReadyReason() ?? "Did not fire";
            status = why;
            Message(part.partInfo.title + ": " + why);
        }

        void Message(string text) {
            ScreenMessages.PostScreenMessage(text, 3f, ScreenMessageStyle.UPPER_CENTER);
        }

        public override string GetInfo() {
            return "One-press manual fire: \"" + fireLabel + "\" button and action group.";
        }
    }

    // While a launcher is firing, report the mouse as not over any GUI so the shot is not
    // suppressed.
    [HarmonyPatch(typeof(BDArmory.Utils.GUIUtils), nameof(BDArmory.Utils.GUIUtils.CheckMouseIsOnGui))]
    internal static class Patch_GUIUtils_CheckMouseIsOnGui {
        /// <summary>
        /// Returning true lets the original check run; returning false skips it and hands back the
        /// forced false result.
        /// </summary>
        static bool Prefix(ref bool __result) {
            if (ModuleNukeGunTrigger.firingCount <= 0) return true;
            __result = false;
            return false;
        }
    }
}
