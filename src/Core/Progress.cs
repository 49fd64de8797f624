namespace UltimateAscent.Core;

using Zorro.Core;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// How far the player has won, kept in TWO places. Vanilla's own counter (the steam
/// stat) holds the bit past 9 forever, because steam isn't ours to put 26 in. So the
/// real number is ours: a local int, saved next to the rest, only ever going up.
/// </summary>
static class Progress
{
	/// <summary>The vanilla stat, which is capped at 9 and is all the game reads.</summary>
	internal static int VanillaStat => Singleton<AchievementManager>.Instance is var m && m != null && m.GetSteamStatInt(STEAMSTATTYPE.ASCENTS_BEAT, out int v) ? Mathf.Clamp(v, 0, 9) : 0;

	/// <summary>
	/// The ascent actually won. Below 9 this is the vanilla stat; from 9 on it is our
	/// own saved number, never below 9 and never above 26.
	/// </summary>
	internal static int Earned
	{
		get
		{
			int low = VanillaStat;
			// Max then Clamp makes a saved value below 9 read as 9 and one above 26 read as 26.
			// With vanilla at 9 and a saved 14, this returns 14.
			return low < 9 ? low : Mathf.Clamp(Mathf.Max(9, Plugin.ExtendedProgress.Value), 9, 26);
		}
	}

	/// <summary>The highest a player gets to choose. <see cref="Plugin.UnlockAll"/> gives them every ascent.</summary>
	internal static int MaxSelectable => Plugin.UnlockAll.Value ? 25 : Mathf.Clamp(Earned, 0, 25);

	/// <summary>
	/// Every time an ascent from 9 up is won. Vanilla numbers them 0 to 25, so
	/// "current + 1" is the next one unlocked.
	/// </summary>
	[HarmonyPatch(typeof(AchievementManager), nameof(AchievementManager.TryCompleteAscent))]
	static class CompleteExtendedAscent
	{
		static bool Prefix(AchievementManager __instance)
		{
			int current = Ascents.currentAscent;
			// Below 9, or before the catalog is registered, vanilla's own method runs unchanged.
			if (current < 9 || !AscentCatalog.Registered) return true;

			if (RunSettings.blockingAchievements) return false;

			int earned = Earned;
			// Replaying a lower ascent leaves the saved number alone.
			if (current >= earned)
			{
				// Never backwards, and never past 26: after that there is nothing left
				// to unlock, only ascents to be chosen out of ones already open.
				Plugin.ExtendedProgress.Value = Mathf.Min(current + 1, 26);
				Plugin.Instance.Config.Save();
				// The log caps at 25, the top ascent, while the saved value may be 26: beating 25
				// stores 26.
				Plugin.Log.LogInfo($"Ascent {current} beaten; ascent {Mathf.Min(current + 1, 25)} is unlocked.");
			}

			// Only the vanilla ascents are tested for achievements.
			__instance.TestAscentAchievements(9);
			// False skips vanilla's method for every ascent from 9 up.
			return false;
		}
	}

	/// <summary>
	/// Caps it at 9 and leaves the rest to us.
	///
	/// This stat is what vanilla reads, so the real number lives in our own save
	/// instead and this one never goes above 9. <see cref="Earned"/> reads ours from
	/// outside that cap.
	/// </summary>
	[HarmonyPatch(typeof(AchievementManager), nameof(AchievementManager.SetSteamStat), new[] { typeof(STEAMSTATTYPE), typeof(int) })]
	static class ClampSteamStat
	{
		static void Prefix(STEAMSTATTYPE steamStatType, ref int value)
		{
			// Only this stat is clamped, so a value of 12 is written as 9.
			if (steamStatType == STEAMSTATTYPE.ASCENTS_BEAT && value > 9) value = 9;
		}
	}
}
