using System.Collections.Generic;
using BDArmory.FX;
using HarmonyLib;
using KSP.Localization;
using UnityEngine;

namespace BDNukes
{
	/// <summary>
	/// Physics for bursts in near-vacuum, patched onto BDArmory's <c>NukeFX</c> (all patches
	/// are <b>switched off by <c>NukeSettings.vacuumPhysics</c></b>, which restores
	/// BDArmory's behaviour).
	///
	/// <list type="bullet">
	/// <item><b>Debris flies straight</b>: each hit event's time to impact is recomputed
	/// as distance / <c>NukeSettings.vacuumDebrisSpeed</c>.</item>
	/// <item><b>No negative-pressure shove</b>: the negative-pressure blast events are
	/// skipped when the burst is in near-vacuum.</item>
	/// <item><b>A fresh reading per detonation</b>: the last valid air density is reset
	/// when an effect is enabled.</item>
	/// </list>
	/// </summary>
	internal static class NukeVacuumPhysics
	{
		/// <summary>Air density (atm fraction) below which a burst counts as being in vacuum.</summary>
		internal const float VacuumDensity = 0.05f;

		/// <summary>Whether the air density BDArmory last read for a detonation is below <see cref="VacuumDensity"/>.</summary>
		internal static bool IsVacuum(NukeFX fx)
		{
			// A reading of exactly 0.05 does not count as vacuum.
			return LastValidAtmDensity(fx) < VacuumDensity;
		}

		/// <summary>
		/// Bound to BDArmory's private field by name, through reflection.
		/// </summary>
		internal static readonly AccessTools.FieldRef<NukeFX, float> LastValidAtmDensity =
			AccessTools.FieldRefAccess<NukeFX, float>("lastValidAtmDensity");
	}

	[HarmonyPatch(typeof(NukeFX), "OnEnable")]
	internal static class Patch_NukeFX_OnEnable
	{
		/// <summary>
		/// Runs before BDArmory's OnEnable. The zero written here counts as vacuum until BDArmory
		/// stores a new reading.
		/// </summary>
		private static void Prefix(NukeFX __instance)
		{
			if (!NukeSettings.Current.vacuumPhysics) return;

			// A reused instance must not carry an earlier detonation's reading into a
			// fresh one.
			NukeVacuumPhysics.LastValidAtmDensity(__instance) = 0f;
		}
	}

	[HarmonyPatch(typeof(NukeFX), "ProcessingBlastSphere")]
	internal static class Patch_NukeFX_ProcessingBlastSphere
	{
		private static void Postfix(NukeFX __instance, List<NukeHitEvent> __result)
		{
			if (__result == null || !NukeSettings.Current.vacuumPhysics) return;
			if (!NukeVacuumPhysics.IsVacuum(__instance)) return;

			// Validate keeps the speed at 100 or more, so this never divides by zero. For example,
			// 2000 m at 4000 m/s lands in 0.5 s.
			float speed = NukeSettings.Current.vacuumDebrisSpeed;
			for (int i = 0; i < __result.Count; i++)
			{
				// The type pattern also skips null entries.
				if (__result[i] is NukeHitEvent he)
				{
					he.TimeToImpact = he.Distance / speed;
				}
			}
		}
	}

	[HarmonyPatch(typeof(NukeFX), "ExecutePartBlastEvent")]
	internal static class Patch_NukeFX_ExecutePartBlastEvent
	{
		/// <summary>
		/// Returning false makes Harmony skip BDArmory's method. Every other path returns true and
		/// runs it.
		/// </summary>
		private static bool Prefix(NukeFX __instance, NukeHitEvent eventToExecute)
		{
			if (eventToExecute == null) return true;
			if (!eventToExecute.IsNegativePressure) return true;
			if (!NukeSettings.Current.vacuumPhysics) return true;

			// Skip the negative-pressure shove when the burst is in near-vacuum.
			return !NukeVacuumPhysics.IsVacuum(__instance);
		}
	}
}
