namespace UltimateAscent.Core;

using Features;
using Photon.Pun;
using Zorro.Core;
using UnityEngine.SceneManagement;

/// <summary>
/// Whether the climb is actually being played, and what level it is at.
///
/// Every feature above ascent 8 asks one of these, so the rule lives in one
/// place. The active scene's name is kept here too.
/// </summary>
static class Rules
{
	/// <summary>True once the player is somewhere a run is played, as opposed to the airport or a menu.</summary>
	internal static bool InRun { get; private set; }

	/// <summary>
	/// Whether the ascent number applies: always outside a custom run, and inside one
	/// only when the custom-run ascent option is on.
	/// </summary>
	internal static bool ByAscent => !RunSettings.IsCustomRun || CustomRunAscent.On;

	/// <summary>The run's ascent number, or 0 when ours does not apply.</summary>
	internal static int Level => InRun && ByAscent ? Ascents._currentAscent : 0;

	/// <summary>Ascent 9 and above, the ones this mod owns.</summary>
	internal static bool InExtraAscent => Plugin.Ready && InRun && ByAscent && Ascents._currentAscent >= 9;

	/// <summary>Whether this ascent counts, as far as the host is concerned too.</summary>
	internal static bool Enabled(int level) => Plugin.Ready && InRun && ByAscent && Ascents._currentAscent >= level && HostOptions.AscentOn(level);

	/// <summary>Ascent 17, where hazards are more dangerous.</summary>
	internal const int InjuryHazards = 17;

	/// <summary>Ascents asked for by the name of their rule.</summary>
	internal static class Id
	{
		/// <summary>Ascent 17, where campfires are extremely hot, and so are burned items.</summary>
		internal const int BurnedItems = 17;
	}

	/// <summary>
	/// Whether a vanilla threat is part of this run. Outside a custom run it always
	/// is; inside one it follows the run's own setting.
	/// </summary>
	internal static bool Hazard(RunSettings.SETTINGTYPE threat) => !RunSettings.IsCustomRun || RunSettings.GetValue(threat, false) != 0;

	/// <summary>Whether this character is the one controlled on this client.</summary>
	internal static bool Owns(Character character)
	{
		// A null character is never owned.
		return character != null && character.IsLocal;
	}

	/// <summary>Whether this client takes the decisions: offline, or the room's master client.</summary>
	internal static bool IsHost => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

	/// <summary>Keeps the active scene's name and whether a run is played in it.</summary>
	internal static void OnActiveSceneChanged(Scene scene)
	{
		// A null name becomes empty, which never counts as a run. Names are matched exactly, so
		// any other scene name counts as a run.
		activeScene = scene.name ?? "";

		// Anything but the airport and the menus.
		InRun = activeScene.Length > 0 && activeScene != "Airport" && activeScene != "Title" && activeScene != "MainMenu";
	}

	internal static string ActiveScene => activeScene;

	/// <summary>
	/// Starts empty and is only set from a non-null name, so ActiveScene never returns null.
	/// </summary>
	static string activeScene = "";
}

/// <summary>Ascent 14, where cold, drowsiness, poison, spores and heat apply more.</summary>
static class Flag
{
	internal const int Overheat = 14;
}

/// <summary>Ascent 17, where hazards, the mushroom zombies among them, are more dangerous.</summary>
static class Rule
{
	/// <summary>A zombie takes more of the Ritual Dagger's stabs.</summary>
	internal const int WormIsBigger = 17;

	/// <summary>The zombies share the scouts out among themselves.</summary>
	internal const int GlobalNetwork = 17;
}

/// <summary>What the Alpine loot tables are cast from.</summary>
static class Cast
{
	/// <summary>Ascent 10, which changes what big luggage holds.</summary>
	internal const int Mutators = 10;

	/// <summary>The custom run's option that randomises the items.</summary>
	internal const RunSettings.SETTINGTYPE Randomize = RunSettings.SETTINGTYPE.RandomizeItems;
}
