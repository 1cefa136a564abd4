/*
 * Draws the in-flight settings window and edits NukeSettings.Current in place on every GUI pass: a
 * quality toolbar, the quality knobs, the effect and fallout controls, and a dosimeter. A change
 * to any quality knob goes through BeginCustom, then Validate and ApplyQuality, so the flat knobs
 * match the selected quality. The other controls write straight into the settings and are clamped
 * by Validate in the same frame. OnDestroy unhooks the launcher and UI events, removes the button,
 * releases the input lock and frees the icon.
 */
using BDArmory.FX;
using KSP.UI.Screens;
using UnityEngine;

namespace BDNukes
{
	/// <summary>
	/// The in-flight settings window: an application-launcher button that opens a window
	/// for the graphics <b>quality preset</b>, effect switches and sliders, the fallout
	/// settings, and a dosimeter readout for the active vessel's crew.  Changes apply to
	/// the next detonation.
	/// </summary>
	[KSPAddon(KSPAddon.Startup.Flight, false)]
	internal partial class NukeSettingsWindow : MonoBehaviour
	{
		/// <summary>
		/// The control lock is registered under this key, so SetLock(false) removes only this
		/// window's lock.
		/// </summary>
		private const string LockId = "BDNukesSettingsWindow";
		private ApplicationLauncherButton button;
		private Texture2D icon;
		private bool show;
		private bool uiHidden;
		private bool locked;
		private Vector2 scroll;
		private string status = "";
		private float statusUntil;
		private int windowId;
		/// <summary>
		/// Static, so the window's position carries over to the next flight scene. The 10 px height
		/// is only a starting size; a layout window grows to fit its contents.
		/// </summary>
		private static Rect rect = new Rect(260f, 90f, 340f, 10f);
		/// <summary>
		/// The toolbar index is cast straight to NukeQuality and back, so this order must match the
		/// enum's values.
		/// </summary>
		private static readonly string[] Qualities = { "Low", "Medium", "High", "Ultra", "Custom" };

		private void OnDestroy()
		{
			GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
			GameEvents.onGUIApplicationLauncherUnreadifying.Remove(RemoveButton);
			GameEvents.onHideUI.Remove(OnHideUI);
			GameEvents.onShowUI.Remove(OnShowUI);
			RemoveButton(GameScenes.FLIGHT);
			SetLock(false);
			if (icon != null)
			{
				Destroy(icon);
			}
		}

		private void OnHideUI() { uiHidden = true; }
		private void OnShowUI() { uiHidden = false; }

		private void RemoveButton(GameScenes scene)
		{
			if (button != null && ApplicationLauncher.Instance != null)
			{
				ApplicationLauncher.Instance.RemoveModApplication(button);
			}
			button = null;
		}

		private void SetLock(bool on)
		{
			// Returns early when the state is unchanged, so repeated calls neither set the lock
			// twice nor remove a lock that isn't held.
			if (on == locked) return;
			locked = on;
			if (on)
			{
				InputLockManager.SetControlLock((ControlTypes)900719925474097919L, LockId);
			}
			else
			{
				InputLockManager.RemoveControlLock(LockId);
			}
		}

		private void DrawWindow(int id)
		{
			var s = NukeSettings.Current;
			// The height is the smaller of 560 px and 70% of the screen; on a 720 px screen that
			// is 504.
			scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(Mathf.Min(560f, Screen.height * 0.7f)));

			// Quality presets.
			GUILayout.Label("Graphics quality");
			int qIdx = GUILayout.Toolbar((int)s.quality, Qualities);
			// Clicking a preset replaces every quality knob at once through ApplyQuality. Clicking
			// Custom brings back the stored custom bag.
			if (qIdx != (int)s.quality)
			{
				s.quality = (NukeQuality)qIdx;
				s.ApplyQuality();
			}

