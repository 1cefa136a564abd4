using System;
using KSP.UI.Screens;
using RUI.Icons.Selectable;
using UnityEngine;

namespace BDNukes
{
    // Adds the BDNukes filter to the editor's part list once its toolbar is ready, with one
    // subcategory per kind of nuke part.
    public partial class BDNukesEditorCategory
    {
        // Indexed by Kind.
        private static readonly string[] SubcategoryNames = { "Bombs", "Missiles", "Ballistic Missiles", "Artillery Shells", "Warheads" };

        private void Start()
        {
            // The toolbar comes up later, when the editor opens, so this outlives the main menu.
            DontDestroyOnLoad(gameObject);
            GameEvents.onGUIEditorToolbarReady.Add(OnEditorToolbarReady);
        }

        private void OnEditorToolbarReady()
        {
            if (icon == null) icon = new Icon("BDNukes", MakeTrefoil(false), MakeTrefoil(true));
            PartCategorizer.Category filter = PartCategorizer.AddCustomFilter("BDNukes", "BDNukes", icon, FilterColor);
            foreach (Kind kind in Enum.GetValues(typeof(Kind)))
                AddSub(filter, SubcategoryNames[(int)kind], ap => IsNuke(ap) && Classify(ap) == kind);
        }
    }
}
