using System.Collections;
using UnityEngine;

namespace BDNukes
{
    // Decoupler that ignores activation until, in the flight scene, its vessel has
    // been unpacked for a few physics frames, so a freshly loaded vessel doesn't
    // fire it early.
    public class ModuleNukeDecouple : ModuleDecouple
    {
        /// <summary>
        /// Never set outside flight, so OnActive is ignored there.
        /// </summary>
        private bool startupComplete;

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            if (HighLogic.LoadedSceneIsFlight)
                StartCoroutine(FinishStartup());
        }

        private IEnumerator FinishStartup()
        {
            // let the other modules settle, then wait for the vessel to be unpacked
            // and physics to be released
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            while (vessel != null && (vessel.packed || vessel.HoldPhysics)) yield return new WaitForFixedUpdate();
            startupComplete = true;
        }

        public override void OnActive()
        {
            // An activation during startup is dropped, not replayed later.
            if (!startupComplete) return; // activation waits for the startup above
            base.OnActive();
        }
    }
}
