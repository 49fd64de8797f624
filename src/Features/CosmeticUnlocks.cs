using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace UltimateAscent.Features {
    // Cosmetics earned by reaching the peak under challenge conditions. They are kept in the mod's
    // save and shown one after another on the end-of-run screen, after the badges.
    //   - "vrheadset": Blind Mode on for the whole climb.
    //   - "orangespacesuit": the Astronaut suit and helmet worn for the whole climb, with Hot Mode on
    //     below ascent 23 or on ascent 23 and up.
    //   - "painsash": every modifier on for the whole climb on ascent 25, won via the nadir.
    //   - "burntskin": every modifier on for the whole climb on ascent 23-25, won via the nadir.
    // Nothing is earned on a run that blocks achievements.
    internal static class CosmeticUnlocks {
        internal const string VrHeadset = "vrheadset";
        internal const string OrangeSpacesuit = "orangespacesuit";
        internal const string PainSash = "painsash";
        internal const string BurntSkin = "burntskin";
        internal const int BurntSkinFrom = 23;
        private const string SaveKey = "unlocked";
        private const float IconScale = 0.75f;
        private static readonly Color PainSashBanner = new Color(0.45f, 0.06f, 0.08f, 1f);

        // Unlocked before, as kept in the mod's save.
        internal static bool Has(string unlock) {
            return System.Array.IndexOf(ModSave.Get(SaveKey).Split(','), unlock) >= 0;
        }

        // Newly unlocked this run, awaiting its showing on the statistics.
        internal static readonly List<string> NewThisClimb = new List<string>();

        /// <summary>
        /// Does nothing if the unlock is already saved, so a repeat earns no showing.
        /// </summary>
        private static void Add(string unlock) {
            if (Has(unlock)) {
                return;
            }
            string saved = ModSave.Get(SaveKey);
            // The save holds a comma-separated list, so unlock names must not contain commas.
            ModSave.Set(SaveKey, saved.Length == 0 ? unlock : saved + "," + unlock);
            NewThisClimb.Add(unlock);
            Plugin.Log.LogInfo("Cosmetics unlocked: " + unlock + ".");
        }

        // The ascent dialog's reward note: the pain sash on ascent 25 while it is still locked.
        internal static bool Reward(int ascent, out string name, out Color banner) {
            bool russian = LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.Russian;
            name = russian ? "ЛЕНТА БОЛИ" : "PAIN SASH";
            banner = PainSashBanner;
            // The name and banner are always set, but they are meant to be used only when this
            // returns true.
            return ascent == 25
                && !Has(PainSash);
        }

        internal static string Requirement(string unlock) {
            bool russian = LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.Russian;
            // Any name other than the three checked falls through to the astronaut requirement.
            string requirement = unlock == VrHeadset ? russian
                    ? "Доберитесь до вершины, не выключая Слепой режим весь подъём."
                    : "Reach the peak with Blind Mode on for the whole climb."
                : unlock == CosmeticUnlocks.PainSash ? russian
                    ? "Доберитесь до вершины на Восхождении 25"
                        + " со всеми включёнными модификаторами."
                    : "Reach the peak on ascent 25 with all modifiers on."
                : unlock == CosmeticUnlocks.BurntSkin ? russian
                    ? "Доберитесь до вершины на Восхождении " + BurntSkinFrom
                        + " или выше со всеми включёнными модификаторами."
                    : "Reach the peak on ascent " + BurntSkinFrom
                        + " or higher with all modifiers on."
                : russian
                    ? "Доберитесь до вершины в костюме и шлеме астронавта с Жарким режимом (или на "
                        + BurntSkinFrom + "+)."
                    : "Reach the peak in the Astronaut suit and helmet with Hot Mode on"
                        + " (or on ascent " + BurntSkinFrom + "+).";
            return "<color=#4A8FE7>ULTIMATE ASCENT:</color> " + requirement;
        }

        // The local climb so far.
        private static bool climbing;
        private static bool blindAllClimb, hotAllClimb, astronautAllClimb, allModifiersAllClimb;
        private static float nextLook;

        internal static bool WearsAstronaut() {
            Customization data = Singleton<Customization>.Instance;
            // Outside a room this is always false, which also clears the astronaut flag at the
            // next sample.
            if (data == null || !PhotonNetwork.InRoom) {
                return false;
            }
            CharacterCustomizationData worn = GameHandler.GetService<PersistentPlayerDataService>()
                .GetPlayerData(PhotonNetwork.LocalPlayer).customizationData;
            int outfit = worn.currentOutfit;
            int hat = worn.currentHat;
            // Both the suit and the helmet must be worn, looked up by asset name with their
            // indexes bounds-checked.
            return outfit >= 0 && outfit < data.fits.Length && data.fits[outfit] != null
                && data.fits[outfit].name == ModCosmetics.AstronautFit
                && hat >= 0 && hat < data.hats.Length && data.hats[hat] != null
                && data.hats[hat].name == ModCosmetics.AstronautHat;
        }

        internal static void Tick() {
            if (!Rules.InRun) {
                climbing = false;
                return;
            }
            if (Character.localCharacter == null) {
                return;
            }
            // The flags are seeded once per run, at the first tick that has a local character.
            // Leaving the run clears climbing, so the next run seeds afresh.
            if (!climbing) {
                climbing = true;
                NewThisClimb.Clear();
                // On a run that blocks achievements every flag starts false, and the &= below
                // keeps it false.
                bool confirmed = !RunSettings.blockingAchievements;
                blindAllClimb = confirmed && ChallengeModes.Blind;
                hotAllClimb = confirmed && ChallengeModes.Hot;
                astronautAllClimb = confirmed && WearsAstronaut();
                allModifiersAllClimb = confirmed && AllModifiersOn();
                nextLook = 0f;
            }
            // Samples at most once a second of unscaled time, so pausing or a changed time scale
            // does not stretch the gap. A condition turned off and back on between two samples
            // goes unseen.
            if (Time.unscaledTime < nextLook) {
                return;
            }
            nextLook = Time.unscaledTime + 1f;
            // The flags only ever go from true to false. One sample with a condition off loses
            // that unlock for the rest of the climb.
            blindAllClimb &= ChallengeModes.Blind;
            hotAllClimb &= ChallengeModes.Hot;
            astronautAllClimb &= WearsAstronaut();
            allModifiersAllClimb &= AllModifiersOn();
        }

        // The climb so far, for progress readouts.
        internal static bool AllModifiersAllClimb { get { return allModifiersAllClimb; } }

        // Every current modifier on: none of them is listed as off.
        internal static bool AllModifiersOn() {
            return ModifiersLabel.Off().Count == 0;
        }

        internal static string State {
            get { return "blind " + blindAllClimb + ", hot " + hotAllClimb
                    + ", astronaut " + astronautAllClimb
                    + ", all modifiers " + allModifiersAllClimb; }
        }

        // On winning: which unlocks this climb earns.
        internal static void Won(bool inNadir) {
            if (!climbing || RunSettings.blockingAchievements) {
                return;
            }
            // The current state is checked again because the last sample can be up to a second
            // old.
            if (blindAllClimb && ChallengeModes.Blind) {
                Add(VrHeadset);
            }
            // The heat: rule 23 on, or Hot Mode kept on for the whole climb below ascent 23.
            bool heatIn = Rules.Enabled(BurntSkinFrom)
                || hotAllClimb && ChallengeModes.Hot && Ascents._currentAscent < BurntSkinFrom;
            if (astronautAllClimb && WearsAstronaut() && heatIn) {
                Add(OrangeSpacesuit);
            }
            // Only a nadir win counts for the all-modifier unlocks.
            bool allModifiers = inNadir && allModifiersAllClimb && AllModifiersOn();
            // On ascent 25 both the pain sash and the burnt skin are added. On ascent 23 or 24
            // only the burnt skin is.
            if (allModifiers && Ascents._currentAscent == 25) {
                Add(PainSash);
            }
            if (allModifiers && Ascents._currentAscent >= BurntSkinFrom
                    && Ascents._currentAscent <= 25) {
                Add(BurntSkin);
            }
        }

        // The showing, after the game's badges: each new cosmetic one at a time.
        private static IEnumerator After(IEnumerator badges, EndScreen screen) {
            // Every value the game yields is passed on, so its own waits and timing are kept.
            while (badges.MoveNext()) {
                yield return badges.Current;
            }
            // The list is copied and emptied before anything is shown, so a second run of the
            // badge routine shows nothing again.
            var toShow = new List<string>(NewThisClimb);
            NewThisClimb.Clear();
            // Each option gets an icon among the badges, then the game's own cosmetic unlock
            // presentation with that option as its subject.
            foreach (string unlock in toShow) {
                // One unlock can stand for several options, and each gets its own icon and window.
                foreach (CustomizationOption option in ModCosmetics.OptionsOf(unlock)) {
                    ShowIcon(screen, option);
                    yield return new WaitForSeconds(0.2f);
                    yield return Unlocked(screen, option);
                    yield return new WaitForSeconds(0.2f);
                }
            }
        }

        internal static IEnumerator Unlocked(EndScreen screen, CustomizationOption option) {
            IEnumerator window = screen.CosmeticUnlockRoutine(option);
            bool titled = false;
            while (window.MoveNext()) {
                // The title is set after the game's routine has taken its first step, so it
                // replaces the game's text. Only that first step tries, and other types keep the
                // game's title.
                if (!titled && screen.cosmeticUnlockTitle != null) {
                    // Sash unlocks say "NEW SASH" and skin unlocks "NEW LOOK"; a skin's icon
                    // carries its tint.
                    if (option.type == Customization.Type.Sash) {
                        screen.cosmeticUnlockTitle.text = LocalizedText.GetText("NEWSASH");
                    } else if (option.type == Customization.Type.Skin) {
                        screen.cosmeticUnlockTitle.text = LocalizedText.GetText("NEWLOOK");
                    }
                    if (screen.cosmeticUnlockIcon != null) {
                        screen.cosmeticUnlockIcon.color = option.type == Customization.Type.Skin
                            ? option.color : Color.white;
                    }
                }
                titled = true;
                yield return window.Current;
            }
        }

        // A copy of the screen's badge showing the new cosmetic's icon, scaled down; the copy's
        // badge component is removed so only its visuals stay.
        private static void ShowIcon(EndScreen screen, CustomizationOption option) {
            if (screen.badge == null || screen.badgeParentTF == null) {
                return;
            }
            BadgeUI badge = Object.Instantiate(screen.badge, screen.badgeParentTF);
            badge.name = "UltimateAscentCosmetic " + option.name;
            badge.gameObject.SetActive(true);
            badge.icon.texture = option.texture;
            badge.icon.color = option.type == Customization.Type.Skin
                ? option.color : Color.white;
            if (option.type == Customization.Type.Skin) {
                // Only skins get the tint kept every frame.
                badge.icon.gameObject.AddComponent<KeepTint>().Colour = option.color;
            }
            badge.icon.enabled = true;
            badge.icon.transform.localScale = Vector3.one * IconScale;
            if (badge.blank != null) {
                badge.blank.enabled = false;
            }
            if (badge.canvasGroup != null) {
                badge.canvasGroup.alpha = 1f;
            }
            // This removes only the BadgeUI component, and the copy's object and visuals stay on
            // the screen.
            Object.Destroy(badge);
        }

        [HarmonyPatch(typeof(CharacterStats), "Win")]
        private static class OnWinning {
            static void Postfix(CharacterStats __instance) {
                // Win can run for other characters, but only the local player's win counts.
                if (__instance.character != null && __instance.character.IsLocal) {
                    Won(__instance.wonViaNadir);
                }
            }
        }

        // The showing is appended to the end of the screen's badge routine.
        [HarmonyPatch(typeof(EndScreen), "BadgeRoutine")]
        private static class InTheStatistics {
            static void Postfix(EndScreen __instance, ref IEnumerator __result) {
                // The game's routine does not start until it is stepped, so wrapping it here runs
                // the badges first.
                __result = After(__result, __instance);
            }
        }
    }

    // Reapplies the tint after other updates each frame, keeping the image's own alpha.
    internal sealed class KeepTint : MonoBehaviour {
        internal Color Colour;
        private RawImage image;

        private void LateUpdate() {
            if (image == null) {
                image = GetComponent<RawImage>();
            }
            if (image != null) {
                // The image's alpha is left alone so fades still apply.
                image.color = new Color(Colour.r, Colour.g, Colour.b, image.color.a);
            }
        }
    }
}