			// The knobs the selected preset controls: editing one switches to Custom
			// (which starts from the preset you had, so nothing jumps).
			var q = s.QualityValues;
			// The widgets read from the resolved values but never write to them; every change goes
			// through BeginCustom below.
			bool capDetail = Toggle("Cap detail billows", q.capDetail);
			bool stemCollars = Toggle("Stem collars", q.stemCollars);
			bool condensationRings = Toggle("Condensation rings", q.condensationRings);
			bool wilsonCloud = Toggle("Wilson cloud", q.wilsonCloud);
			bool artificialAurora = Toggle("Artificial aurora", q.artificialAurora);
			bool falloutCloud = Toggle("Fallout plume", q.falloutCloud);
			bool lightning = Toggle("Lightning in big clouds", q.lightning);
			bool scorchMarks = Toggle("Scorched ground", q.scorchMarks);
			bool lingeringFires = Toggle("Lingering fires", q.lingeringFires);
			bool lightShadows = Toggle("Light shadows (slow)", q.lightShadows);
			float density = Slider("Particle density", q.particleDensity, 0.1f, 4f, "0.00");
			float texScale = Slider("Texture scale (0.5 / 1 / 2)", q.textureScale, 0.5f, 2f, "0.0");
			float lodStrength = Slider("Burst LOD strength", q.lodStrength, 0f, 1.5f, "0.00");
			float maxParticles = Slider("Max particles per burst", q.maxParticles, 500f, 30000f, "0");

			// An untouched slider keeps the exact stored count, while a moved one snaps to
			// hundreds, so 4321 becomes 4300.
			int maxP = maxParticles == q.maxParticles ? q.maxParticles
				: Mathf.RoundToInt(maxParticles / 100f) * 100;

			// A difference means the user moved one widget. All widget values are then copied, but
			// the untouched ones equal the preset's, so only the moved knob changes.
			if (capDetail != q.capDetail || stemCollars != q.stemCollars
				|| condensationRings != q.condensationRings || wilsonCloud != q.wilsonCloud
				|| artificialAurora != q.artificialAurora || falloutCloud != q.falloutCloud
				|| lightning != q.lightning || scorchMarks != q.scorchMarks
				|| lingeringFires != q.lingeringFires || lightShadows != q.lightShadows
				|| !Mathf.Approximately(density, q.particleDensity)
				|| !Mathf.Approximately(texScale, q.textureScale)
				|| !Mathf.Approximately(lodStrength, q.lodStrength) || maxP != q.maxParticles)
			{
				var c = s.BeginCustom();
				c.capDetail = capDetail;
				c.stemCollars = stemCollars;
				c.condensationRings = condensationRings;
				c.wilsonCloud = wilsonCloud;
				c.artificialAurora = artificialAurora;
				c.falloutCloud = falloutCloud;
				c.lightning = lightning;
				c.scorchMarks = scorchMarks;
				c.lingeringFires = lingeringFires;
				c.lightShadows = lightShadows;
				c.particleDensity = density;
				c.textureScale = texScale;
				c.lodStrength = lodStrength;
				c.maxParticles = maxP;
				// Validate snaps the texture scale at once, so a drag to 1.3 lands on 1 for the
				// next frame. ApplyQuality then pushes the bag into the flat knobs.
				s.Validate();
				s.ApplyQuality();
			}

			GUILayout.Space(6f);
			GUILayout.Label("Effect");
			// These controls write straight into the settings, outside the quality bag, so they
			// never switch quality to Custom.
			s.enabled = Toggle("Cinematic effect enabled", s.enabled);
			s.replaceStockVisuals = Toggle("Hide BDArmory's stock nuke visuals", s.replaceStockVisuals);
			s.magneticStreamers = Toggle("Magnetic field streamers", s.magneticStreamers);
			s.burstLOD = Toggle("Burst LOD (many detonations)", s.burstLOD);
			s.groundAfterglow = Toggle("Ground afterglow", s.groundAfterglow);
			s.sizeScale = Slider("Size scale", s.sizeScale, 0.25f, 3f, "0.00");
			s.cloudHeightScale = Slider("Cloud height scale", s.cloudHeightScale, 0.2f, 2f, "0.00");
			s.cloudRiseTime = Slider("Cloud rise time (s)", s.cloudRiseTime, 10f, 600f, "0");
			s.cloudLifetime = Slider("Cloud lifetime (s)", s.cloudLifetime, 30f, 1800f, "0");
			s.windSpeed = Slider("Wind speed (m/s)", s.windSpeed, 0f, 40f, "0.0");
			s.scorchLifetime = Slider("Scorch lifetime (s)", s.scorchLifetime, 60f, 7200f, "0");
			s.fireDuration = Slider("Fire duration (s)", s.fireDuration, 10f, 900f, "0");
			s.screenFlash = Slider("Screen flash", s.screenFlash, 0f, 1f, "0.00");
			s.cameraShake = Slider("Camera shake", s.cameraShake, 0f, 2f, "0.00");
			s.volume = Slider("Volume", s.volume, 0f, 2f, "0.00");
			GUILayout.Space(6f);
			GUILayout.Label("Fallout radiation");
			s.falloutRadiation = Toggle("Radiation hazard (kills kerbals)", s.falloutRadiation);
			s.geigerCounter = Toggle("Geiger counter sound", s.geigerCounter);
			s.falloutDuration = Slider("Fallout duration (s, 20 kt)", s.falloutDuration, 60f, 3600f, "0");
			// Runs every frame, so dependent limits apply live: with the rise time at 600 s, the
			// lifetime can't go below 610 s.
			s.Validate();

