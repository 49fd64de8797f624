using HarmonyLib;
using Peak.Afflictions;
using System.Collections.Generic;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features
{
	/// <summary>
	/// Fixes to the game's own behaviour. Arrow traps set in a wall hold their fire. A trap aimed
	/// at a swinging axe skips its update. Campfires refresh their safe zone when they wake and
	/// when they go out. A stacking Infinite Stamina no longer lacks its drowsy partner. A
	/// campfire reconnect save keeps its arrows and settles petrify and stamina.
	/// </summary>
	internal static class GameFixes
	{
		// ---- Arrows in walls -----------------------------------------------
		//
		// A ray down the trap's aim finds where it meets terrain. A second ray back from there
		// measures how far the trap's own colliders run (the bore). Any other collider more than
		// SetInWall in front of that point means the trap is set in a wall. Results are cached
		// for BoreSeconds.

		static readonly Dictionary<ArrowShooter, (float time, float bore, bool set)> bores = new Dictionary<ArrowShooter, (float, float, bool)>();
		/// <summary>
		/// Only traps whose line was hidden here get it turned back on.
		/// </summary>
		static readonly HashSet<ArrowShooter> hidden = new HashSet<ArrowShooter>();

		private const float SetInWall = 0.05f;
		private const float BoreSeconds = 1f;

		internal static bool LetBuriedTrapsShoot;

		private static bool On { get { return Rules.InExtraAscent; } }

		internal static (float bore, bool set) Bore(ArrowShooter trap)
		{
			if (bores.TryGetValue(trap, out var measured) && Time.time < measured.time)
			{
				return (measured.bore, measured.set);
			}

			// Distance to the first terrain along the aim, or the full range when none is met.
			float into = Physics.Raycast(trap.pos, trap.forward, out var met, trap.range, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore) ? met.distance : trap.range;

			// Hits on the trap itself make up its bore; anything else is a wall.
			float bore = 0f;
			bool set = false;
			foreach (var hit in Physics.RaycastAll(trap.pos + trap.forward * into, -trap.forward, into, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
			{
				// Measured from the trap's position. With into 5, a hit 4.9 from the meeting point
				// lies 0.1 from the trap, beyond SetInWall, so the trap is set.
				var fromTrap = into - hit.distance;
				// Skips hits at or behind the trap, and those within 0.001 of the meeting point,
				// which is the terrain itself.
				if (fromTrap <= 0f || fromTrap >= into - 0.001f)
				{
					continue; // at either end of the ray
				}
				if (hit.collider.GetComponentInParent<ArrowShooter>() == trap)
				{
					bore = Mathf.Max(bore, fromTrap);
				}
				else if (fromTrap > SetInWall)
				{
					set = true;
				}
			}

			// Over 256 entries the whole cache is dropped, so destroyed traps do not pile up.
			if (bores.Count > 256)
			{
				bores.Clear();
			}
			bores[trap] = (Time.time + BoreSeconds, bore, set);
			return (bore, set);
		}

		[HarmonyPatch(typeof(ArrowShooter), "FixedUpdate")]
		private static class ArrowsIgnoreSpikeBalls
		{
			/// <summary>
			/// A loaded trap whose aim first meets the rigidbody of a swinging axe skips its update.
			/// </summary>
			private static bool Prefix(ArrowShooter __instance)
			{
				// Two prefixes share FixedUpdate; if either returns false, the original is
				// skipped.
				if (!Plugin.Ready
					|| !Rules.InRun
					|| __instance.empty || __instance.reloading
					|| !Physics.Raycast(__instance.pos, __instance.forward, out var hit, __instance.range, HelperFunctions.AllPhysical, QueryTriggerInteraction.Ignore))
				{
					return true;
				}
				// A hit with no rigidbody, or one outside a SwingingAxe, lets the update run.
				return hit.rigidbody == null || hit.rigidbody.GetComponentInParent<SwingingAxe>() == null;
			}
		}

		[HarmonyPatch(typeof(ArrowShooter), "FixedUpdate")]
		private static class BuriedTrapsHold
		{
			/// <summary>
			/// A trap set in a wall holds and its line is hidden; once it is free again the line
			/// comes back unless the trap is empty.
			/// </summary>
			private static bool Prefix(ArrowShooter __instance)
			{
				if (!Plugin.Ready || !Rules.InRun || LetBuriedTrapsShoot)
				{
					return true;
				}

				// Bore is cached, so the rays run at most once per BoreSeconds per trap.
				if (GameFixes.Bore(__instance).set)
				{
					if (__instance.lineRenderer != null)
					{
						__instance.lineRenderer.enabled = false;
						hidden.Add(__instance);
					}
					return false;
				}
				if (hidden.Remove(__instance) && __instance.lineRenderer != null)
				{
					// The line only returns if the trap still has an arrow.
					__instance.lineRenderer.enabled = !__instance.empty;
				}
				return true;
			}
		}

		// A campfire's safe zone is refreshed as soon as it wakes.
		[HarmonyPatch(typeof(Campfire), "Awake")]
		private static class StoveLitFromTheStart
		{
			private static void Postfix(Campfire __instance)
			{
				if (On)
				{
					__instance.UpdateSafeZone();
				}
			}
		}

		// And again once it is extinguished.
		[HarmonyPatch(typeof(Campfire), "Extinguish_Rpc")]
		private static class StoveBurnedOut
		{
			private static void Postfix(Campfire __instance)
			{
				if (On)
				{
					__instance.UpdateSafeZone();
				}
			}
		}

		// An incoming Infinite Stamina without a drowsy partner, stacked onto one that has one,
		// is given an empty drowsy affliction.
		[HarmonyPatch(typeof(Affliction_InfiniteStamina), "Stack")]
		private static class RushWithoutCrash
		{
			private static void Prefix(Affliction_InfiniteStamina __instance, Affliction incomingAffliction)
			{
				if (On && __instance.drowsyAffliction != null && incomingAffliction is Affliction_InfiniteStamina incoming && incoming.drowsyAffliction == null)
				{
					// Added so both sides of Stack carry a drowsy partner.
					incoming.drowsyAffliction = new Affliction_AdjustDrowsyOverTime(0f, 0f);
				}
			}
		}

		// ---- The campfire save ---------------------------------------------
		//
		// A save made with the campfire effect keeps the arrows status it had before, takes a
		// fixed share off petrify and adds a quarter of stamina, capped by the petrify left.

		[HarmonyPatch(typeof(Peak.Quicksave.PlayerRunData), "TryCreateFromReconnectData")]
		private static class CampfireSavePetrify
		{
			/// <summary>
			/// Index of the kept status; status arrays of 12 or fewer entries are left alone.
			/// </summary>
			private const int Thorns = 12;

			private sealed class BeforeTheFire
			{
				internal float[] statuses;
				internal float arrows;
				internal int petrify;
				internal float extraStamina;
			}

			private static void Prefix(string playerId, bool applyCampfireEffect, out BeforeTheFire __state)
			{
				__state = null;
				if (applyCampfireEffect && ReconnectHandler.TryGetReconnectData(playerId, out var data, out _)
					&& data.currentStatuses != null && data.currentStatuses.Length > Thorns)
				{
					// Taken before the original applies the campfire effect.
					__state = new BeforeTheFire { statuses = data.currentStatuses, arrows = data.currentStatuses[Thorns], petrify = data.petrify, extraStamina = data.extraStamina };
				}
			}

			private static void Postfix(bool __result, ref Peak.Quicksave.PlayerRunData runData, BeforeTheFire __state)
			{
				if (!__result || __state == null)
				{
					return;
				}
				// Writes back into the array captured before the call.
				__state.statuses[Thorns] = __state.arrows;
				ReconnectData data = runData.GetReconnectData();
				if (data.currentStatuses == null || data.currentStatuses.Length <= Thorns)
				{
					return;
				}
				// Petrify loses 20 points, or 10 under rule 17.
				float statusCost = Rules.Enabled(17) ? 0.1f : 0.2f;
				data.currentStatuses[Thorns] = __state.arrows;
				// For example, petrify 35 becomes 15, or 25 under rule 17; 10 becomes 0, never
				// below.
				data.petrify = Mathf.Max(0, __state.petrify - Mathf.RoundToInt(statusCost * 100f));
				// Capped by petrify: extraStamina 0.5 with petrify 40 caps at 0.6, so it becomes
				// 0.6 rather than 0.75.
				data.extraStamina = Mathf.Clamp(__state.extraStamina + 0.25f, 0f, 1f - 0.01f * data.petrify);
				// Stores the edited data back in runData in serialized form.
				runData.reconnectData = CustomTypeRPCSerialization.SerializeReconnectData(data);
			}
		}
	}
}
