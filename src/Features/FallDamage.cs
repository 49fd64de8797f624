/*
 * Runs rule 12's sleep and rule 13's drop after a fall-damage check on an owned character, but
 * only when that check added Injury to him. A prefix on either check opens a scope in
 * thread-static fields, the AddStatus postfix marks the scope when Injury lands on its character,
 * and the finalizer closes it. Scopes nest: each one saves the outer character and flag and puts
 * them back on exit.
 */
using HarmonyLib;
using System;
using UltimateAscent.Core;

namespace UltimateAscent.Features
{
	/// <summary>
	/// The fall damage checks, scoped to the owned character and answered only when the check
	/// actually added Injury: rule 12 puts the character to sleep, rule 13 makes him drop
	/// everything.
	/// </summary>
	internal static class FallDamage
	{
		internal struct Scope
		{
			internal Character previous;
			internal bool previousDamage;
			internal bool entered;
		}

		[ThreadStatic]
		private static Character current;
		[ThreadStatic]
		private static bool tookDamage;

		/// <summary>
		/// When neither rule is on or the character is not owned, the fields are left alone and the
		/// scope has entered false, so Exit does nothing with it.
		/// </summary>
		private static Scope Enter(Character character)
		{
			Scope scope = new Scope
			{
				previous = current,
				previousDamage = tookDamage,
				entered = (Rules.Enabled(12) || Rules.Enabled(13)) && Rules.Owns(character)
			};
			if (scope.entered)
			{
				current = character;
				tookDamage = false;
			}
			return scope;
		}

		/// <summary>
		/// The outer scope is restored before the rules are called, so any status their calls add
		/// is seen by the outer scope, not this one. An exception from the check, no Injury or a
		/// null character skips both rules.
		/// </summary>
		private static Exception Exit(Scope scope, Exception error)
		{
			if (!scope.entered)
			{
				return error;
			}
			Character character = current;
			bool injured = tookDamage;
			current = scope.previous;
			tookDamage = scope.previousDamage;
			if (error != null || !injured || character == null)
			{
				return error;
			}
			if (Rules.Enabled(12))
			{
				A12_Drowsy.FallAsleep(character);
			}
			if (Rules.Enabled(13))
			{
				A13_ButterFingers.DropEverything(character);
			}
			return error;
		}

		[HarmonyPatch(typeof(CharacterMovement), "CheckFallDamage")]
		private static class MovementFall
		{
			private static void Prefix(CharacterMovement __instance, out Scope __state)
			{
				__state = Enter(__instance.character);
			}

			/// <summary>
			/// Returning the exception it was given lets Harmony rethrow it unchanged; it is null
			/// when the check completed.
			/// </summary>
			private static Exception Finalizer(Exception __exception, Scope __state)
			{
				return Exit(__state, __exception);
			}
		}

		[HarmonyPatch(typeof(CharacterClimbing), "CheckFallDamage")]
		private static class ClimbingFall
		{
			private static void Prefix(CharacterClimbing __instance, out Scope __state)
			{
				__state = Enter(__instance.character);
			}

			private static Exception Finalizer(Exception __exception, Scope __state)
			{
				return Exit(__state, __exception);
			}
		}

		[HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
		private static class ObserveInjury
		{
			private static void Postfix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, float amount, bool __result)
			{
				// Only a successful, positive Injury on the character of the innermost open scope
				// counts.
				if (__result
					&& amount > 0f
					&& statusType == CharacterAfflictions.STATUSTYPE.Injury
					&& current != null
					&& __instance.character == current)
				{
					tookDamage = true;
				}
			}
		}
	}
}
