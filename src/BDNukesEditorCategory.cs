using System;
using KSP.UI.Screens;
using RUI.Icons.Selectable;
using UnityEngine;

namespace BDNukes
{
    // Sorts nuke parts into custom editor filter subcategories by the explosive/delivery
    // module they carry: bombs, missiles, ballistic missiles, artillery shells and warheads.
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public partial class BDNukesEditorCategory : MonoBehaviour
    {
        private enum Kind { Bomb, Missile, Ballistic, Artillery, Warhead }

        private RUI.Icons.Selectable.Icon icon;

        /// <summary>
        /// Pairs with the onGUIEditorToolbarReady subscription, so the static game event stops
        /// calling back into a destroyed object.
        /// </summary>
        private void OnDestroy()
        {
            GameEvents.onGUIEditorToolbarReady.Remove(OnEditorToolbarReady);
        }

        private void AddSub(PartCategorizer.Category filter, string name, Func<AvailablePart, bool> include)
        {
            // The same string is passed as both name arguments, and include returns true for the
            // parts listed under this subcategory.
            PartCategorizer.AddCustomSubcategoryFilter(filter, name, name, icon, include);
        }

        private static bool IsNuke(AvailablePart ap)
        {
            // FindModule reads partConfig without checking it, so parts with no config are
            // rejected here first.
            if (ap == null || ap.partConfig == null) return false;
            // A bdnukes name prefix is enough on its own, even with no BDModuleNuke module.
            if (ap.name.StartsWith("bdnukes", StringComparison.OrdinalIgnoreCase)) return true;
            return FindModule(ap, "BDModuleNuke") != null;
        }

        // Module-first classification; bombs are recognised by their missileType or
        // by bdacategory.
        private static Kind Classify(AvailablePart ap)
        {
            // Order settles ties: a part with ModuleWeapon is artillery whatever else it carries,
            // and a reentry vehicle or MIRV bus is ballistic even if it has a MissileLauncher.
            if (FindModule(ap, "ModuleWeapon") != null) return Kind.Artillery;
            if (FindModule(ap, "ModuleReentryVehicle") != null || FindModule(ap, "ModuleMIRVBus") != null) return Kind.Ballistic;

            ConfigNode missileLauncher = FindModule(ap, "MissileLauncher");
            if (missileLauncher != null)
            {
                // Absent keys become empty strings. homingType and missileType compare
                // case-insensitively, bdacategory exactly.
                string homingType = (missileLauncher.GetValue("homingType") ?? "").ToLowerInvariant();
                string missileType = (missileLauncher.GetValue("missileType") ?? "").ToLowerInvariant();
                // Shahed-style: ballistic class, but bombs keep the Bombs tab.
                if (homingType == "agmballistic" && missileType != "bomb"
                    && ap.partConfig.GetValue("bdacategory") != "Bombs")
                    return Kind.Ballistic;
                if (missileType == "bomb" || ap.partConfig.GetValue("bdacategory") == "Bombs") return Kind.Bomb;
                return Kind.Missile; // any cruise/anti-ship/atgm warhead
            }

            // Module-less remainder: bare dropped-nuke parts (bdacategory = Bombs,
            // no missile launcher) and stand-alone warheads.
            if (ap.partConfig.GetValue("bdacategory") == "Bombs") return Kind.Bomb;
            return Kind.Warhead;
        }

        /// <summary>
        /// Returns the first MODULE node with that name, or null. ap.partConfig must be non-null.
        /// </summary>
        private static ConfigNode FindModule(AvailablePart ap, string moduleName)
        {
            foreach (ConfigNode node in ap.partConfig.GetNodes("MODULE"))
                if (node.GetValue("name") == moduleName) return node;
            return null;
        }

        // Filter tab colour: the mod's yellow
        private static readonly Color FilterColor = new Color(0.95f, 0.78f, 0.12f);

        // Generic icon, drawn in code (anti-aliased ring, hub and three blades):
        // just the symbol in plain white so Unity's tint keeps the outside/hover
        // contrast, with alpha carrying the coverage
        private static Texture2D MakeTrefoil(bool selected)
        {
            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            float brightness = selected ? 1f : 0.85f;
            for (int y = 0; y < size; ++y)
            {
                for (int x = 0; x < size; ++x)
                {
                    // Maps pixel centres to -1..1: x = 0 gives -0.984 and x = 63 gives 0.984.
                    float ux = (x + 0.5f) / size * 2f - 1f;
                    float uy = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(ux * ux + uy * uy);
                    // Each 120° sector is half blade, so the blades cover 60–120°, 180–240° and
                    // 300–360°. One blade points straight up.
                    float t = Mathf.Repeat(Mathf.Atan2(uy, ux) * Mathf.Rad2Deg - 90f + 30f, 120f);
                    bool blade = r > 0.30f && r < 0.92f && t < 60f;
                    bool hub = r < 0.20f;
                    // Coverage is 1 up to r = 0.90 and 0.6 at the blades' outer limit of r = 0.92.
                    // The hub and the inner blade edges get no ramp.
                    float coverage = Mathf.Clamp01((0.95f - r) * 20f); // 1px anti-aliased band at the edge
                    float alpha = (blade || hub) ? coverage : 0f;
                    pixels[y * size + x] = new Color(brightness, brightness, brightness, alpha);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }
    }
}
