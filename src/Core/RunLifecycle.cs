namespace UltimateAscent.Core;

using Features;
using Features.Fixes;
using Features.Weather;
using Compat;
using System;
using UnityEngine.SceneManagement;

/// <summary>
/// Wipes per-run state when the world changes, so nothing earned on one level leaks
/// into the next.
/// </summary>
static class RunLifecycle
{
	/// <summary>
	/// New scene, so nothing carried over. Each reset runs on its own, so one that
	/// fails does not stop the rest.
	/// </summary>
	internal static void OnSceneChanged(Scene next)
	{
		// Every reset runs on every scene change, menus included. One that throws is tried again
		// on the next change, unlike a failed frame step.
		foreach (Action reset in Resets)
		{
			try { reset(); }
			catch (Exception e) { Plugin.Log.LogWarning($"Resetting {reset.Method.DeclaringType?.Name} failed: {e.Message}"); }
		}

		// Level is 0 outside a run or where the ascent does not apply, so this logs only climbs of
		// 9 and up.
		if (Rules.InRun && Rules.Level >= 9)
		{
			Plugin.Log.LogInfo($"Climb started on ascent {Rules.Level}" + (Tfa.Present ? " (True Final Ascent installed)." : "."));
		}
	}

	/// <summary>
	/// The array order is the order the resets run in.
	/// </summary>
	static readonly Action[] Resets =
	[
		// Overrides are restored first.
		Overrides.RestoreAll, BoardingPassUi.OnSceneChanged,
		FogSphereRules.Reset, A11_RuleZero.Reset, A19_NoReviveStatues.Reset, A20_BingBong.Reset, A23_HotSun.Reset, BurnedItems.Reset,
		A17_BeeAmbush.Reset, A17_Hazards.Reset, A17_ClimbingHazards.Reset, A17_BananaDarkness.Reset, A17_Looker.Reset, A17_ScoutmasterRoutes.Reset, A17_Traps.Reset, GloomCrows.Reset, PeakZombies.Reset,
		ScatteredBees.Reset, A22_Episodes.Reset, CalderaPathEruptions.Reset, ZombieTargets.Reset, A15_FoodPoison.Reset, ToxicDrink.Reset, A13_ButterFingers.Reset, A14_Items.Reset, ClimbingChalkItem.Reset, ClimbingChalkHands.Reset, ExactStatus.Reset, A14_WorseItems.Reset, Crabs.Reset, Snakes.Venom.EndAll,
		A18_AlpineNights.Reset, CalderaTide.Reset, MoreNests.Reset, GloomFood.Reset, MoreWildFood.Reset, KilnAsh.Reset, AlpineSnowfall.Reset,
		ChallengeModes.Reset, WeatherPhases.Reset, WeatherGrace.Reset, A25_AllWeather.Reset, ExtraTornadoes.Reset,
		Tfa.Reset, WildFoods.OnMapLoaded,
		RunCounts.Reset, PainSash.Reset, ClownFlyTrap.Reset, WindDebris.Reset, SpruceNeedles.Reset, ItemFixes.Reset, WarpFixes.Reset, LaunchFixes.Reset, CarryFixes.Reset,
	];
}
