using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UltimateAscent.Core;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace UltimateAscent.Features
{
    // The two challenge modes a run can take. "Blind" darkens the screen with
    // the Scoutmaster's material while in a run. "Hot" adds heat.
    internal static class ChallengeModes
    {
        private const string BlindKey = "blindmode";
        private const string HotKey = "hotmode";
        private const string RoomKey = "UA.modes";
        /// <summary>
        /// These are bit flags, so both modes together give 3.
        /// </summary>
        private const int BlindBit = 1;
        private const int HotBit = 2;

        private static Material screen;
        private static bool darkened;

        internal const float HotModeHeatPerSecond = 0.0032499998f;

        private static readonly int Strength = Shader.PropertyToID("_Strength");
        private static readonly int Grain = Shader.PropertyToID("_GrainMult");

        // The modes are offered unless the boarding pass extras setting is
        // turned off.
        internal static bool Offered => Plugin.BoardingPassExtras == null
            || Plugin.BoardingPassExtras.Value;

        internal static bool Blind
        {
            get => (Modes & BlindBit) != 0;
            // The setter writes this player's own save. A guest's getter reads the host's value
            // instead.
            set => ModSave.SetBool(BlindKey, value);
        }

        internal static bool Hot
        {
            get => (Modes & HotBit) != 0;
            set => ModSave.SetBool(HotKey, value);
        }

        // A guest in a room uses the modes the host shared.
        internal static bool FromHost =>
            PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient;

        private static int Own
        {
            get
            {
                // With the extras turned off, the host shares no modes either.
                if (!Offered) return 0;
                return (ModSave.GetBool(BlindKey) ? BlindBit : 0)
                       | (ModSave.GetBool(HotKey) ? HotBit : 0);
            }
        }

        private static int Modes
        {
            get
            {
                // A missing or non-int room value means no modes.
                if (FromHost) return Net.GetRoom(RoomKey) is int host ? host : 0;

                return Own;
            }
        }

        // The host shares its modes with the room whenever they differ from
        // what the room holds.
        internal static void Publish()
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            // The room is written only when its value differs. A missing value always differs.
            if (Net.GetRoom(RoomKey) is int current && current == Own) return;

            Net.SetRoom(RoomKey, Own);
        }

        // Ascent 23 and above, except 1337.
        internal static bool SunByAscent(int ascent) => ascent >= 23 && ascent != BoardingPassUi.FinalAscentIndex;

        // Hot mode roasts during a run; when the rules go by Ascent, only
        // below Ascent 23.
        internal static bool HotRoasts => Hot && Rules.InRun
            && (!Rules.ByAscent || Ascents._currentAscent < 23);

        internal static bool Blinding => Blind && Rules.InRun && Map.Ready;

        internal static void Reset()
        {
            // Dropping the cached material makes the next Screen look it up again.
            screen = null;
        }

        internal static void Tick()
        {
            Publish();
            ChallengeModesUi.Follow();

            // Strength is reset to 0 only once, after this mode had darkened the screen.
            if (Blinding)
            {
                Darken(Screen());
                darkened = true;
            }
            else if (darkened)
            {
                Material material = Screen();
                if (material != null) material.SetFloat(Strength, 0f);
                darkened = false;
            }
        }

        // The Scoutmaster's screen material, from one in the scene or else
        // from his prefab.
        private static Material Screen()
        {
            // When nothing is found the cache stays null, and the search repeats on the next call.
            if (screen == null)
            {
                Scoutmaster found = UnityEngine.Object.FindAnyObjectByType<Scoutmaster>();
                screen = found != null ? found.mat : null;

                if (screen == null)
                {
                    var prefab = Resources.Load<GameObject>("Character_Scoutmaster");
                    var scoutmaster = prefab != null
                        ? prefab.GetComponentInChildren<Scoutmaster>(true) : null;
                    screen = scoutmaster != null ? scoutmaster.mat : null;
                }
            }

            return screen;
        }

        // Full strength, and no grain for photosensitive players.
        private static void Darken(Material material)
        {
            if (material == null) return;

            material.SetFloat(Grain,
                GUIManager.instance != null && GUIManager.instance.photosensitivity
                    ? 0f : 1f);
            material.SetFloat(Strength, 1f);
        }

        [HarmonyPatch(typeof(Scoutmaster), nameof(Scoutmaster.DoVisuals))]
        private static class StayDark
        {
            // Each DoVisuals writes its own amplitude and grain. Ours comes after
            // while our mode is in force.
            internal static void Postfix(Scoutmaster __instance)
            {
                if (Blinding)
                {
                    // The patched instance's material replaces the cached one.
                    screen = __instance.mat;
                    Darken(__instance.mat);
                    darkened = true;
                }
            }
        }

        [HarmonyPatch(typeof(Scoutmaster), nameof(Scoutmaster.OnDisable))]
        private static class StayDarkWhenHeLeaves
        {
            /// <summary>
            /// Darkness is reapplied as his component is disabled or destroyed.
            /// </summary>
            private static void Postfix(Scoutmaster __instance) => StayDark.Postfix(__instance);
        }

        [HarmonyPatch(typeof(Scoutmaster), nameof(Scoutmaster.OnDestroy))]
        private static class StayDarkWhenHeIsGone
        {
            private static void Postfix(Scoutmaster __instance) => StayDark.Postfix(__instance);
        }
    }

}
