using System.Collections.Generic;
using UnityEngine;

namespace UltimateAscent.Features
{
    /// <summary>
    /// The burnt skin: two extra layers painted over the character's own material,
    /// a dark char and glowing embers, using the textures of the ascent sash's
    /// material. Without those textures the character keeps its look.
    /// </summary>
    static internal class BurntSkin
    {
        // The skin's colour where it is shown as a swatch
        internal static readonly Color Colour = new Color(0.36f, 0.09f, 0.07f, 1f);
        /// <summary>
        /// The char and ember colours for channels 3 and 4.
        /// </summary>
        static readonly Color Char = new Color(0.030f, 0.012f, 0.010f, 1f);
        static readonly Color Ember = new Color(1.0f, 0.38f, 0.05f, 1f);
        /// <summary>
        /// Only materials in this set have their layers cleared, so the game's own channels 3 and 4
        /// on any other material are left alone.
        /// </summary>
        static readonly HashSet<Material> painted = new HashSet<Material>();

        internal static void Paint(CustomizationRefs refs, bool burnt)
        {
            if (refs == null || refs.mainRenderer == null)
                return;
            // Unity's renderer.material is this renderer's own instance, so the paint does not
            // reach other renderers.
            Material mat = refs.mainRenderer.material;
            if (mat == null)
                return;
            // Destroyed materials compare equal to null in Unity and are dropped here.
            painted.RemoveWhere(m => m == null);

            // Not burnt: the layers come off a material that was painted
            if (!burnt)
            {
                if (painted.Remove(mat))
                    for (int i = 3; i <= 4; i++)
                    {
                        mat.SetColor($"_Color{i}", Color.clear);
                        mat.SetFloat($"_Triplanar{i}", 0f);
                        mat.SetFloat($"_Triplanar{i}On", 0f);
                    }
                return;
            }

            // The textures come from the sash's material; without them nothing is painted
            Material sash = PainSash.MaterialFrom(refs.sashAscentMaterials);
            Texture charTexture = sash != null ? sash.GetTexture("_Texture2") : null;
            Texture embers = sash != null ? sash.GetTexture("_Texture3") : null;
            // Both textures are needed, or nothing is painted.
            if (charTexture == null || embers == null)
                return;

            // Channels 3 and 4 carry the char and the embers
            Layer(mat, 3, charTexture, Char, 0.31f, 0.41f, 2.5f);
            Layer(mat, 4, embers, Ember, 0.60f, 0.70f, 3.5f);
            // Recorded only once both layers are set.
            painted.Add(mat);
        }

        static void Layer(Material m, int n, Texture texture, Color colour, float from, float to, float scale)
        {
            m.SetTexture($"_Texture{n}", texture);
            m.SetColor($"_Color{n}", colour);
            m.SetVector($"_Remap{n}", new Vector4(from, to, 0f, 0f));
            m.SetFloat($"_UV{n}", scale);
            m.SetFloat($"_Triplanar{n}", 1f);
            m.SetFloat($"_Triplanar{n}On", 1f);
        }

        /// <summary>
        /// The skin &gt;= 0 check keeps an index of -1 from ever matching.
        /// </summary>
        static bool IsBurnt(int skin) => skin >= 0 && skin == ModCosmetics.IndexOf(ModCosmetics.BurntSkinKey);

        // -- Following what the game shows --------------------------------------
        //
        // Painted whenever a character's saved customization changes, and whenever
        // the passport's preview changes its skin.

        [HarmonyLib.HarmonyPatch(typeof(CharacterCustomization), nameof(CharacterCustomization.OnPlayerDataChange))]
        static class OnScout
        {
            static void Postfix(CharacterCustomization __instance, PersistentPlayerData playerData)
            {
                // The scoutmaster is never painted.
                if (playerData == null || __instance.refs == null || __instance._character == null
                    || __instance._character.data.isScoutmaster)
                    return;
                Paint(__instance.refs, IsBurnt(CharacterCustomization.GetSkinIndex(playerData)));
            }
        }

        // The passport's preview draws through its own component
        [HarmonyLib.HarmonyPatch(typeof(PlayerCustomizationDummy), nameof(PlayerCustomizationDummy.SetPlayerColor))]
        static class OnPassport
        {
            static void Postfix(PlayerCustomizationDummy __instance, int index)
                => Paint(__instance.refs, IsBurnt(index));
        }
    }
}
