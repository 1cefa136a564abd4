/*
 * Holds every BDNukes setting and loads it in layers: the field defaults, then the first
 * BDNUKES_SETTINGS node in the game database, then the same node from the user file, with each
 * read overriding only the keys it names. Quality keys are read into the custom bag, Validate
 * clamps everything, and ApplyQuality copies either the selected preset or custom into the flat
 * quality fields. The settings window edits the shared Current instance in place and calls
 * BeginCustom before it touches a quality knob. Save writes a subset of the values back to the
 * user file.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace BDNukes
{
	/// <summary>
	/// BDNukes' settings: the graphics <b>quality preset</b>, the effect switches and
	/// sliders, and the tuning of the cloud's proportions and timing.
	///
	/// Two layers: <b>Settings.cfg</b> in the mod folder is what ships with the mod, and
	/// <b>PluginData/Settings.cfg</b> is what the in-game settings window saves and
	/// overrides it.  Both are read the first time the settings are needed, and again on
	/// the window's revert; a last validation pass keeps every value in range.
	/// </summary>
	internal class NukeSettings
	{
		// Effect
		public bool enabled = true;
		public bool replaceStockVisuals = true;
		public float sizeScale = 1f;
		public float cloudHeightScale = 0.6f;
		public float cloudRiseTime = 90f;
		public float cloudLifetime = 300f;
		public float glowTimeScale = 1f;
		public float speedOfSound = 420f;      // Shockwave delay
		public float screenFlash = 1f;
		public float screenTint = 1f;
		public float cameraShake = 1f;
		public float volume = 1f;
		public float billowRotationSign = 1f;  // -1 flips the cap's swirl
		public bool vacuumPhysics = true;	   // Fast, straight debris above the atmosphere
		public float vacuumDebrisSpeed = 4000f; // m/s that ray dispatch uses in a vacuum
		public bool magneticStreamers = true;

		// Graphics quality: a preset, or the Custom values below.  Presets set every knob;
		// editing one knob switches quality to Custom and edits a copy of the selected preset.
		public NukeQuality quality = NukeQuality.High;
		/// <summary>
		/// These flat copies are filled by ApplyQuality from the preset or from custom. Read and
		/// Save never touch them, so a value assigned here by hand lasts only until the next
		/// ApplyQuality.
		/// </summary>
		public float particleDensity = 1f;
		public float textureScale = 1f;
		public bool capDetail = true;
		public bool stemCollars = true;
		public bool condensationRings = true;
		public bool wilsonCloud = true;
		public bool artificialAurora = true;
		public bool falloutCloud = true;
		public bool lightning = true;
		public bool scorchMarks = true;
		public bool lingeringFires = true;
		public bool lightShadows = false;
		public float lodStrength = 0.5f;
		public int maxParticles = 9000;
		/// <summary>
		/// Read loads the quality keys into this bag whatever quality is selected, and Save writes
		/// it back, so a saved Custom set survives while a preset is selected.
		/// </summary>
		public NukeQualityValues custom = new NukeQualityValues();

		// Regimes
		public float tropopauseFraction = 0.16f;
		public float pancakeStrength = 1f;
		public float lowYieldThreshold = 0.1f;
		public bool waterBursts = true;
		public float highAltitudeDensity = 0.05f;
		public float vacuumLookDensity = 0.002f;
		public float regimeBlend = 0.35f;

		// BDArmory bursts
		public bool mirvBus = true;
		public bool burstLOD = true;
		public float minLODScale = 0.25f;
		public float soundMergeWindow = 0.4f;
		public float maxScreenFlash = 0.9f;

		// Wind and fallout hazard
		public float windSpeed = 8f;
		public float windShear = 2f;
		public float falloutDuration = 600f;  // For a 20 kt burst
		public bool falloutRadiation = true;
		public float falloutDoseRate = 400f;
		public float sicknessDose = 1f;
		public float lethalDose = 6f;
		public float probeECDrain = 0.02f;
		public bool geigerCounter = true;

		// Ground signatures
		public float scorchLifetime = 1800f;
		public bool groundAfterglow = true;
		public float fireDuration = 240f;
		public float lightningMinYield = 1000f;

		private static NukeSettings current;
		/// <summary>
		/// Built on first access through Load. Reload swaps in a new object, so code that still
		/// holds the old reference keeps the old values.
		/// </summary>
		public static NukeSettings Current => current ??= Load();

		/// <summary>The file the settings window saves.</summary>
		public static string UserFile
		{
			get
			{
				// Goes two levels up from the assembly. For <mod>/<sub>/x.dll, here is
				// <mod>/<sub>, modData is <mod>, and the result is <mod>/PluginData/Settings.cfg.
				// The ?? fallbacks cover GetDirectoryName returning null.
				string here = System.IO.Path.GetDirectoryName(typeof(NukeSettings).Assembly.Location) ?? ".";
				string modData = System.IO.Path.GetDirectoryName(here) ?? here;
				return System.IO.Path.Combine(System.IO.Path.Combine(modData, "PluginData"), "Settings.cfg");
			}
		}

		/// <summary>
		/// Rereads both files, so any unsaved edits made to the previous Current are lost.
		/// </summary>
		public static void Reload() { current = Load(); }

		private static NukeSettings Load()
		{
			var s = new NukeSettings();
			// With no game database, the shipped node is skipped and only the user file and the
			// defaults apply. When several nodes match, only the first is read.
			if (GameDatabase.Instance != null)
			{
				var nodes = GameDatabase.Instance.GetConfigNodes("BDNUKES_SETTINGS");
				if (nodes != null && nodes.Length > 0)
				{
					s.Read(nodes[0]);
				}
			}

			// If loading the user file throws, the error is logged and the shipped values still
			// stand. A file that loads without the node is skipped silently.
			try
			{
				string path = UserFile;
				if (System.IO.File.Exists(path))
				{
					var file = ConfigNode.Load(path)?.GetNode("BDNUKES_SETTINGS");
					if (file != null)
					{
						s.Read(file);
						Debug.Log("[BDNukes]: User settings loaded from PluginData.");
					}
				}
			}
			catch (Exception e)
			{
				Debug.LogWarning("[BDNukes]: Couldn't read PluginData settings: " + e.Message);
			}

			// Validate runs before ApplyQuality so that the flat knobs get the clamped custom
			// values rather than raw file input.
			s.Validate();
			s.ApplyQuality();
			Debug.Log($"[BDNukes]: Settings loaded (quality {s.quality}).");
			return s;
		}

		/// <summary>
		/// A key missing from the node leaves its field unchanged, which is what lets the user file
		/// override the shipped one key by key.
		/// </summary>
		private void Read(ConfigNode n)
		{
			n.TryGetValue("enabled", ref enabled);
			n.TryGetValue("replaceStockVisuals", ref replaceStockVisuals);
			n.TryGetValue("sizeScale", ref sizeScale);
			n.TryGetValue("cloudHeightScale", ref cloudHeightScale);
			n.TryGetValue("cloudRiseTime", ref cloudRiseTime);
			n.TryGetValue("cloudLifetime", ref cloudLifetime);
			n.TryGetValue("glowTimeScale", ref glowTimeScale);
			n.TryGetValue("speedOfSound", ref speedOfSound);
			n.TryGetValue("screenFlash", ref screenFlash);
			n.TryGetValue("screenTint", ref screenTint);
			n.TryGetValue("cameraShake", ref cameraShake);
			n.TryGetValue("volume", ref volume);
			n.TryGetValue("billowRotationSign", ref billowRotationSign);
			n.TryGetValue("vacuumPhysics", ref vacuumPhysics);
			n.TryGetValue("vacuumDebrisSpeed", ref vacuumDebrisSpeed);
			n.TryGetValue("magneticStreamers", ref magneticStreamers);

			string qual = n.GetValue("quality");
			if (!string.IsNullOrEmpty(qual))
			{
				// The name is trimmed and matched case-insensitively, so " ultra " selects Ultra.
				// An unknown name keeps the previous quality and logs a warning.
				try { quality = (NukeQuality)Enum.Parse(typeof(NukeQuality), qual.Trim(), true); }
				catch (Exception) { Debug.LogWarning($"[BDNukes]: Unknown quality '{qual}', using {quality}"); }
			}
			// c aliases custom, so these ref reads write into the custom bag and not the flat
			// knobs. They take effect only through ApplyQuality.
			var c = custom;
			n.TryGetValue("particleDensity", ref c.particleDensity);
			n.TryGetValue("textureScale", ref c.textureScale);
			n.TryGetValue("capDetail", ref c.capDetail);
			n.TryGetValue("stemCollars", ref c.stemCollars);
			n.TryGetValue("condensationRings", ref c.condensationRings);
			n.TryGetValue("wilsonCloud", ref c.wilsonCloud);
			n.TryGetValue("artificialAurora", ref c.artificialAurora);
			n.TryGetValue("falloutCloud", ref c.falloutCloud);
			n.TryGetValue("lightning", ref c.lightning);
			n.TryGetValue("scorchMarks", ref c.scorchMarks);
			n.TryGetValue("lingeringFires", ref c.lingeringFires);
			n.TryGetValue("lightShadows", ref c.lightShadows);
			n.TryGetValue("lodStrength", ref c.lodStrength);
			n.TryGetValue("maxParticles", ref c.maxParticles);

			n.TryGetValue("tropopauseFraction", ref tropopauseFraction);
			n.TryGetValue("pancakeStrength", ref pancakeStrength);
			n.TryGetValue("lowYieldThreshold", ref lowYieldThreshold);
			n.TryGetValue("waterBursts", ref waterBursts);
			n.TryGetValue("highAltitudeDensity", ref highAltitudeDensity);
			n.TryGetValue("vacuumLookDensity", ref vacuumLookDensity);
			n.TryGetValue("regimeBlend", ref regimeBlend);

			n.TryGetValue("mirvBus", ref mirvBus);
			n.TryGetValue("burstLOD", ref burstLOD);
			n.TryGetValue("minLODScale", ref minLODScale);
			n.TryGetValue("soundMergeWindow", ref soundMergeWindow);
			n.TryGetValue("maxScreenFlash", ref maxScreenFlash);

			n.TryGetValue("windSpeed", ref windSpeed);
			n.TryGetValue("windShear", ref windShear);
			n.TryGetValue("falloutDuration", ref falloutDuration);
			n.TryGetValue("falloutRadiation", ref falloutRadiation);
			n.TryGetValue("falloutDoseRate", ref falloutDoseRate);
			n.TryGetValue("sicknessDose", ref sicknessDose);
			n.TryGetValue("lethalDose", ref lethalDose);
			n.TryGetValue("probeECDrain", ref probeECDrain);
			n.TryGetValue("geigerCounter", ref geigerCounter);

			n.TryGetValue("scorchLifetime", ref scorchLifetime);
			n.TryGetValue("groundAfterglow", ref groundAfterglow);
			n.TryGetValue("fireDuration", ref fireDuration);
			n.TryGetValue("lightningMinYield", ref lightningMinYield);
		}

		/// <summary>
		/// Clamps in place; the window calls it after every edit. Order matters where one bound
		/// depends on another. cloudRiseTime is raised first, then cloudLifetime is held at least
		/// 10 s past it, so a rise time of 3 becomes 5 and the lifetime becomes at least 15.
		/// </summary>
		public void Validate()
		{
			sizeScale = Mathf.Max(0.05f, sizeScale);
			cloudRiseTime = Mathf.Max(5f, cloudRiseTime);
			cloudLifetime = Mathf.Max(cloudRiseTime + 10f, cloudLifetime);
			glowTimeScale = Mathf.Max(0.1f, glowTimeScale);
			speedOfSound = Mathf.Max(50f, speedOfSound);
			vacuumDebrisSpeed = Mathf.Max(100f, vacuumDebrisSpeed);
			ValidateQuality(custom);
			tropopauseFraction = Mathf.Clamp(tropopauseFraction, 0.02f, 1f);
			pancakeStrength = Mathf.Clamp(pancakeStrength, 0f, 3f);
			lowYieldThreshold = Mathf.Max(0f, lowYieldThreshold);
			highAltitudeDensity = Mathf.Clamp(highAltitudeDensity, 0.00001f, 1f);
			// The ceiling is the already clamped highAltitudeDensity, so vacuumLookDensity can
			// never exceed it.
			vacuumLookDensity = Mathf.Clamp(vacuumLookDensity, 0.000001f, highAltitudeDensity);
			regimeBlend = Mathf.Clamp(regimeBlend, 0.02f, 2f);
			minLODScale = Mathf.Clamp(minLODScale, 0.05f, 1f);
			soundMergeWindow = Mathf.Max(0f, soundMergeWindow);
			maxScreenFlash = Mathf.Clamp01(maxScreenFlash);
			windSpeed = Mathf.Clamp(windSpeed, 0f, 60f);
			windShear = Mathf.Clamp(windShear, 0.5f, 5f);
			falloutDuration = Mathf.Clamp(falloutDuration, 30f, 7200f);
			falloutDoseRate = Mathf.Max(0f, falloutDoseRate);
			lethalDose = Mathf.Max(0.1f, lethalDose);
			// lethalDose is fixed first, so sicknessDose ends up between 0.01 and the lethal dose.
			// With sickness 8 and lethal 6, sickness becomes 6.
			sicknessDose = Mathf.Clamp(sicknessDose, 0.01f, lethalDose);
			probeECDrain = Mathf.Max(0f, probeECDrain);
			scorchLifetime = Mathf.Clamp(scorchLifetime, 10f, 36000f);
			fireDuration = Mathf.Clamp(fireDuration, 10f, 3600f);
			lightningMinYield = Mathf.Max(1f, lightningMinYield);
		}

		private static void ValidateQuality(NukeQualityValues q)
		{
			q.particleDensity = Mathf.Clamp(q.particleDensity, 0.1f, 4f);
			// Only the custom bag passes through this method. textureScale is snapped to one of
			// three steps: below 0.75 gives 0.5, below 1.5 gives 1, anything else gives 2. So 1.2
			// becomes 1 and 1.6 becomes 2.
			q.textureScale = q.textureScale < 0.75f ? 0.5f : q.textureScale < 1.5f ? 1f : 2f;
			q.lodStrength = Mathf.Clamp(q.lodStrength, 0f, 1.5f);
			q.maxParticles = Mathf.Clamp(q.maxParticles, 500, 60000);
		}

		/// <summary>The values the selected preset resolves to (Custom for <b>Custom</b>).</summary>
		public NukeQualityValues QualityValues => quality == NukeQuality.Custom
			? custom : NukeQualityValues.Preset(quality);

		/// <summary>
		/// Writes the resolved quality values into the flat knobs the visual code reads.  Done
		/// once at load and again by the settings window after any quality change.
		/// </summary>
		public void ApplyQuality()
		{
			// For a preset, QualityValues builds a fresh object on every call. For Custom it
			// returns the custom bag itself, so only Custom edits made through it persist.
			var q = QualityValues;
			particleDensity = q.particleDensity;
			textureScale = q.textureScale;
			capDetail = q.capDetail;
			stemCollars = q.stemCollars;
			condensationRings = q.condensationRings;
			wilsonCloud = q.wilsonCloud;
			artificialAurora = q.artificialAurora;
			falloutCloud = q.falloutCloud;
			lightning = q.lightning;
			scorchMarks = q.scorchMarks;
			lingeringFires = q.lingeringFires;
			lightShadows = q.lightShadows;
			lodStrength = q.lodStrength;
			maxParticles = q.maxParticles;
		}

		/// <summary>Switches to Custom quality, seeded from the old preset.</summary>
		public NukeQualityValues BeginCustom()
		{
			// Cloning the resolved preset leaves every knob where it was when quality switches to
			// Custom. Coming from Medium, custom starts at density 0.65 and 5000 particles. If
			// quality is already Custom, the existing bag is returned untouched.
			if (quality != NukeQuality.Custom)
			{
				custom = QualityValues.Clone();
				quality = NukeQuality.Custom;
			}

			return custom;
		}

		/// <summary>Writes PluginData/Settings.cfg - the window's Save button.</summary>
		public bool Save()
		{
			try
			{
				string path = UserFile;
				// Any I/O failure here or below falls to the catch, which logs it and returns
				// false.
				System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
				var root = new ConfigNode();
				var n = root.AddNode("BDNUKES_SETTINGS");
				// Only the keys listed here are written. Any other setting comes from the shipped
				// file or the defaults on the next load.
				n.AddValue("enabled", B(enabled));
				n.AddValue("replaceStockVisuals", B(replaceStockVisuals));
				n.AddValue("sizeScale", F(sizeScale));
				n.AddValue("cloudHeightScale", F(cloudHeightScale));
				n.AddValue("cloudRiseTime", F(cloudRiseTime));
				n.AddValue("cloudLifetime", F(cloudLifetime));
				n.AddValue("screenFlash", F(screenFlash));
				n.AddValue("screenTint", F(screenTint));
				n.AddValue("cameraShake", F(cameraShake));
				n.AddValue("volume", F(volume));
				n.AddValue("magneticStreamers", B(magneticStreamers));
				n.AddValue("burstLOD", B(burstLOD));
				// The quality is saved by name, and the quality keys below come from custom, not
				// from the flat knobs. So a preset is stored by name alone, with the custom values
				// kept alongside it.
				n.AddValue("quality", quality.ToString());
				var q = custom;
				n.AddValue("particleDensity", F(q.particleDensity));
				n.AddValue("textureScale", F(q.textureScale));
				n.AddValue("capDetail", B(q.capDetail));
				n.AddValue("stemCollars", B(q.stemCollars));
				n.AddValue("condensationRings", B(q.condensationRings));
				n.AddValue("wilsonCloud", B(q.wilsonCloud));
				n.AddValue("artificialAurora", B(q.artificialAurora));
				n.AddValue("falloutCloud", B(q.falloutCloud));
				n.AddValue("lightning", B(q.lightning));
				n.AddValue("scorchMarks", B(q.scorchMarks));
				n.AddValue("lingeringFires", B(q.lingeringFires));
				n.AddValue("lightShadows", B(q.lightShadows));
				n.AddValue("lodStrength", F(q.lodStrength));
				n.AddValue("maxParticles", q.maxParticles.ToString(CultureInfo.InvariantCulture));
				n.AddValue("windSpeed", F(windSpeed));
				n.AddValue("falloutDuration", F(falloutDuration));
				n.AddValue("falloutRadiation", B(falloutRadiation));
				n.AddValue("geigerCounter", B(geigerCounter));
				n.AddValue("scorchLifetime", F(scorchLifetime));
				n.AddValue("groundAfterglow", B(groundAfterglow));
				n.AddValue("fireDuration", F(fireDuration));
				root.Save(path, "BDNukes user settings, written by the in-game settings window. Overrides GameData/BDNukes/Settings.cfg; delete this file to go back to the defaults.");
				Debug.Log("[BDNukes]: Settings saved to " + path);
				return true;
			}
			catch (Exception e)
			{
				Debug.LogError("[BDNukes]: Couldn't save settings: " + e);
				return false;
			}
		}

		/// <summary>
		/// Invariant culture keeps '.' as the decimal separator in any locale. At most four
		/// decimals are written: 0.65 formats as "0.65" and 1 as "1".
		/// </summary>
		private static string F(float v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }
		private static string B(bool v) { return v ? "true" : "false"; }
	}
}
