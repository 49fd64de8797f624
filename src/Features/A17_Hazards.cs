using System;
using HarmonyLib;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features
{
    /// <summary>
    /// Ascent 17: the eruptions on the Caldera's trail, put up for every player; the darkness
    /// after the fruit; the switch that stops poison healing; and the Energy Drink's own burst.
    /// </summary>
    internal static class A17_Hazards
    {
        private const string EruptMessage = "a17-eruption";   // at (Vector3)

        // The fruit that brings on the darkness, matched by the start of the object's name.
        private const string Fruit = "Berrynana";

        /// <summary>
        /// While set, poison does not heal on this client's own character (StatusRecovery reads it).
        /// </summary>
        internal static bool PoisonHealingBlocked;

        /// <summary>
        /// The Kiln's spawner, whose eruption is put up on the trail; searched again after Reset.
        /// </summary>
        private static EruptionSpawner spawner;
        private static bool warned;

        internal static void Listen()
        {
            // Messages with a missing or mistyped spot are ignored.
            Net.Handle(EruptMessage, args => { if (args.Length > 0 && args[0] is Vector3 at) Show(at); });
        }

        internal static void Tick()
        {
            // The trail's eruptions follow the custom run's Eruptions threat, as the other threats
            // follow theirs.
            if (Rules.Hazard(CustomRunThreats.Eruptions)) CalderaPathEruptions.Tick();
        }

        internal static void Reset()
        {
            spawner = null;
            warned = false;
        }

        // The host's roll goes to everyone, and each player puts the eruption up on their own
        // machine, where it works on their own character.
        internal static void Erupt(Vector3 at) => Net.SendAll(EruptMessage, at);

        private static void Show(Vector3 at)
        {
            if (spawner == null) spawner = UnityEngine.Object.FindAnyObjectByType<EruptionSpawner>(FindObjectsInactive.Include);
            if (spawner == null || spawner.eruption == null)
            {
                // Warned once a scene, not at every eruption.
                if (!warned) Plugin.Log.LogWarning("Ascent 17: no eruption was found to put up on the Caldera's trail.");
                warned = true;
                return;
            }
            // The eruption may be an inactive template, so the copy is switched on.
            UnityEngine.Object.Instantiate(spawner.eruption, at, Quaternion.identity).SetActive(true);
        }

        // The Energy Drink spawns a copy of its burst kept for it alone, so the game's burst is no
        // longer shared with it. Without the drink or its burst nothing changes.
        internal static void OwnEnergyDrinkBurst()
        {
            if (!ItemDatabase.TryGetItem(ToxicDrink.EnergyDrinkPrefab, out Item drink) || drink == null) return;
            Action_Spawn burst = drink.GetComponent<Action_Spawn>();
            if (burst != null && burst.objectToSpawn != null)
                burst.objectToSpawn = ModItems.Keep(burst.objectToSpawn, burst.objectToSpawn.name);
        }

        // After the fruit is eaten, its eater's screen darkens.
        [HarmonyPatch(typeof(Action_RestoreHunger), "RunAction")]
        private static class AfterTheFruit
        {
            private static void Postfix(Action_RestoreHunger __instance)
            {
                Character character = __instance.character;
                // Remote eaters are darkened on their own client.
                if (Rules.Enabled(17) && character != null && character.IsLocal && __instance.item != null
                    && __instance.item.gameObject.name.StartsWith(Fruit, StringComparison.Ordinal))
                    A17_BananaDarkness.Begin();
            }
        }
    }
}
