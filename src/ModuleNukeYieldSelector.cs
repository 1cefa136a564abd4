using System;
using System.Globalization;
using System.Text;
using BDArmory.Weapons.Missiles;
using UnityEngine;

namespace BDNukes
{
    // Part specific yield selection for stock nuclear warheads.
    //
    // Put `MODULE { name = ModuleNukeYieldSelector ... }` after the part's BDModuleNuke module.
    //
    // `yields` lists the selectable yields in kilotons CSV
    //
    // The player picks an index into that list (default = the last, see `defaultIndex`)
    // for every warhead.
    // Yield scales BDModuleNuke.yield linearly (TNT equivalent)
    // Thermal radius scales as  yield^(1/3)
    //
    // Once a flight missile has been fired the selection is locked.
    public class ModuleNukeYieldSelector : PartModule
    {
        [KSPField]
        public string yields = "1";

        // Index into `yields` used when none has been chosen. Default = last.
        [KSPField]
        public int defaultIndex = -1;

        // Thermal radius (m) of a warhead at its maximum yield.
        [KSPField]
        public float thermalRadiusAtMax = 2400f;

        /// <summary>
        /// Saved with the craft. Out-of-range values, including -1, are replaced by the default on
        /// start.
        /// </summary>
        [KSPField(isPersistant = true)]
        public int yieldIndex = -1;

        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Yield"),
         UI_ChooseOption(scene = UI_Scene.All, affectSymCounterparts = UI_Scene.All)]
        public string selectedYield = "";

        [KSPField(guiActive = false, guiActiveEditor = false, guiName = "Yield")]
        public string yieldReadout = "";

        private float[] values = new float[0];
        private string[] labels = new string[0];
        private PartModule nuke;
        /// <summary>
        /// -2 never equals a valid index, so the first Apply always writes to the nuke.
        /// </summary>
        private int appliedIndex = -2;

        // Once the vessel has been staged/fired in flight the displayed yield must not change.
        private Vessel startVessel;
        private MissileBase missile;
        private bool locked;

        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            ParseYields();
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            ParseYields();

            if (values.Length == 0) {
                // Nothing to choose between; hide the selector and leave the part alone.
                Fields["selectedYield"].guiActive = Fields["selectedYield"].guiActiveEditor = false;
                Debug.LogWarning("[BDNukes]: " + part.partInfo?.title +
                    " has ModuleNukeYieldSelector with no valid yields ('" + yields + "').");
                return;
            }

            if (yieldIndex < 0 || yieldIndex >= values.Length)
                yieldIndex = DefaultIndex();

            selectedYield = labels[yieldIndex];

            foreach (UI_Control ctrl in new UI_Control[] { Fields["selectedYield"].uiControlEditor, Fields["selectedYield"].uiControlFlight }) {
                var options = ctrl as UI_ChooseOption;
                if (options == null)
                    continue;
                options.options = labels;    // internal values = labels, so the parsed Fields()["selectedYield"] value is the text KSP displays
                options.display = labels;
                (options as UI_Control).onFieldChanged = OnYieldChanged;
                (options as UI_Control).onSymmetryFieldChanged = OnYieldChanged;
            }

            if (HighLogic.LoadedSceneIsFlight) {
                // The vessel at start. Once the part reports a different vessel, it has separated.
                startVessel = vessel;
                missile = part.FindModuleImplementing<MissileBase>();
            }

