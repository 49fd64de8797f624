using HarmonyLib;
using Peak.Afflictions;
using UnityEngine;

namespace UltimateAscent.Features;

/// <summary>
/// Ascent 21, the More Painful Luggage.
/// </summary>
/// <remarks>
/// Every luggage's usual reward, then the grade's harm on top of it, every time
/// a closed one is opened. The clown chest plays a trick instead. Luggage that
/// TFA spawned is left alone.
/// </remarks>
[HarmonyPatch(typeof(Luggage), nameof(Luggage.Interact_CastFinished))]
internal static class A21_PainfulLuggage
{
    /// <summary>
    /// How much of a status the clown chest's trick adds.
    /// </summary>
    internal const float TrickAmount = 0.45f;

    // The petrify and the blindness tricks' own numbers.
    internal const int TrickPetrify = 20;
    /// <summary>
    /// Given to Affliction_Blind as its total time.
    /// </summary>
    internal const float TrickBlindSeconds = 100f;

    /// <summary>The trick the next clown chest plays, when another ascent names it.</summary>
    internal static int? NextTrick;

    /// <summary>
    /// A prefix, so the state is still Closed here before the game opens the luggage, and the usual
    /// reward still follows.
    /// </summary>
    private static void Prefix(Luggage __instance, Character interactor)
    {
        if (!UltimateAscent.Core.Rules.Enabled(21) || !UltimateAscent.Core.Rules.Owns(interactor)
            || __instance.state != Luggage.LuggageState.Closed || UltimateAscent.Compat.Tfa.Spawned(__instance))
            return;
        CharacterAfflictions afflictions = interactor.refs.afflictions;
        // The clown chest plays a trick instead of hurting.
        if (__instance.CompareTag("ClownLuggage"))
        {
            // The clown chest adds neither injury nor curse, only its trick.
            ClownTrick(afflictions);
            return;
        }
        if (Pain(__instance, out float injury, out float curse))
        {
            afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, injury, fromRPC: false, playEffects: true, notify: true);
            // Only respawn chests and the scout statue carry a curse.
            if (curse > 0f) afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, curse, fromRPC: false, playEffects: true, notify: true);
        }
    }

    /// <summary>
    /// What a luggage costs, by its name: small, big and epic luggage hurt more
    /// in that order, respawn chests and the scout statue hurt most and curse
    /// too, anything else costs as much as big luggage. The clown chest costs
    /// nothing here; it plays <see cref="ClownTrick"/>.
    /// </summary>
    internal static bool Pain(Luggage luggage, out float injury, out float curse)
    {
        injury = 0f; curse = 0f;
        // The clown chest and a null luggage cost nothing, and the caller adds no harm.
        if (luggage == null || luggage.CompareTag("ClownLuggage")) return false;
        string name = luggage.gameObject.name;
        if (name.StartsWith("LuggageSmall")) injury = 0.06f;
        else if (name.StartsWith("LuggageBig")) injury = 0.1f;
        else if (name.StartsWith("LuggageEpic")) injury = 0.16f;
        else if (luggage is RespawnChest || name.StartsWith("scout statue")) { injury = 0.2f; curse = 0.06f; }
        else injury = 0.1f;
        // Every other luggage costs at least 0.06 injury, and unknown names cost 0.1.
        return true;
    }

    /// <summary>
    /// The trick named by <see cref="NextTrick"/>, once, or a random one.
    /// </summary>
    internal static int PickTrick()
    {
        // A named trick is used for one chest only, then it is cleared.
        if (NextTrick is int named) { NextTrick = null; return named; }
        // Thirteen values halved: each of the first six tricks is twice as
        // likely as blindness.
        return Random.Range(0, 13) / 2;
    }

    /// <summary>
    /// One of seven tricks: a status the game already models, petrification,
    /// or blindness.
    /// </summary>
    internal static void ClownTrick(CharacterAfflictions afflictions)
    {
        // Any value outside 0 to 5, a named one included, falls through to blindness.
        int trick = PickTrick();
        switch (trick)
        {
            case 0: Add(afflictions, CharacterAfflictions.STATUSTYPE.Drowsy); break;                 // very sleepy
            case 1: Add(afflictions, CharacterAfflictions.STATUSTYPE.Poison); break;                 // poison
            case 2: Add(afflictions, CharacterAfflictions.STATUSTYPE.Spores); break;                 // such abundant spores
            case 3: Add(afflictions, CharacterAfflictions.STATUSTYPE.Web); break;                    // a hero in a web
            case 4: ClownFlyTrap.Play(afflictions.character, A15_StrongerAilments.Raw(CharacterAfflictions.STATUSTYPE.PoisonIvy, TrickAmount)); break; // ivy
            case 5: afflictions.AddPetrify(TrickPetrify); break;                                     // petrification
            default:
                // Blindness is an affliction of its own, not a status value.
                Affliction_Blind blind = new Affliction_Blind();
                blind.totalTime = TrickBlindSeconds;
                afflictions.AddAffliction(blind);
                break;
        }
        Plugin.Debug($"Ascent 21: the clown chest's trick was #{trick}.");
    }

    private static void Add(CharacterAfflictions afflictions, CharacterAfflictions.STATUSTYPE type)
    {
        // The amount goes through A15_StrongerAilments.Raw rather than being added as 0.45
        // directly.
        afflictions.AddStatus(type, A15_StrongerAilments.Raw(type, TrickAmount),
            fromRPC: false, playEffects: true, notify: true);
    }
}
