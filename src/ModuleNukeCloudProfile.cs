using UnityEngine;

namespace BDNukes
{
    // Cloud style for a nuke part, set in .cfg as a MODULE block. All fields are
    // optional: omitted ones (-1) are decided by the auto-resolver from the burst
    // environment. style selects a named preset, auto leaves everything
    // resolver-driven, and explicit values always win over the preset.
    public class ModuleNukeCloudProfile : PartModule
    {
        // Named styles (case-insensitive): auto, desert, tropicalMegaton,
        // oceanic, tsar, highAltitude, tower
        [KSPField] public string style = "auto";
        [KSPField] public float dustiness = -1f; // 0 = clean yellow/orange cloud, 1 = brown dusty
        [KSPField] public float capAspect = -1f; // cap width / height; < 1 tall dome, > 1 flat disc
        [KSPField] public float capSpread = -1f; // how quickly the cap mushrooms outward
        [KSPField] public float stemWidth = -1f; // stem footprint at the ground
        [KSPField] public float stemCollars = -1f; // 0 = bare pipe from the ground, more = cooling flange rings
        [KSPField] public float skirtScale = -1f; // amount of base condensation skirt
        [KSPField] public float billowScale = -1f; // vertical build-up of the stacked billows (heat signature; normal 1)
        [KSPField] public float glowScale = -1f; // scales the internal self-illumination (the main "it glows" knob)
        [KSPField] public string tint = "";      // optional R,G,B dust override, e.g. "0.93, 0.33, 0.06"
        [KSPField] public bool ballisticCutoff = true;
        [KSPField] public float ballisticCutoffMargin = 1.05f;

        internal bool ballisticCutoffDone;

        internal NukeCloudProfile ToProfile()
        {
            NukeCloudProfile profile = new NukeCloudProfile
            {
                style = string.IsNullOrEmpty(style) ? "auto" : style.Trim(),
                dustiness = dustiness,
                capAspect = capAspect,
                capSpread = capSpread,
                stemWidth = stemWidth,
                stemCollars = stemCollars < 0f ? -1 : Mathf.RoundToInt(stemCollars),
                skirtScale = skirtScale,
                billowScale = billowScale,
                glowScale = glowScale
            };
            Color parsed;
            // An empty or malformed tint leaves hasTint false, and the resolved dust colour
            // stands.
            if (NukeCloudProfile.TryParseColor(tint, out parsed))
            {
                profile.hasTint = true;
                profile.tint = parsed;
            }
            // Latches the cfg values as explicit requests before any Resolve. Fields left at -1
            // stay resolver-driven.
            return profile.Latch();
        }

        internal static NukeCloudProfile FromPart(Part part)
        {
            // A null return is turned into a default profile by ResolveOrAuto.
            if (part == null) return null;
            ModuleNukeCloudProfile module = part.FindModuleImplementing<ModuleNukeCloudProfile>();
            if (module == null) return null;
            // A fresh profile on every call, so each burst resolves against its own environment.
            return module.ToProfile();
        }

        public override string GetInfo()
        {
            // Shows the raw style. An unrecognised name simply gets no preset when resolved.
            return "Cloud style: " + (string.IsNullOrEmpty(style) ? "auto" : style);
        }
    }
}