			DrawDosimeter(s);

			GUILayout.EndScrollView();
			GUILayout.BeginHorizontal();
			if (GUILayout.Button("Save"))
			{
				bool ok = s.Save();
				NukeAssets.RebuildTextures();
				Status(ok ? "Saved to PluginData/Settings.cfg" : "Save failed (see the log)");
			}

			if (GUILayout.Button("Revert"))
			{
				// Replaces Current with a fresh load, so unsaved edits are dropped and the next
				// frame draws the values from the files.
				NukeSettings.Reload();
				NukeAssets.RebuildTextures();
				Status("Reloaded from file");
			}

			if (GUILayout.Button("Close"))
			{
				show = false;
				if (button != null) button.SetFalse(false);
			}

			GUILayout.EndHorizontal();
			// The status message shows for 4 s after Status is called, then the default hint
			// returns.
			if (Time.realtimeSinceStartup < statusUntil)
			{
				GUILayout.Label(status);
			}
			else
			{
				GUILayout.Label("Changes apply to new detonations.");
			}
			// Called last, so the whole window works as a drag handle while the controls above
			// still receive their clicks.
			GUI.DragWindow();
		}

		private void DrawDosimeter(NukeSettings s)
		{
			var field = NukeRadiation.Instance;
			// Reads 0 when there is no radiation field. With the hazard switched off, "off" is
			// shown instead of a rate.
			float rate = field != null ? field.ActiveRate : 0f;
			GUILayout.Label("Dosimeter: " + (s.falloutRadiation ? NukeRadiation.FormatRate(rate) : "off")
				+ (NukeFallout.Active.Count > 0
					? $"  ({NukeFallout.Active.Count} fallout field{(NukeFallout.Active.Count == 1 ? "" : "s")})"
					: ""));
			var vessel = FlightGlobals.ActiveVessel;
			// With no active vessel, the method returns before both the crew list and the
			// threshold line.
			if (vessel == null) return;
			var crew = vessel.GetVesselCrew();
			for (int i = 0; i < crew.Count; i++)
			{
				float dose = NukeRadiation.DoseOf(crew[i]);
				// Lethal is checked first. With thresholds of 1 and 6 Sv, a dose of 2 reads
				// radiation sickness and a dose of 6 reads lethal.
				string state = dose >= s.lethalDose ? "lethal" : dose >= s.sicknessDose ? "radiation sickness" : "ok";
				GUILayout.Label($"  {crew[i].displayName}: {NukeRadiation.FormatDose(dose)} ({state})");
			}

			GUILayout.Label($"  Sickness at {s.sicknessDose:0.#} Sv, death at {s.lethalDose:0.#} Sv");
		}

		private void Status(string msg)
		{
			status = msg;
			statusUntil = Time.realtimeSinceStartup + 4f;
		}

		private static bool Toggle(string label, bool value)
		{
			return GUILayout.Toggle(value, " " + label);
		}

		private static float Slider(string label, float value, float min, float max, string fmt)
		{
			GUILayout.BeginHorizontal();
			GUILayout.Label(label, GUILayout.Width(190f));
			GUILayout.Label(value.ToString(fmt), GUILayout.Width(60f));
			GUILayout.EndHorizontal();
			// The widget is drawn with a clamped copy, but if it doesn't move the original value
			// is returned. So a stored value outside the slider's range, such as 45000 particles
			// on a 30000-max slider, stays until the user drags it.
			float clamped = Mathf.Clamp(value, min, max);
			float next = GUILayout.HorizontalSlider(clamped, min, max);
			return next != clamped ? next : value;
		}

		private void ShowWindow()
		{
			show = true;
		}

		private void HideWindow()
		{
			show = false;
		}
	}
}
