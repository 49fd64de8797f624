using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace UltimateAscent.Core
{
    /// <summary>
    /// The features that change what a client sees or expects of the mountain are switched by the room's host, so the
    /// menus never disagree: new high ascents, cold nights, new items, the Ascent-8 storm, new mobs and hot campfires.
    /// Clients read the room's bits; offline, or as the host, they read their own settings.
    /// </summary>
    internal static class HostOptions
    {
        private const string RoomKey = "UA.asc";

        /// <summary>
        /// Bits 0 to 16 hold ascents 9 to 25, so these switches start at bit 17. They are set when
        /// a feature is off, so a zero mask means every ascent off and every other feature on.
        /// </summary>
        private const int ColdNightsOff = 1 << 17;
        private const int NewItemsOff   = 1 << 18;
        private const int Ascent8Off    = 1 << 19;
        private const int NewMobsOff    = 1 << 20;
        private const int HotCampfiresOff = 1 << 21;

        private static int cachedMask;
        private static int cachedFrame = -1;

        /// <summary>Ascents 9–25 come as a set, one bit each.</summary>
        internal static bool AscentOn(int level)
        {
            // Levels outside 9 to 25 are not switched here and always count as on.
            if (level < 9 || level > 25) return true;
            return (Mask & Bit(level)) != 0;
        }

        internal static bool ColdNightsOn => (Mask & ColdNightsOff) == 0;
        internal static bool NewItemsOn => (Mask & NewItemsOff) == 0;
        internal static bool Ascent8On => (Mask & Ascent8Off) == 0;
        internal static bool NewMobsOn => (Mask & NewMobsOff) == 0;
        internal static bool HotCampfiresOn => (Mask & HotCampfiresOff) == 0;

        /// <summary>Makes the next read look at the settings again instead of this frame's copy.</summary>
        internal static void Invalidate() => cachedFrame = -1;

        private static int Bit(int level) => 1 << (level - 9);

        private static int Mask
        {
            get
            {
                int frame = Time.frameCount;
                // Invalidate sets -1, which the frame count never equals, so the next read works
                // the mask out again.
                if (frame != cachedFrame)
                {
                    int mask = Local;
                    // If the room holds no int under the key, a client falls back to its own
                    // settings.
                    if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient
                        && Net.GetRoom(RoomKey) is int roomMask) mask = roomMask;
                    cachedMask = mask;
                    cachedFrame = frame;
                }
                return cachedMask;
            }
        }

        /// <summary>This player's own settings.</summary>
        private static int Local
        {
            get
            {
                int mask = 0;
                for (int level = 9; level <= 25; level++)
                    if (Plugin.AscentSwitches?[level]?.Value != false) mask |= Bit(level);
                if (Plugin.ColdNights != null && !Plugin.ColdNights.Value) mask |= ColdNightsOff;
                if (Plugin.NewItems != null && !Plugin.NewItems.Value) mask |= NewItemsOff;
                if (Plugin.Ascent8 != null && !Plugin.Ascent8.Value) mask |= Ascent8Off;
                if (Plugin.NewMobs != null && !Plugin.NewMobs.Value) mask |= NewMobsOff;
                if (Plugin.HotCampfires != null && !Plugin.HotCampfires.Value) mask |= HotCampfiresOff;
                return mask;
            }
        }

        /// <summary>The host publishes its settings for the room whenever they differ from what the room holds.</summary>
        internal static void Publish()
        {
            // Writing only on a difference keeps repeated calls from sending the same property
            // again. Invalidate lets this frame's reads see the new settings.
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient
                && (Net.GetRoom(RoomKey) is not int existing || existing != Local))
                { Net.SetRoom(RoomKey, Local); Invalidate(); }
        }
    }
}
