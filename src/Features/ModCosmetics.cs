/*
 * Adds the mod's five cosmetic pieces to the game's option arrays and keeps each
 * CustomizationRefs's hat models and sash materials lined up with the new indices. Ensure builds
 * the pieces once for each Customization instance and records where each one landed. Harmony
 * prefixes call Ensure before anything reads the arrays, and Dress updates the refs of the scout
 * and of the passport dummy before their look is applied. Choose and Wear take over the game's
 * setters for the mod's indices, write them into the local player's customization data and
 * remember the piece's key in ModSave. Restore puts that key back after the Steam load, and
 * Requirement shows a timed passport label explaining how to unlock a locked piece.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UltimateAscent.Core;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace UltimateAscent.Features
{
    /// Adds the mod's own cosmetics: an Orange Spacesuit with an orange helmet, a VR headset, the
    /// Pain Sash and the Burnt Skin. They are unlocked through the mod's own unlocks rather than the
    /// game's achievements.
    ///
    /// The game keeps Customization's option arrays (hats, fits, sashes, skins) and each
    /// CustomizationRefs's arrays (playerHats, sashAscentMaterials) in lock step: index i of one is
    /// paired with index i of the other. So the pieces are appended to the options, and their models
    /// and materials are put into each refs at the same index.
    ///
    /// If any piece is missing (a game update renamed one), the mod logs it and the cosmetics stay
    /// absent rather than mismatching.
    internal static class ModCosmetics
    {
        /// <summary>
        /// One added cosmetic: its save key, the unlock that gates it, its slot, the option made
        /// for it and where that option sits in its slot's array.
        /// </summary>
        private sealed class Piece
        {
            /// <summary>
            /// Stored in ModSave under the slot's key by Wear and matched again by Restore and
            /// IndexOf.
            /// </summary>
            internal string Key;
            internal string Unlock;
            internal Customization.Type Type;
            /// The name of the game's model the piece reuses, found beside the first hat model;
            /// null when the option carries its own look.
            internal string Model;
            /// The embedded icon's resource name.
            internal string Icon;
            /// <summary>
            /// Made once and then reused each time Ensure rebuilds the arrays, so PieceOf can find
            /// it by reference.
            /// </summary>
            internal CustomizationOption Option;
            /// <summary>
            /// Stays -1 until Ensure places the option. PieceAt, Restore and DressSash treat a
            /// negative index as not placed.
            /// </summary>
            internal int Index = -1;
        }
        /// <summary>
        /// Shares the OrangeSpacesuit unlock with the suit, so OptionsOf for that unlock yields
        /// both. Ensure also takes the orange suit material from this model's second material slot.
        /// </summary>
        private static readonly Piece OrangeHelmet = new Piece
        {
            Key = "orangehelmet", Unlock = CosmeticUnlocks.OrangeSpacesuit, Type = Customization.Type.Hat,
            Model = "SpaceHelmet Orange", Icon = "OrangeHelmet_icon.png"
        };
        private static readonly Piece VrHeadset = new Piece
        {
            Key = "vrheadset", Unlock = CosmeticUnlocks.VrHeadset, Type = Customization.Type.Hat,
            Model = "VRHeadset", Icon = "VRHeadset_icon.png"
        };
        /// <summary>
        /// Has no Model because its look comes from the copied astronaut fit's materials.
        /// </summary>
        private static readonly Piece OrangeSpacesuit = new Piece
        {
            Key = "orangespacesuit", Unlock = CosmeticUnlocks.OrangeSpacesuit, Type = Customization.Type.Fit,
            Icon = "OrangeSpacesuit_icon.png"
        };
        private static readonly Piece PainSashPiece = new Piece
        {
            Key = "painsash", Unlock = CosmeticUnlocks.PainSash, Type = Customization.Type.Sash,
            Icon = "PainSash_icon.png"
        };
        /// <summary>
        /// Has no Icon, so the copied skin keeps the texture of the skin it was copied from.
        /// </summary>
        private static readonly Piece BurntSkinPiece = new Piece
        {
            Key = BurntSkinKey, Unlock = CosmeticUnlocks.BurntSkin, Type = Customization.Type.Skin
        };
        internal const string BurntSkinKey = "burntskin";
        internal const string AstronautFit = "Fit_Astronaut";
        internal const string AstronautHat = "Hat_26_Astronaut";

        /// <summary>
        /// Restore wears the first piece in this order that matches, and OptionsOf yields pieces in
        /// this order.
        /// </summary>
        private static readonly Piece[] Pieces = { OrangeHelmet, VrHeadset, OrangeSpacesuit, PainSashPiece, BurntSkinPiece };

        /// <summary>
        /// This is an iterator, so Ensure only runs when enumeration starts. Pieces whose option
        /// could not be built, for example when the game has no sashes, are left out.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<CustomizationOption> OptionsOf(string unlock)
        {
            Ensure();
            foreach (Piece piece in Pieces)
                if (piece.Unlock == unlock && piece.Option != null)
                    yield return piece.Option;
        }

        /// <summary>
        /// Returns -1 for an unknown key or for a piece that Ensure has not placed yet.
        /// </summary>
        internal static int IndexOf(string key)
        {
            Ensure();
            foreach (Piece piece in Pieces)
                if (piece.Key == key)
                    return piece.Index;
            return -1;
        }

        /// <summary>
        /// Matches by reference only, so a copy of a piece's option that happens to share its name
        /// is not counted as that piece.
        /// </summary>
        private static Piece PieceOf(CustomizationOption option)
        {
            if (option == null)
                return null;
            foreach (Piece piece in Pieces)
                if (piece.Option == option)
                    return piece;
            return null;
        }

        /// <summary>
        /// The index &gt;= 0 test stops a request for -1 from matching a piece that was never
        /// placed.
        /// </summary>
        private static Piece PieceAt(Customization.Type type, int index)
        {
            foreach (Piece piece in Pieces)
                if (piece.Type == type && piece.Index == index && index >= 0)
                    return piece;
            return null;
        }

        /// <summary>
        /// The Customization instance that was last extended. When the singleton is replaced by a
        /// new instance, Ensure runs again on the new one, while repeat calls on the same instance
        /// do nothing.
        /// </summary>
        private static Customization extended;
        /// <summary>
        /// Once set, Ensure gives up for the rest of the session, so a missing game piece is logged
        /// only once.
        /// </summary>
        private static bool failed;

        internal static void Ensure()
        {
            Customization customization = Singleton<Customization>.Instance;
            // Returns early while the game's arrays are not ready yet. In that case extended is
            // not set, so a later call tries again.
            if (failed || customization == null || customization == extended
                || customization.hats == null || customization.fits == null)
                return;
            // Set before the try block, so even a run that throws is not repeated for this
            // instance.
            extended = customization;
            try
            {
                // The astronaut fit is found by its asset name, because the orange suit is built
                // as a copy of it.
                CustomizationOption astronaut = Array.Find(customization.fits, fit =>
                    fit != null && fit.name == AstronautFit);
                CustomizationRefs refs = ScoutRefs();
                Renderer orangeHelmet = refs != null
                    ? Model(refs, OrangeHelmet.Model)
                    : null;
                // The orange suit material is the second shared material of the orange helmet
                // model that sits beside the scout's hat models.
                Material orange = orangeHelmet != null && orangeHelmet.sharedMaterials.Length > 1
                    ? orangeHelmet.sharedMaterials[1] : null;
                // The throw happens before any array is reassigned, so a failure leaves the game's
                // options untouched.
                if (astronaut == null || orange == null)
                    throw new InvalidOperationException(
                        $"the game's pieces are missing (Astronaut suit {astronaut != null}, orange suit material {orange != null})");

                // Pieces appended on an earlier run are removed first, so the count below covers
                // only the game's own hats.
                List<CustomizationOption> hats = new List<CustomizationOption>(customization.hats);
                hats.RemoveAll(hat => PieceOf(hat) != null);
                // Example: with 30 game hats, hatsBefore is 30, the helmet becomes hat 30 and the
                // headset becomes hat 31.
                hatsBefore = hats.Count;
                foreach (Piece piece in new[] { OrangeHelmet, VrHeadset })
                {
                    // Two hats to append: the orange helmet and the VR headset, both reusing a
                    // model the scout already carries.
                    if (piece.Option is null)
                        piece.Option = NewOption(piece, Customization.Type.Hat);
                    piece.Index = hats.Count;
                    hats.Add(piece.Option);
                }
                customization.hats = hats.ToArray();
                // DressHats inserts two models at hatsBefore, so any fit that points at a hat
                // model at or past that point is moved up by two. For example, 32 becomes 34. The
                // set makes sure each fit is moved only once, even when Ensure runs again for a
                // new Customization.
                foreach (CustomizationOption fit in customization.fits)
                    if (fit != null && fit.overrideHat && fit.overrideHatIndex >= hatsBefore
                        && movedHoods.Add(fit))
                        fit.overrideHatIndex += 2;
                if (OrangeSpacesuit.Option == null)
                {
                    // The astronaut suit's fit on the orange material, with the helmet worn with
                    // it re-skinned orange and no achievement required.
                    CustomizationOption option = UnityEngine.Object.Instantiate(astronaut);
                    option.name = "UA_Fit_OrangeSpacesuit";
                    // Keeps Unity from destroying this runtime-made asset when it unloads unused
                    // assets.
                    option.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    // The game's requirements are cleared so they do not gate the piece. The
                    // Locked postfix decides the locked state instead.
                    option.requiredAchievement = ACHIEVEMENTTYPE.NONE;
                    option.requiresAscent = false;
                    option.customRequirement = CustomizationOption.CUSTOMREQUIREMENT.None;
                    option.fitMaterial = orange;
                    option.fitMaterialOverrideHat = OrangeCap(astronaut.fitMaterialOverrideHat, orange);
                    // If the embedded icon is missing, the astronaut fit's icon is used.
                    option.texture = Icon(OrangeSpacesuit.Icon) ?? astronaut.texture;
                    OrangeSpacesuit.Option = option;
                }
                List<CustomizationOption> fits = new List<CustomizationOption>(customization.fits);
                fits.RemoveAll(fit => PieceOf(fit) != null);
                // After the old copies are removed, the suit always goes last. With 20 game fits
                // it becomes fit 20.
                OrangeSpacesuit.Index = fits.Count;
                fits.Add(OrangeSpacesuit.Option);
                customization.fits = fits.ToArray();
                // The Pain Sash is a copy of the last sash with its own icon; its material in each
                // refs is put in by DressSash.
                List<CustomizationOption> sashes = new List<CustomizationOption>(customization.sashes ?? Array.Empty<CustomizationOption>());
                sashes.RemoveAll(sash => PieceOf(sash) != null);
                // Needs a last sash that is not null. Without one, the Pain Sash is never made,
                // its index stays -1 and DressSash does nothing.
                if (PainSashPiece.Option == null && sashes.Count > 0 && sashes[sashes.Count - 1] != null)
                {
                    CustomizationOption option = UnityEngine.Object.Instantiate(sashes[sashes.Count - 1]);
                    option.name = "UA_Sash_PainSash";
                    option.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    option.requiredAchievement = ACHIEVEMENTTYPE.NONE;
                    option.requiredSteamStat = STEAMSTATTYPE.INVALID;
                    option.requiresAscent = false;
                    option.customRequirement = CustomizationOption.CUSTOMREQUIREMENT.None;
                    option.texture = Icon(PainSashPiece.Icon) ?? option.texture;
                    PainSashPiece.Option = option;
                }
                // The sash array is only reassigned when the piece exists, so a null sash array
                // from the game stays null.
                if (PainSashPiece.Option != null)
                {
                    PainSashPiece.Index = sashes.Count;
                    sashes.Add(PainSashPiece.Option);
                    customization.sashes = sashes.ToArray();
                }
                // The Burnt Skin is a copy of the last skin in the burnt colour.
                List<CustomizationOption> skins = new List<CustomizationOption>(customization.skins ?? Array.Empty<CustomizationOption>());
                skins.RemoveAll(skin => PieceOf(skin) != null);
                // Works like the sash case: there is no Burnt Skin unless the game has a last skin
                // that is not null to copy.
                if (BurntSkinPiece.Option == null && skins.Count > 0 && skins[skins.Count - 1] != null)
                {
                    CustomizationOption option = UnityEngine.Object.Instantiate(skins[skins.Count - 1]);
                    option.name = "UA_Skin_Burnt";
                    option.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    option.requiredAchievement = ACHIEVEMENTTYPE.NONE;
                    option.requiredSteamStat = STEAMSTATTYPE.INVALID;
                    option.requiresAscent = false;
                    option.customRequirement = CustomizationOption.CUSTOMREQUIREMENT.None;
                    option.color = BurntSkin.Colour;
                    BurntSkinPiece.Option = option;
                }
                if (BurntSkinPiece.Option != null)
                {
                    BurntSkinPiece.Index = skins.Count;
                    skins.Add(BurntSkinPiece.Option);
                    customization.skins = skins.ToArray();
                }
                Plugin.Log.LogInfo(
                    $"Cosmetics: Orange Helmet and VR Headset are hats {OrangeHelmet.Index} and {VrHeadset.Index}, the Orange Spacesuit is outfit {OrangeSpacesuit.Index}, "
                    + $"the Pain Sash is sash {PainSashPiece.Index}, the Burnt Skin is skin {BurntSkinPiece.Index}.");
            }
            catch (Exception exception)
            {
                // Indices already set by this run are kept, but no more attempts are made.
                failed = true;
                Plugin.Log.LogWarning($"Cosmetics: the mod's cosmetics could not be added ({exception.Message}).");
            }
        }

        /// <summary>
        /// A blank option of the given slot type. A hat's look comes from the model that DressHats
        /// puts at the same index in each refs, not from this option.
        /// </summary>
        private static CustomizationOption NewOption(Piece piece, Customization.Type type)
        {
            CustomizationOption option = ScriptableObject.CreateInstance<CustomizationOption>();
            // Produces names such as "UA_Hat_orangehelmet", built from the enum name and the piece
            // key.
            option.name = "UA_" + type + "_" + piece.Key;
            option.hideFlags = HideFlags.DontUnloadUnusedAsset;
            option.type = type;
            option.texture = Icon(piece.Icon);
            return option;
        }

        /// The astronaut fit's helmet material, re-skinned with the orange suit's main texture.
        private static Material OrangeCap(Material white, Material orangeSuit)
        {
            // When the astronaut fit has no override helmet material, the orange suit gets none
            // either.
            if (white == null)
                return null;
            // new Material copies the material, so the game's white helmet material is never
            // changed.
            Material cap = new Material(white) { name = white.name + " (Orange)", hideFlags = HideFlags.DontUnloadUnusedAsset };
            // Only the main texture is swapped. Every other property of the copy stays as it was
            // on the white helmet material.
            Texture fabric = orangeSuit.GetTexture("_MainTex");
            if (fabric != null && cap.HasProperty("_MainTex"))
                cap.SetTexture("_MainTex", fabric);
            return cap;
        }

        /// <summary>
        /// Reads the embedded resource named "UltimateAscent." plus name and decodes the image into
        /// a new texture. For example, "PainSash_icon.png" is read from
        /// "UltimateAscent.PainSash_icon.png". Returns null when no such resource exists.
        /// </summary>
        internal static Texture2D Icon(string name)
        {
            using (Stream stream = typeof(ModCosmetics).Assembly.GetManifestResourceStream("UltimateAscent." + name))
            {
                if (stream == null)
                    return null;
                byte[] bytes = new byte[stream.Length];
                // Read can return fewer bytes than asked for, so the loop keeps reading until the
                // buffer is full or the stream ends.
                for (int offset = 0; offset < bytes.Length; )
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0) break;
                    offset += read;
                }
                // The 2×2 size is only a placeholder, because LoadImage resizes the texture to the
                // decoded image.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true) { name = "UA_" + Path.GetFileNameWithoutExtension(name), hideFlags = HideFlags.DontUnloadUnusedAsset };
                ImageConversion.LoadImage(texture, bytes);
                return texture;
            }
        }

        /// <summary>
        /// Prefers the refs on the "Character" prefab from Resources, including inactive children.
        /// If that is not found, it falls back to any refs object in the scene, inactive ones
        /// included.
        /// </summary>
        private static CustomizationRefs ScoutRefs()
        {
            GameObject prefab = Resources.Load<GameObject>("Character");
            CustomizationRefs refs = prefab != null ? prefab.GetComponentInChildren<CustomizationRefs>(true) : null;
            return refs != null ? refs : UnityEngine.Object.FindAnyObjectByType<CustomizationRefs>(FindObjectsInactive.Include);
        }

        /// <summary>
        /// Looks for the named model among the siblings of the first hat model. Returns null when
        /// the refs has no hats or the first one is null.
        /// </summary>
        private static Renderer Model(CustomizationRefs refs, string name)
        {
            if (refs.playerHats == null || refs.playerHats.Length == 0 || refs.playerHats[0] == null)
                return null;
            Transform root = refs.playerHats[0].transform.parent;
            Transform found = root != null ? root.Find(name) : null;
            return found != null ? found.GetComponent<Renderer>() : null;
        }

        // The number of the game's own hats, where the two added hats' models are inserted into
        // each refs's hat models (-1: not extended yet).
        private static int hatsBefore = -1;
        // The fits whose overrideHatIndex was moved past the two added hats.
        private static readonly HashSet<CustomizationOption> movedHoods = new HashSet<CustomizationOption>();

        /// <summary>
        /// Ensure runs first so that hatsBefore and the pieces' indices are known before the refs
        /// are changed.
        /// </summary>
        private static void Dress(CustomizationRefs refs)
        {
            Ensure();
            DressHats(refs);
            DressSash(refs);
        }

        /// Inserts the orange helmet's and the VR headset's models into the refs's hat models at
        /// the added hats' indices, once per refs.
        private static void DressHats(CustomizationRefs refs)
        {
            // Does nothing until Ensure has run, and also does nothing for refs with fewer hat
            // models than the game has hat options.
            if (refs == null || refs.playerHats == null || hatsBefore < 0 || OrangeHelmet.Option == null
                || refs.playerHats.Length < hatsBefore)
                return;
            if (refs.playerHats.Length > OrangeHelmet.Index
                && refs.playerHats[OrangeHelmet.Index] != null && refs.playerHats[OrangeHelmet.Index].name == OrangeHelmet.Model)
                return;
            List<Renderer> hats = new List<Renderer>(refs.playerHats);
            // Both models are inserted at the same position, headset first. The helmet then ends
            // up at hatsBefore and the headset at hatsBefore + 1, matching their option indices.
            hats.Insert(hatsBefore, ModelOrStandIn(refs, VrHeadset.Model));
            hats.Insert(hatsBefore, ModelOrStandIn(refs, OrangeHelmet.Model));
            refs.playerHats = hats.ToArray();
        }

        /// Puts the Pain Sash's material into the refs's sash materials at its sash index, padding
        /// any gap with the last material.
        private static void DressSash(CustomizationRefs refs)
        {
            if (refs == null || refs.sashAscentMaterials == null || refs.sashAscentMaterials.Length == 0
                || PainSashPiece.Index < 0)
                return;
            // When MaterialFrom finds no material, nothing is inserted.
            Material pain = PainSash.MaterialFrom(refs.sashAscentMaterials);
            // If the material is already at the piece's index, this refs was dressed before.
            if (pain == null || refs.sashAscentMaterials.Length > PainSashPiece.Index
                && refs.sashAscentMaterials[PainSashPiece.Index] == pain)
                return;
            List<Material> materials = new List<Material>(refs.sashAscentMaterials);
            // Example: with 5 materials and the Pain Sash at index 7, two copies of the last
            // material are added and then the pain material goes in at 7.
            while (materials.Count < PainSashPiece.Index)
                materials.Add(materials[materials.Count - 1]);
            // Insert shifts any later materials up by one instead of overwriting the one at that
            // index.
            materials.Insert(PainSashPiece.Index, pain);
            refs.sashAscentMaterials = materials.ToArray();
        }

        /// The named model under the first hat model's parent, or a hidden stand-in, so that the
        /// later slots keep their indices.
        private static Renderer ModelOrStandIn(CustomizationRefs refs, string name)
        {
            Renderer model = Model(refs, name);
            if (model != null)
                return model;
            GameObject standIn = new GameObject(name);
            standIn.SetActive(false);
            // Parented beside the real hat models, so Model and the name check in DressHats find
            // it the same way they find a real model.
            standIn.transform.SetParent(refs.playerHats[0].transform.parent, false);
            standIn.AddComponent<MeshFilter>();
            return standIn.AddComponent<MeshRenderer>();
        }

        /// Whether the option is the game's own or one of the mod's pieces that is unlocked.
        internal static bool Unlocked(CustomizationOption option)
        {
            // Options that do not belong to the mod count as unlocked here, whatever the game
            // itself says about them.
            Piece piece = PieceOf(option);
            return piece == null || CosmeticUnlocks.Has(piece.Unlock);
        }

        // After the cosmetics are loaded from Steam, the mod's piece saved for this slot is worn
        // again, if it is still unlocked.
        private static void Restore(Customization.Type type, string saveKey)
        {
            // Only a piece with the saved key, the right slot, a placed index and an unlock the
            // player has is worn again. Otherwise the game's loaded choice stays.
            string key = ModSave.Get(saveKey);
            foreach (Piece piece in Pieces)
            {
                if (piece.Key != key || piece.Type != type || piece.Index < 0 || !CosmeticUnlocks.Has(piece.Unlock))
                    continue;
                Wear(piece);
                break;
            }
        }

        /// <summary>
        /// Writes the piece's index into the local player's data, records its key under the slot's
        /// save key and pushes the data back. Fits fall through to the last branch.
        /// </summary>
        private static void Wear(Piece piece)
        {
            CharacterCustomizationData data = CharacterCustomization.GetCustomizationData(PhotonNetwork.LocalPlayer);
            if (piece.Type == Customization.Type.Hat)
            {
                data.currentHat = piece.Index;
                ModSave.Set(HatKey, piece.Key);
            }
            else if (piece.Type == Customization.Type.Sash)
            {
                data.currentSash = piece.Index;
                ModSave.Set(SashKey, piece.Key);
            }
            else if (piece.Type == Customization.Type.Skin)
            {
                data.currentSkin = piece.Index;
                ModSave.Set(SkinKey, piece.Key);
            }
            else
            {
                data.currentOutfit = piece.Index;
                ModSave.Set(OutfitKey, piece.Key);
            }
            CharacterCustomization.SetCustomizationData(data, PhotonNetwork.LocalPlayer);
        }

        /// <summary>
        /// The ModSave keys for the four slots, one piece key saved under each.
        /// </summary>
        private const string HatKey = "hat";
        private const string OutfitKey = "outfit";
        private const string SashKey = "sash";
        private const string SkinKey = "skin";
        /// <summary>
        /// Is above zero while TryGetCosmeticsFromSteam runs, so setter calls made during loading
        /// do not wipe the saved piece.
        /// </summary>
        private static int loading;

        /// Takes a request for one of the mod's pieces by its index: the piece is worn and the
        /// game's own handling skipped. Any other request clears the mod's saved piece for this
        /// slot, unless it comes from loading.
        private static bool Choose(Customization.Type type, string saveKey, int index)
        {
            // Ensure runs first so that PieceAt sees the current indices.
            Ensure();
            Piece piece = PieceAt(type, index);
            if (piece != null)
            {
                Wear(piece);
                // Returning false from a Harmony prefix skips the game's setter.
                return false;
            }
            // Example: picking a game hat clears the saved "hat" key, so the next Restore does not
            // put the mod's hat back on.
            if (loading == 0)
                ModSave.Set(saveKey, "");
            return true;
        }

        // The mod's pieces are locked until the mod's own unlock is had.
        [HarmonyPatch(typeof(CustomizationOption), nameof(CustomizationOption.IsLocked), MethodType.Getter)]
        private static class Locked
        {
            /// <summary>
            /// Only the mod's pieces are overridden, and each one is locked exactly when its unlock
            /// is missing.
            /// </summary>
            private static void Postfix(CustomizationOption __instance, ref bool __result)
            {
                Piece piece = PieceOf(__instance);
                if (piece != null)
                    __result = !CosmeticUnlocks.Has(piece.Unlock);
            }
        }

        // The data's values are corrected against the option arrays; extend them first.
        [HarmonyPatch(typeof(CharacterCustomizationData), "CorrectValues")]
        private static class BeforeCorrecting
        {
            /// <summary>
            /// Without this, CorrectValues could judge an index the mod added as out of range.
            /// </summary>
            private static void Prefix() => Ensure();
        }

        // Random picks read the option arrays too.
        [HarmonyPatch(typeof(Customization), nameof(Customization.GetRandomUnlockedIndex))]
        private static class BeforeRandom
        {
            private static void Prefix() => Ensure();
        }

        // The passport's buttons read the option arrays.
        [HarmonyPatch(typeof(PassportManager), nameof(PassportManager.SetButtons))]
        private static class BeforePassport
        {
            private static void Prefix() => Ensure();
        }

        // The scout's refs get the pieces' models and material before its appearance is applied.
        [HarmonyPatch(typeof(CharacterCustomization), nameof(CharacterCustomization.OnPlayerDataChange))]
        private static class DressScout
        {
            /// <summary>
            /// Runs on every player data change. Dress returns early once a refs is already
            /// dressed.
            /// </summary>
            private static void Prefix(CharacterCustomization __instance) => Dress(__instance.refs);
        }

        // The passport's preview dummy has refs of its own.
        [HarmonyPatch(typeof(PlayerCustomizationDummy), nameof(PlayerCustomizationDummy.UpdateDummy))]
        private static class DressDummy
        {
            private static void Prefix(PlayerCustomizationDummy __instance) => Dress(__instance.refs);
        }

        [HarmonyPatch(typeof(PlayerCustomizationDummy), nameof(PlayerCustomizationDummy.SetPlayerHat))]
        private static class DressDummyHat
        {
            private static void Prefix(PlayerCustomizationDummy __instance) => Dress(__instance.refs);
        }

        [HarmonyPatch(typeof(CharacterCustomization), "TryGetCosmeticsFromSteam")]
        private static class LoadFromSteam
        {
            /// <summary>
            /// Ensure runs first so the loaded indices can point at the mod's pieces.
            /// </summary>
            private static void Prefix()
            {
                Ensure();
                loading++;
            }

            private static void Postfix()
            {
                // Goes back to the count from before the load and then re-wears any saved pieces
                // through Wear.
                loading--;
                Restore(Customization.Type.Hat, HatKey);
                Restore(Customization.Type.Fit, OutfitKey);
                Restore(Customization.Type.Sash, SashKey);
                Restore(Customization.Type.Skin, SkinKey);
            }

            /// <summary>
            /// Harmony skips postfixes when the original throws, so this resets the counter that
            /// Postfix would otherwise have lowered. Returning the exception lets it propagate.
            /// </summary>
            private static Exception Finalizer(Exception __exception)
            {
                if (__exception != null)
                    loading = 0;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(CharacterCustomization), nameof(CharacterCustomization.SetCharacterHat))]
        private static class ChooseHat
        {
            /// <summary>
            /// Harmony binds the parameter by name to the original method's index argument. The
            /// same holds for the three setters below.
            /// </summary>
            private static bool Prefix(int index) => Choose(Customization.Type.Hat, HatKey, index);
        }

        [HarmonyPatch(typeof(CharacterCustomization), nameof(CharacterCustomization.SetCharacterOutfit))]
        private static class ChooseOutfit
        {
            private static bool Prefix(int index) => Choose(Customization.Type.Fit, OutfitKey, index);
        }

        [HarmonyPatch(typeof(CharacterCustomization), nameof(CharacterCustomization.SetCharacterSash))]
        private static class ChooseSash
        {
            private static bool Prefix(int index) => Choose(Customization.Type.Sash, SashKey, index);
        }

        [HarmonyPatch(typeof(CharacterCustomization), nameof(CharacterCustomization.SetCharacterSkinColor))]
        private static class ChooseSkin
        {
            private static bool Prefix(int index) => Choose(Customization.Type.Skin, SkinKey, index);
        }

        /// Clicking one of the mod's locked pieces shows how to unlock it instead of choosing it.
        [HarmonyPatch(typeof(PassportButton), nameof(PassportButton.Click))]
        private static class HowToUnlock
        {
            /// <summary>
            /// Game options, unlocked pieces and the test-unlock-all mode go on to the game's own
            /// Click, with the label hidden first.
            /// </summary>
            private static bool Prefix(PassportButton __instance)
            {
                Piece piece = PieceOf(__instance.currentOption);
                if (piece == null || !__instance.currentOption.IsLocked || __instance.manager.testUnlockAll)
                {
                    Requirement.Hide();
                    return true;
                }
                // The button's normal choice is skipped, and the unlock's requirement text is
                // shown instead.
                Requirement.Show(__instance.manager, CosmeticUnlocks.Requirement(piece.Unlock));
                return false;
            }
        }

        /// <summary>
        /// Page turns, tab changes and choices hide the label so it does not stay over a different
        /// page.
        /// </summary>
        [HarmonyPatch(typeof(PassportManager), nameof(PassportManager.PageNext))]
        private static class HideOnNextPage
        {
            private static void Postfix() => Requirement.Hide();
        }

        [HarmonyPatch(typeof(PassportManager), nameof(PassportManager.PagePrev))]
        private static class HideOnPreviousPage
        {
            private static void Postfix() => Requirement.Hide();
        }

        [HarmonyPatch(typeof(PassportManager), nameof(PassportManager.OpenTab))]
        private static class HideOnTab
        {
            private static void Postfix() => Requirement.Hide();
        }

        [HarmonyPatch(typeof(PassportManager), nameof(PassportManager.SetOption))]
        private static class HideOnChoice
        {
            private static void Postfix() => Requirement.Hide();
        }

        /// <summary>
        /// Keeps one label that is made on the first Show and reused after that. It is hidden again
        /// after Seconds seconds or by the passport patches above.
        /// </summary>
        internal static class Requirement
        {
            private const float Seconds = 6f;
            private static TextMeshProUGUI label;
            private static float shownAt;

            /// The requirement text on screen, or null.
            internal static string Shown => label != null && label.gameObject.activeSelf ? label.text : null;

            /// <summary>
            /// If Make finds no page to hold the label, nothing is shown. The label is placed again
            /// on each call so it follows the page's current size and position.
            /// </summary>
            internal static void Show(PassportManager manager, string text)
            {
                if (label == null)
                {
                    label = Make(manager);
                    if (label == null)
                        return;
                }
                label.text = text;
                Place(label.rectTransform, (RectTransform)label.transform.parent);
                label.gameObject.SetActive(true);
                // Marks this showing. Example: the label is shown at t=10 and again at t=13. The
                // first coroutine wakes at 16, sees 13 and leaves the label up; the second one
                // hides it at 19.
                shownAt = Time.unscaledTime;
                // WaitForSecondsRealtime counts real time, so a paused or slowed game still hides
                // the label.
                manager.StartCoroutine(HideLater(shownAt));
            }

            internal static void Hide()
            {
                if (label != null)
                    label.gameObject.SetActive(false);
            }

            private static IEnumerator HideLater(float since)
            {
                yield return new WaitForSecondsRealtime(Seconds);
                if (shownAt == since)
                    Hide();
            }

            /// <summary>
            /// GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so index 1
            /// is the top-left corner.
            /// </summary>
            private static float Top(RectTransform rect)
            {
                Vector3[] corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                return corners[1].y;
            }

            /// <summary>
            /// Taking the smaller y of the two left corners gives the right answer even for a rect
            /// that is flipped vertically.
            /// </summary>
            private static float Bottom(RectTransform rect)
            {
                Vector3[] corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                return Mathf.Min(corners[0].y, corners[1].y);
            }

            /// The widest graphic on the name text's canvas, at least 200 wide, that reaches up to
            /// the name text's top ("BG (1)" winning a tie).
            private static RectTransform UpperPage(PassportManager manager)
            {
                Canvas canvas = manager.nameText != null ? manager.nameText.canvas : null;
                if (canvas == null)
                    return null;
                // Only graphics on the same canvas as the name text are considered, and they are
                // measured against the top of that text.
                float top = Top(manager.nameText.rectTransform);
                RectTransform best = null;
                float bestWidth = 0f;
                foreach (Graphic graphic in canvas.GetComponentsInChildren<Graphic>(true))
                {
                    RectTransform rect = graphic.rectTransform;
                    // Text graphics, graphics narrower than 200 and graphics whose bottom lies
                    // below the name text's top are skipped.
                    if (graphic is TMP_Text || Bottom(rect) < top || rect.rect.width < 200f)
                        continue;
                    float width = Width(rect);
                    // Widths within 1 unit of each other count as a tie. For example, 600 and
                    // 600.5 tie, and then the graphic named "BG (1)" wins.
                    if (width > bestWidth + 1f || (Mathf.Abs(width - bestWidth) <= 1f && graphic.name == "BG (1)"))
                    {
                        bestWidth = width;
                        best = rect;
                    }
                }
                return best;
            }

            /// Centres the rect on the page, sized to the page less margins, with the page's top
            /// clipped to the screen.
            private static void Place(RectTransform rect, RectTransform page)
            {
                Vector3[] corners = new Vector3[4];
                page.GetWorldCorners(corners);
                float bottom = corners[0].y;
                // The page's top is clipped to the screen height. If the page's bottom lies above
                // the screen, Max puts the centre at the bottom.
                float top = Mathf.Min(corners[1].y, Screen.height);
                Vector3 center = new Vector3((corners[0].x + corners[2].x) / 2, (bottom + Mathf.Max(top, bottom)) / 2, corners[0].z);
                // Divides by the lossy scale to turn world sizes into canvas units, falling back
                // to 1 when the scale is zero or less.
                float canvasScale = page.lossyScale.x > 0f ? page.lossyScale.x : 1f;
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                // Example: a page 900 wide and 600 tall at scale 1.5 gives 600 − 80 = 520 by 400 −
                // 16 = 384. The height is never based on less than 40.
                rect.sizeDelta = new Vector2((corners[2].x - corners[0].x) / canvasScale - 80f, Mathf.Max(top - bottom, 40f) / canvasScale - 16f);
                rect.position = center;
            }

            private static float Width(RectTransform rect)
            {
                Vector3[] corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                return Mathf.Abs(corners[2].x - corners[0].x);
            }

            /// <summary>
            /// Returns null when no upper page is found, so Show keeps trying on later clicks.
            /// </summary>
            private static TextMeshProUGUI Make(PassportManager manager)
            {
                RectTransform page = UpperPage(manager);
                if (page == null)
                    return null;
                GameObject holder = new GameObject("UltimateAscentRequirement", typeof(RectTransform));
                holder.transform.SetParent(page, false);
                TextMeshProUGUI text = holder.AddComponent<TextMeshProUGUI>();
                // Copies the passport name text's font, material and colour so the label matches
                // the passport's own text.
                text.font = manager.nameText.font;
                text.fontSharedMaterial = manager.nameText.fontSharedMaterial;
                text.color = manager.nameText.color;
                // Auto-sizing between 14 and 24 together with truncation keeps longer requirement
                // texts inside the placed rect.
                text.enableAutoSizing = true;
                text.fontSizeMax = 24f;
                text.fontSizeMin = 14f;
                text.enableWordWrapping = true;
                text.overflowMode = TextOverflowModes.Truncate;
                text.alignment = TextAlignmentOptions.Center;
                // Turning off raycasts keeps the label from blocking clicks on the passport
                // buttons under it.
                text.raycastTarget = false;
                Place((RectTransform)holder.transform, page);
                holder.SetActive(false);
                return text;
            }
        }
    }
}
