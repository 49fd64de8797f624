/*
 * Appends Ascents 9 to 25 to the game's ascent list and writes their titles, descriptions and some
 * extra item, prompt and run-setting texts into the localization table. Ensure fills the list
 * slots from index 11 on, reuses the sash sprite of slot 10, and remembers every instance it
 * created so a repeated call can tell its own entries from anyone else's. When it succeeds it
 * fills the texts and sets Registered. From then on, a postfix on LoadMainTable writes the texts
 * again after each table load. EnsureDefault runs Ensure on the singleton asset and turns any
 * exception into a logged false.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Zorro.Core;
using UnityEngine;

namespace UltimateAscent.Core
{
    /// <summary>
    /// Adds the extra ascent levels to the game's ascent list.
    /// </summary>
    internal static class AscentCatalog
    {
        /// <summary>
        /// One ascent's description and sash color. Entries is indexed by level minus 9, so its
        /// seventeen rows cover levels 9 to 25.
        /// </summary>
        private readonly struct Entry
        {
            internal readonly string Description;
            internal readonly Color Color;

            internal Entry(string description, Color color)
            {
                Description = description;
                Color = color;
            }
        }

        // Ascents 9 to 25, in order.
        private static readonly Entry[] Entries = new[]
        {
            new Entry("The fog, the Kiln's lava and the Citadel's gloom start rising sooner and go faster.", new Color32(255, 166, 77, 255)),
            new Entry("Big and Explorer's luggage have a chance to contain only one item.", new Color32(255, 140, 64, 255)),
            new Entry("Rule zero is stricter.", new Color32(255, 115, 51, 255)),
            new Entry("Falling and helping people up make you drowsy.", new Color32(242, 92, 64, 255)),
            new Entry("Fall damage makes you drop everything.", new Color32(230, 72, 72, 255)),
            new Entry("Cold, drowsiness, poison, spores and heat apply more.", new Color32(217, 56, 80, 255)),
            new Entry("Items are worse.", new Color32(204, 46, 92, 255)),
            new Entry("Heat in the Caldera and drowsiness in the Gloom heal slower.", new Color32(191, 38, 106, 255)),
            new Entry("Hazards are more dangerous. Campfires are extremely hot.", new Color32(173, 33, 122, 255)),
            new Entry("The weather is more extreme.", new Color32(153, 31, 140, 255)),
            new Entry("No more revive statues, and reviving comes at a price.", new Color32(133, 31, 153, 255)),
            new Entry("Bing Bong calls upon an evil force if not given attention.", new Color32(112, 33, 163, 255)),
            new Entry("Suitcases are painful. Rarer luggage hurts more.", new Color32(92, 36, 168, 255)),
            new Entry("All status ailments have unique effects.", new Color32(74, 38, 163, 255)),
            new Entry("The sun is very hot.", new Color32(56, 38, 148, 255)),
            new Entry("Going unconscious is instant death.", new Color32(41, 33, 125, 255)),
            new Entry("All weather is present everywhere, at slightly less effect.", new Color32(20, 20, 20, 255)),
        };

        /// <summary>
        /// Tracked by reference, so a later Ensure accepts the instances it made itself and treats
        /// any other occupant of a slot as foreign.
        /// </summary>
        private static readonly HashSet<AscentData.AscentInstanceData> added = new HashSet<AscentData.AscentInstanceData>();
        internal static bool Registered { get; private set; }

        internal static string TitleKey(int level)
        {
            return "Ascent " + level;
        }

        internal static string DisplayTitle(int level)
        {
            return "Ascent " + level;
        }

        internal static string Description(int level)
        {
            // Level 9 reads Entries[0] and level 25 reads Entries[16]. Any level outside 9 to 25
            // throws IndexOutOfRangeException.
            return Entries[level - 9].Description;
        }

        /// <summary>
        /// Adds the ascents 9 to 25. Idempotently; it stops, without adding anything, when
        /// another mod already uses one of those slots.
        /// </summary>
        internal static bool Ensure(AscentData data)
        {
            if (data == null || data.ascents == null)
            {
                return false;
            }

            var ascents = data.ascents;
            // Slot 10 supplies the sash sprite, so the list needs at least 11 entries before
            // anything is appended.
            const int sashSlot = 10;
            if (ascents.Count <= sashSlot)
            {
                Plugin.Log.LogError($"The game's ascent list is shorter than expected ({ascents.Count} entries); extra ascents were not added.");
                return false;
            }

            AscentData.AscentInstanceData sashSource = ascents[sashSlot];
            for (int level = 9; level <= 25; level++)
            {
                // Level 9 goes to index 11 and level 25 to index 27. Indexes rise with the level,
                // so every check of an existing slot comes before any Add in the same call. An
                // abort therefore never leaves a partial set behind.
                int index = level + 2;
                if (index < ascents.Count)
                {
                    // A slot filled by something this class did not create stops the whole
                    // registration and logs that entry's title.
                    if (!added.Contains(ascents[index]))
                    {
                        Plugin.Log.LogError($"Ascent slot {level} is already used by \"{ascents[index]?.title}\" (another ascent mod?). Ultimate Ascent levels were not added.");
                        return false;
                    }
                    // This entry was added by an earlier call, so it is kept as it is.
                    continue;
                }

                Entry entry = Entries[level - 9];
                var instance = new AscentData.AscentInstanceData
                {
                    title = TitleKey(level),
                    titleReward = string.Empty,
                    description = entry.Description,
                    color = entry.Color,
                    sashSprite = sashSource.sashSprite,
                };
                // Add appends at Count, which equals index here: every lower slot either existed
                // already or was appended on an earlier pass of this loop.
                ascents.Add(instance);
                added.Add(instance);
            }

            // Texts are written before Registered is set, and only a registered catalog has its
            // texts restored by the LoadMainTable postfix.
            AddTexts();
            Registered = true;
            return true;
        }

        internal static bool EnsureDefault()
        {
            try
            {
                // Errors from reaching the singleton asset or from Ensure are logged, and the
                // result is false.
                return Ensure(SingletonAsset<AscentData>.Instance);
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogError("Could not register the extra ascents: " + error);
                return false;
            }
        }

        private static bool textsAdded;

        private static void AddTexts()
        {
            Dictionary<string, List<string>> table = LocalizedText.mainTable;
            // The early return needs both conditions: texts were written before, and the level 9
            // title key is still in the table. After a table reload that key is gone, so every
            // text is written again.
            if (textsAdded && table.ContainsKey(TitleKey(9).ToUpperInvariant()))
            {
                return;
            }

            for (int level = 9; level <= 25; level++)
            {
                Entry entry = Entries[level - 9];
                Put(table, TitleKey(level), DisplayTitle(level).ToUpperInvariant());
                // The description is stored under the key that LocalizedText derives from the
                // title key.
                Put(table, LocalizedText.GetDescriptionIndex(TitleKey(level)), entry.Description.ToUpperInvariant());
            }

            foreach (var pair in ItemNames)
            {
                // Item names are stored in upper case in every language. Names with an entry in
                // Russian get that translation in the Russian column.
                Put(table, pair.Key, pair.Value.ToUpperInvariant(), Russian.TryGetValue(pair.Key, out string russian) ? russian.ToUpperInvariant() : null);
            }
            foreach (var pair in Prompts)
            {
                // A prompt is written only when its key is missing, so an existing row for that
                // key is left untouched.
                if (!table.ContainsKey(pair.Key.ToUpperInvariant()))
                {
                    Put(table, pair.Key, pair.Value, Russian.TryGetValue(pair.Key, out string russian) ? russian : null);
                }
            }
            // If the first column of any row reads "SCORPIONS", the threat labels and the ascent
            // label below are written in upper case as well.
            bool scorpions = false;
            foreach (List<string> line in table.Values)
                if (line.Count > 0 && line[0] == "SCORPIONS")
                { scorpions = true; break; }
            // The tuple's first and last elements are ignored here. Only the key and the two texts
            // are used.
            foreach ((RunSettings.SETTINGTYPE type, string key, string english, string russian, RunSettings.SETTINGTYPE unused) in UltimateAscent.Features.CustomRunThreats.Threats)
                Put(table, key, scorpions ? english.ToUpperInvariant() : english, scorpions ? russian.ToUpperInvariant() : russian);
            Put(table, UltimateAscent.Features.CustomRunAscent.LabelKey, scorpions ? "ASCENT" : "Ascent", scorpions ? "ВОСХОЖДЕНИЕ" : "Восхождение");

            textsAdded = true;
        }

        private static void Put(Dictionary<string, List<string>> table, string key, string text, string russian = null)
        {
            // Each row gets one column per value of the Language enum. The Russian column takes
            // the russian text when one is given; every other column takes text.
            int languages = System.Enum.GetValues(typeof(LocalizedText.Language)).Length;
            var line = new List<string>(languages);
            for (int language = 0; language < languages; language++)
            {
                line.Add(language == (int)LocalizedText.Language.Russian && russian != null ? russian : text);
            }
            // The key is upper-cased, and any existing row for it is replaced.
            table[key.ToUpperInvariant()] = line;
        }

        internal static readonly Dictionary<string, string> ItemNames = new Dictionary<string, string>
        {
            ["NAME_LIGHTWEIGHT PARASOL"] = "Lightweight Parasol",
            ["NAME_CLIMBING CHALK"] = "Climbing Chalk",
            ["NAME_WONDERBERRY"] = "Wonderberry",
            ["NAME_TOXIC DRINK"] = "Toxic Drink",
            ["NAME_CHERRY LOLLIPOP"] = "Cherry Lollipop",
            ["NAME_SPRUCE BRANCH"] = "Spruce Branch",
            ["NAME_VANILLA WAFERS"] = "Vanilla Wafers",
            ["NAME_SIX-SLOT BACKPACK"] = "Six-Slot Backpack",
            ["NAME_CRAB"] = "Crab",
            ["NAME_CRAB LEG"] = "Crab Leg",
        };

        internal static readonly Dictionary<string, string> Russian = new Dictionary<string, string>
        {
            ["NAME_LIGHTWEIGHT PARASOL"] = "Легкий зонтик",
            ["NAME_CLIMBING CHALK"] = "Магнезия",
            ["NAME_WONDERBERRY"] = "Чудника",
            ["NAME_TOXIC DRINK"] = "Токсичный напиток",
            ["NAME_CHERRY LOLLIPOP"] = "Вишневый леденец",
            ["NAME_SPRUCE BRANCH"] = "Еловая ветка",
            ["NAME_VANILLA WAFERS"] = "Ванильные вафли",
            ["NAME_SIX-SLOT BACKPACK"] = "Рюкзак на шесть мест",
            ["NAME_CRAB"] = "Краб",
            ["NAME_CRAB LEG"] = "Крабовая ножка",
            ["SWING"] = "ударить",
        };

        internal static readonly Dictionary<string, string> Prompts = new Dictionary<string, string>
        {
            ["SWING"] = "swing",
        };

        /// <summary>
        /// This postfix runs after every LoadMainTable call and restores the texts once
        /// registration has succeeded.
        /// </summary>
        [HarmonyPatch(typeof(LocalizedText), nameof(LocalizedText.LoadMainTable))]
        private static class KeepTexts
        {
            private static void Postfix()
            {
                if (Registered) AddTexts();
            }
        }
    }
}
