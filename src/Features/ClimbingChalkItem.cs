using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using UltimateAscent.Core;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateAscent.Features
{
    /// <summary>
    /// Makes the game's Climbing Chalk the plug-in's item: a use chalks the user's hands for a
    /// while, the same on every client, with a chalked-hand icon above the stamina bar. It also
    /// reads the WAV sounds embedded in this assembly.
    /// </summary>
    internal static class ClimbingChalkItem
    {
        private const string PrefabName = "ClimbingChalk";

        /// <summary>The game looks the name up as "NAME_CLIMBING CHALK".</summary>
        private const string ItemName = "Climbing Chalk";

        private const string Message = "chalk";
        private const string IconResource = "UltimateAscent.ClimbingChalk_status.png";
        private const float IconSize = 40f;

        /// <summary>How long one use keeps the hands chalked, in seconds.</summary>
        internal const float Seconds = 60f;

        /// <summary>
        /// On the stamina bar's top-right corner, above the bar: the first slot, left of the
        /// paralysis drop, which SnakeParalysis moves one step right while this icon shows.
        /// </summary>
        internal static readonly Vector2 StatusIconPosition = new Vector2(-64f, 28f);

        private static Item template;

        /// <summary>
        /// Keyed by PhotonView ID. Values are end times on Net.Clock, and only the latest use per
        /// view is kept.
        /// </summary>
        private static readonly Dictionary<int, double> endsAt = new Dictionary<int, double>();

        private static GameObject icon;
        private static Sprite sprite;
        private static bool iconFailed;

        internal static bool StatusIconShowing => icon != null && icon.activeInHierarchy;

        /// <summary>
        /// Compares item IDs, so every spawned chalk matches. False until Prepare has run.
        /// </summary>
        internal static bool IsChalk(Item item) => item != null && template != null && item.itemID == template.itemID;

        internal static void Prepare(Item chalkBag)
        {
            if (template != null || chalkBag == null) return;

            chalkBag.UIData.itemName = ItemName;
            // The use runs once the cast has finished, as a drink's does.
            if (chalkBag.GetComponent<Use>() == null)
                chalkBag.gameObject.AddComponent<Use>().OnCastFinished = true;

            Net.Handle(Message, args =>
            {
                // Malformed messages are dropped.
                if (args.Length > 1 && args[0] is int viewId && args[1] is double endTime)
                    endsAt[viewId] = endTime;
            });

            // Set last, so IsChalk matches only once the chalk is ready.
            template = chalkBag;
        }

        /// <summary>Nothing chalked carries into the next scene.</summary>
        internal static void Reset()
        {
            endsAt.Clear();
        }

        internal static bool Chalked(Character character)
        {
            return character != null && character.photonView != null
                && endsAt.TryGetValue(character.photonView.ViewID, out double endTime)
                && endTime > Net.Clock;
        }

        private static void Chalk(Character user)
        {
            // Only the user's own client tells everyone. The end time is on the shared Net.Clock,
            // because Time.time is local to each machine.
            if (user == null || !user.IsLocal || user.photonView == null) return;
            Net.SendAll(Message, user.photonView.ViewID, Net.Clock + Seconds);
        }

        /// <summary>
        /// The dust cloud the game's chalk spawns when used, or null when the chalk or its cloud
        /// is missing.
        /// </summary>
        internal static GameObject DustTemplate()
        {
            return ItemDatabase.TryGetItem(PrefabName, out Item chalk) && chalk != null
                && chalk.TryGetComponent(out Action_Spawn puff) ? puff.objectToSpawn : null;
        }

        /// <summary>
        /// Reads a RIFF/WAVE file of integer PCM, 8 to 32 bits. Anything else throws, and so does
        /// a file that ends before its samples.
        /// </summary>
        internal static AudioClip ReadWav(byte[] data, string name)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF") throw new InvalidDataException(name + " is not a RIFF file");
                reader.ReadInt32();
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE") throw new InvalidDataException(name + " is not a WAVE file");

                int channels = 0, rate = 0, bits = 0;
                // Every pass reads a chunk header. Past the end ReadInt32 throws, so a file
                // without a data chunk never loops forever.
                while (true)
                {
                    string chunk = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    int size = reader.ReadInt32();
                    if (chunk == "fmt ")
                    {
                        if (reader.ReadInt16() != 1) throw new InvalidDataException(name + " is not PCM");
                        channels = reader.ReadInt16();
                        rate = reader.ReadInt32();
                        // The byte rate and block align follow from the rest.
                        reader.ReadBytes(6);
                        bits = reader.ReadInt16();
                        // A size under 16 makes the count negative, and ReadBytes throws.
                        reader.ReadBytes(size - 16);
                    }
                    else if (chunk == "data")
                    {
                        if (channels <= 0 || rate <= 0 || bits < 8 || bits > 32 || bits % 8 != 0)
                            throw new InvalidDataException(name + " has no readable format before its samples");
                        int bytes = bits / 8;
                        byte[] raw = reader.ReadBytes(size);
                        // A short data chunk keeps the whole frames that are there.
                        int frames = raw.Length / (bytes * channels);
                        if (frames == 0) throw new InvalidDataException(name + " has no samples");

                        float[] samples = new float[frames * channels];
                        for (int i = 0; i < samples.Length; i++)
                        {
                            int at = i * bytes;
                            // 8-bit samples are unsigned, centred on 128.
                            if (bytes == 1)
                            {
                                samples[i] = (raw[at] - 128) / 128f;
                                continue;
                            }
                            // The little-endian bytes go to the top of an int, so the sign comes
                            // along: 16-bit 0x8000 gives -1 and 0x4000 gives 0.5.
                            int value = 0;
                            for (int b = 0; b < bytes; b++)
                                value |= raw[at + b] << (8 * (4 - bytes + b));
                            samples[i] = value / 2147483648f;
                        }

                        AudioClip clip = AudioClip.Create(name, frames, channels, rate, false);
                        clip.SetData(samples, 0);
                        return clip;
                    }
                    else
                    {
                        // Other chunks are skipped, with the pad byte that follows an odd size.
                        reader.ReadBytes(size + (size & 1));
                    }
                }
            }
        }

        private static GameObject MakeIcon(StaminaBar bar)
        {
            if (sprite == null)
            {
                Texture2D texture = ModItems.LoadTexture(IconResource, "ClimbingChalk_status", TextureWrapMode.Clamp);
                // After one failure no icon is tried again; the chalk still works without it.
                if (texture == null)
                {
                    iconFailed = true;
                    return null;
                }
                sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = "ClimbingChalk_status";
                sprite.hideFlags = HideFlags.HideAndDontSave;
            }

            // The layer is copied so the icon renders with the stamina bar's canvas.
            GameObject root = new GameObject("UltimateAscent Chalk Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)) { layer = bar.gameObject.layer };
            RectTransform rect = (RectTransform)root.transform;
            rect.SetParent(bar.transform, false);
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(IconSize, IconSize);
            rect.anchoredPosition = StatusIconPosition;
            Image image = root.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            return root;
        }

        /// <summary>What a use of the chalk does.</summary>
        private sealed class Use : ItemAction
        {
            public override void RunAction()
            {
                Chalk(character);
            }
        }

        // The chalk appears only while the new items are available.
        [HarmonyPatch(typeof(Item), nameof(Item.IsValidToSpawn))]
        private static class OnlyWithNewItems
        {
            private static void Postfix(Item __instance, ref bool __result)
            {
                // This only turns true into false.
                if (__result && !NewItems.Available && IsChalk(__instance)) __result = false;
            }
        }

        [HarmonyPatch(typeof(StaminaBar), "Update")]
        private static class HandIcon
        {
            private static void Postfix(StaminaBar __instance)
            {
                // With effect icons turned off the icon hides; the chalk still works.
                bool show = Plugin.EffectIcons.Value && Chalked(Character.localCharacter);
                // The icon is rebuilt when missing or when it belongs to another stamina bar.
                // Nothing is built while there is nothing to show.
                if (icon == null || icon.transform.parent != __instance.transform)
                {
                    if (!show || iconFailed) return;
                    icon = MakeIcon(__instance);
                    if (icon == null) return;
                }
                if (icon.activeSelf != show) icon.SetActive(show);
            }
        }
    }
}
