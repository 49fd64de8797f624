/*
 * Changes the two statuses the fog applies in SetSharderVars and tints the fog. A transpiler sends
 * both AddStatus calls to AddFogStatus. Under rule 18 that turns Cold into tripled Poison and
 * triples Injury. Under rule 15 it marks a skeleton as in the fog for that one call. A prefix and
 * postfix pair puts a tinted property block on the fog's renderer and takes it off again on each
 * call.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UltimateAscent.Compat;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features
{
	/// <summary>
	/// The fog's statuses on an owned character. Under rule 18 Injury is tripled and Cold becomes
	/// tripled Poison. Under rule 15 a skeleton counts as in the fog while the status is added.
	/// While rule 18 is on, the fog is tinted locally.
	/// </summary>
	internal static class FogSphereRules
	{
		/// <summary>
		/// The parameters match AddStatus with the receiver first, so the rewritten call uses the
		/// same stack. Under rule 18, 0.02 Cold arrives as 0.06 Poison and 0.02 Injury becomes 0.06
		/// Injury. Other statuses, non-positive amounts, unowned characters and replicated statuses
		/// pass through unchanged.
		/// </summary>
		private static bool AddFogStatus(CharacterAfflictions recipient, CharacterAfflictions.STATUSTYPE statusType, float amount, bool fromRPC, bool playEffects, bool notify, bool ignoreInvincibility, bool ignoreSkeleton)
		{
			Character character = recipient.character;
			if (amount > 0f && Rules.Owns(character) && !StatusReplication.Active && Map.Ready && Rules.Enabled(18))
			{
				if (statusType == CharacterAfflictions.STATUSTYPE.Cold)
				{
					statusType = CharacterAfflictions.STATUSTYPE.Poison;
					amount *= 3f;
				}
				else if (statusType == CharacterAfflictions.STATUSTYPE.Injury)
				{
					amount *= 3f;
				}
			}

			CharacterData data = character.data;
			// isInFog is set only when it was false, and the finally clears only what was set
			// here, so a throwing AddStatus never leaves the flag on.
			bool bonusCold = Rules.Enabled(15) && Rules.Owns(character) && data.isSkeleton && !data.isInFog;
			if (bonusCold)
			{
				data.isInFog = true;
			}
			try
			{
				return recipient.AddStatus(statusType, amount, fromRPC, playEffects, notify, ignoreInvincibility, ignoreSkeleton);
			}
			finally
			{
				if (bonusCold)
				{
					data.isInFog = false;
				}
			}
		}

		internal static void Reset()
		{
			Tint.Reset();
		}

		// ---- the two calls -------------------------------------------------

		[HarmonyPatch(typeof(FogSphere), "SetSharderVars")]
		private static class StatusCalls
		{
			private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
			{
				var from = AccessTools.Method(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus), new System.Type[] { typeof(CharacterAfflictions.STATUSTYPE), typeof(float), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool) });
				if (from == null)
				{
					throw new System.MissingMethodException("CharacterAfflictions.AddStatus with 7 parameters");
				}
				var to = AccessTools.Method(typeof(FogSphereRules), nameof(AddFogStatus));
				var list = new List<CodeInstruction>(instructions);
				int seen = 0;
				foreach (var instruction in list)
				{
					if (instruction.Calls(from))
					{
						// Call replaces callvirt because the target is static; the recipient
						// already on the stack becomes its first argument.
						instruction.opcode = OpCodes.Call;
						instruction.operand = to;
						seen++;
					}
				}
				// Any count other than two throws, so the method is never left half rewritten.
				if (seen != 2)
				{
					throw new System.InvalidOperationException("Expected the fog to apply 2 statuses, found " + seen + "; the fog rules are off.");
				}
				return list;
			}
		}

		// ---- the colour ----------------------------------------------------

		[HarmonyPatch(typeof(FogSphere), "SetSharderVars")]
		private static class Tint
		{
			private static readonly int TintColor = Shader.PropertyToID("_FogtintColor");
			private static readonly Color Purple = new Color(0.5f, 0.05f, 0.5f, 0f);
			/// <summary>
			/// Weak keys let each state go when its fog sphere goes.
			/// </summary>
			private static ConditionalWeakTable<FogSphere, State> states = new ConditionalWeakTable<FogSphere, State>();

			private sealed class State
			{
				internal bool applied;
				internal readonly MaterialPropertyBlock original = new MaterialPropertyBlock();
			}

			/// <summary>
			/// Puts back the block saved by the last Postfix, so each call starts untinted and the
			/// tint is gone once the rule is off.
			/// </summary>
			private static void Prefix(FogSphere __instance)
			{
				if (__instance.rend != null && states.TryGetValue(__instance, out var state) && state.applied)
				{
					__instance.rend.SetPropertyBlock(state.original);
					state.applied = false;
				}
			}

			private static void Postfix(FogSphere __instance)
			{
				if (__instance.rend == null || __instance.mpb == null || !Map.Ready || !Rules.InRun || !Rules.Enabled(18) || Tfa.IceFogDrawing)
				{
					return;
				}
				if (!states.TryGetValue(__instance, out var state))
				{
					state = new State();
					states.Add(__instance, state);
				}
				// Saves the renderer's current block before tinting, for the next Prefix to
				// restore.
				__instance.rend.GetPropertyBlock(state.original);
				// The ash colour is used instead of purple while KilnAsh is drawing. The guard
				// above skips the tint while the ice fog is drawing.
				__instance.mpb.SetColor(TintColor, KilnAsh.Drawing ? KilnAsh.AshColour : Purple);
				__instance.rend.SetPropertyBlock(__instance.mpb);
				state.applied = true;
			}

			internal static void Reset()
			{
				// A fresh table drops every saved block, so Prefix does not restore a tint applied
				// before the reset.
				states = new ConditionalWeakTable<FogSphere, State>();
			}
		}
	}
}
