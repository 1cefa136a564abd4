using KSP.UI.Screens;
using UnityEngine;

namespace BDNukes
{
	/// <summary>
	/// The window's launcher button and drawing: the button toggles the window, which is drawn
	/// while shown and the UI is not hidden, locking the game's controls under the pointer.
	/// </summary>
	internal partial class NukeSettingsWindow
	{
		private void Start()
		{
			GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
			GameEvents.onGUIApplicationLauncherUnreadifying.Add(RemoveButton);
			GameEvents.onHideUI.Add(OnHideUI);
			GameEvents.onShowUI.Add(OnShowUI);
			windowId = GetHashCode();
			// The launcher may have come up before this addon started.
			if (ApplicationLauncher.Ready)
			{
				AddButton();
			}
		}

		private void AddButton()
		{
			// One button per flight scene, however often the launcher reports ready.
			if (button != null || ApplicationLauncher.Instance == null) return;
			if (icon == null)
			{
				icon = NukeAssets.MakeTrefoilIcon(38, Color.white);
			}
			button = ApplicationLauncher.Instance.AddModApplication(ShowWindow, HideWindow, null, null, null, null,
				ApplicationLauncher.AppScenes.FLIGHT, icon);
		}

		private void OnGUI()
		{
			if (show && !uiHidden)
			{
				rect = GUILayout.Window(windowId, rect, DrawWindow, "BDNukes");
				SetLock(rect.Contains(Event.current.mousePosition));
			}
			else
			{
				SetLock(false);
			}
		}
	}
}