            Apply();
        }

        // Parse the comma separated list of yields (kt), dropping anything unparseable or <= 0.
        private void ParseYields()
        {
            var parsed = new System.Collections.Generic.List<float>();
            // Spaces also separate, so "1, 5 10" yields three values. A null list counts as empty.
            foreach (string token in (yields ?? "").Split(new char[] { ',', ' ', '\t', ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                // Invariant culture keeps "0.5" parsing the same under any system locale.
                if (float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out float kt) && kt > 0)
                    parsed.Add(kt);
            }
            values = parsed.ToArray();
            labels = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
                labels[i] = FormatYield(values[i]);
        }

        private int DefaultIndex()
        {
            // Example: for three yields, -1 or 5 falls back to index 2.
            return (defaultIndex >= 0 && defaultIndex < values.Length) ? defaultIndex : values.Length - 1;
        }

        // kt under 1 Mt, Mt at and above
        public static string FormatYield(float kt)
        {
            // 1500 kt gives "1.5 Mt" and 0.25 kt gives "0.25 kt".
            return kt >= 1000f ?
                (kt / 1000f).ToString("0.##", CultureInfo.InvariantCulture) + " Mt" :
                kt.ToString("0.###", CultureInfo.InvariantCulture) + " kt";
        }

        private void OnYieldChanged(BaseField field, object oldValue)
        {
            SyncFromLabel();
        }

        private void SyncFromLabel()
        {
            // After locking, neither the player nor symmetry counterparts can change the yield.
            if (locked)
                return;
            // Equal labels (e.g. 1000.001 and 1000.002 both show "1 Mt") resolve to the first
            // match. An unknown label keeps the old index, and Apply restores the text.
            int index = Array.IndexOf(labels, selectedYield);
            if (index >= 0)
                yieldIndex = index;
            Apply();
        }

        private void Apply()
        {
            if (values.Length == 0)
                return;
            if (yieldIndex < 0 || yieldIndex >= values.Length)
                yieldIndex = DefaultIndex();
            selectedYield = labels[yieldIndex];
            yieldReadout = labels[yieldIndex];
            // Skips rewriting the nuke when the applied yield is unchanged.
            if (appliedIndex == yieldIndex && nuke != null)
                return;

            if (nuke == null) {
                // The BDModuleNuke that should precede this module in the part config.
                foreach (PartModule pm in part.Modules) {
                    if (pm != null && pm.moduleName == "BDModuleNuke") {
                        nuke = pm;
                        break;
                    }
                }
            }
            if (nuke == null) {
                Debug.LogWarning("[BDNukes]: " + part.partInfo?.title + " has ModuleNukeYieldSelector but no BDModuleNuke.");
                return;
            }

            float chosen = values[yieldIndex];
            // The list need not be sorted, so the largest is searched for. Every parsed value is >
            // 0, so max is never zero here.
            float max = 0f;
            foreach (float v in values)
                max = Mathf.Max(max, v);
            // Scales by the cube root of the fraction of the largest yield. For yields "1,8" and
            // 2400 m at max, choosing 1 kt gives 2400 * (1/8)^(1/3) = 1200 m.
            float radius = thermalRadiusAtMax * Mathf.Pow(chosen / max, 1f / 3f);

            SetField(nuke, "yield", chosen);
            SetField(nuke, "thermalRadius", radius);
            SetField(nuke, "fluence", chosen);

            appliedIndex = yieldIndex;
        }

        private static void SetField(PartModule pm, string name, float value)
        {
            if (!pm.Fields.SetValue(name, value))
                Debug.LogWarning("[BDNukes]: Could not set " + pm.moduleName + "." + name);
        }

        public void Update()
        {
            if (values.Length == 0)
                return;

            if (HighLogic.LoadedSceneIsFlight && !locked && vessel != null) {
                // Staging/decoupling hands flight back to another vessel, and FireMissile()
                // flips HasFired. Either one locks the yield in for that vessel.
                if ((startVessel != null && vessel != startVessel) || (missile != null && missile.HasFired)) {
                    locked = true;
                    // Swaps the chooser for a read-only readout of the same label.
                    Fields["selectedYield"].guiActive = false;
                    Fields["yieldReadout"].guiActive = true;
                }
            }

            // Polls as well as the callbacks and re-applies whenever the shown label or the
            // applied index lags behind yieldIndex. Labels is non-empty here, so the clamp range
            // is valid.
            if (!locked && (selectedYield != labels[Mathf.Clamp(yieldIndex, 0, labels.Length - 1)] || appliedIndex != yieldIndex))
                SyncFromLabel();
        }

        public override string GetInfo()
        {
            // Parsed again so the info reflects the current yields string. It shows the default,
            // not a saved choice.
            ParseYields();
            if (values.Length == 0)
                return "";
            var sb = new StringBuilder();
            sb.AppendLine("Selectable yield");
            sb.AppendLine(string.Join(" / ", labels));
            sb.AppendLine("Selected: " + labels[DefaultIndex()] + " (change in the editor or before launch)");
            return sb.ToString();
        }
    }
}
