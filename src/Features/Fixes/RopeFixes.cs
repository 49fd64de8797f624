using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltimateAscent.Features.Fixes
{
    /// <summary>
    /// Static holder for the rope and anchor patches and the host's rope check; the counters only
    /// ever go up.
    /// </summary>
    internal static class RopeFixes
    {
        private const string Airport = "Airport";

        /// <summary>The host changed and these were no longer anyone's.</summary>
        internal static int KeptAtHostChange;
        /// <summary>Somebody left the game. What they set up did not leave with them.</summary>
        internal static int KeptAfterLeaving;
        /// <summary>Ropes a leaver had put up and that a host gave back.</summary>
        internal static int PutUpAgain;

        // Who is leaving right now. Destroying a departed player's things is
        // cleanup, and what was only to be cleaned up for someone who has
        // left is exactly what this mod keeps instead.
        [ThreadStatic]
        internal static int Leaving;

        /// <summary>
        /// Starts at zero, so the first Tick after loading looks at once.
        /// </summary>
        private static float nextLook;

        // Whether a thing is a rope, an anchor or a vine that should stay:
        // a rope only once it is anchored.
        internal static bool PutUpForGood(GameObject thing)
        {
            if (thing == null) return false;
            Rope rope = thing.GetComponentInChildren<Rope>(true);
            // Whatever else the object carries, a rope found in it decides alone. An anchor object
            // whose rope is not anchored is destroyed as usual.
            if (rope != null) return rope.attachmenState == Rope.ATTACHMENT.Anchored;
            return thing.GetComponentInChildren<RopeAnchor>(true) != null
                || thing.GetComponentInChildren<JungleVine>(true) != null;
        }

        // Every two seconds, in the Airport, the host puts a rope back on
        // each scene anchor whose rope has gone.
        internal static void Tick()
        {
            if (Time.time < nextLook) return;
            // The timer moves on before the host and scene checks, so every client, host or not,
            // does this work at most every two seconds.
            nextLook = Time.time + 2f;
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            if (SceneManager.GetActiveScene().name != Airport) return;

            // Filled only when an anchor has lost its rope, then shared by the rest of this pass.
            Rope[] ropes = null;
            foreach (RopeAnchorWithRope anchor in UnityEngine.Object.FindObjectsByType<RopeAnchorWithRope>(FindObjectsSortMode.None))
            {
                // Only anchors placed in the scene are looked at; runtime instantiated ones are
                // left alone.
                if (anchor == null || anchor.photonView == null || anchor.photonView.isRuntimeInstantiated) continue;
                if (anchor.anchor == null || anchor.rope != null) continue;
                if (ropes == null) ropes = UnityEngine.Object.FindObjectsByType<Rope>(FindObjectsSortMode.None);
                // A rope may still hang from this anchor point while the anchor's own reference is
                // empty. Spawning then would give the point a second rope.
                if (ropes.Any(r => r != null && r.attachedToAnchor == anchor.anchor)) continue;
                anchor.SpawnRope();
                PutUpAgain++;
            }
        }

        // When the host changes, a rope whose maker is still in the room is
        // left as it is.
        [HarmonyPatch(typeof(Rope), nameof(Rope.OnMasterClientSwitched))]
        private static class MakerStillHere
        {
            private static bool Prefix(Rope __instance)
            {
                PhotonView view = __instance.photonView;
                Room room = PhotonNetwork.CurrentRoom;
                // With no view, no room, or the creator gone, the game's own handling runs.
                if (view == null || room == null || !room.Players.ContainsKey(view.CreatorActorNr)) return true;

                KeptAtHostChange++;
                return false;
            }
        }

        // Remembers whose things are being destroyed while a departed
        // player's objects are cleaned up.
        [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.DestroyPlayerObjects), new Type[] { typeof(int), typeof(bool) })]
        private static class PlayerLeaving
        {
            private static void Prefix(int playerId, out int __state)
            {
                // The previous value is saved so that a nested call puts it back on the way out.
                __state = Leaving;
                Leaving = playerId;
            }

            private static Exception Finalizer(int __state, Exception __exception)
            {
                // Runs even when the original throws, so Leaving is never left set; the exception
                // is handed on unchanged.
                Leaving = __state;
                return __exception;
            }
        }

        // Ropes, anchors and vines of a leaving player are kept instead of
        // destroyed; their ropes are marked as having lost their maker.
        [HarmonyPatch(typeof(PhotonNetwork), "RemoveInstantiatedGO")]
        private static class KeepWhatWasPutUp
        {
            private static bool Prefix(GameObject go)
            {
                // Zero means no DestroyPlayerObjects call is in progress, and the object is
                // destroyed normally.
                if (Leaving <= 0 || !PutUpForGood(go)) return true;

                Rope[] ropes = go.GetComponentsInChildren<Rope>(true);
                // The FrozenRopeSegments and FrozenRopeLength patches read this flag.
                foreach (Rope r in ropes) r.creatorLeft = true;

                KeptAfterLeaving++;
                // Skipping the original leaves the object in the scene.
                return false;
            }
        }

        // Once its maker has left, a rope this client now owns answers with
        // its remote collider segments.
        [HarmonyPatch(typeof(Rope), nameof(Rope.GetRopeSegments))]
        private static class FrozenRopeSegments
        {
            private static bool Prefix(Rope __instance, List<Transform> ___remoteColliderSegments, ref List<Transform> __result)
            {
                if (!__instance.creatorLeft) return true;
                // Only the client that now owns the rope answers this way. With no remote
                // segments, the original runs, so this path never reports zero segments.
                if (__instance.photonView == null || !__instance.photonView.IsMine || ___remoteColliderSegments.Count == 0) return true;

                __result = ___remoteColliderSegments;
                return false;
            }
        }

        // And its segment count is the count of those segments.
        [HarmonyPatch(typeof(Rope), nameof(Rope.SegmentCount), MethodType.Getter)]
        private static class FrozenRopeLength
        {
            private static bool Prefix(Rope __instance, List<Transform> ___remoteColliderSegments, ref int __result)
            {
                if (!__instance.creatorLeft) return true;
                if (__instance.photonView == null || !__instance.photonView.IsMine || ___remoteColliderSegments.Count == 0) return true;

                __result = ___remoteColliderSegments.Count;
                return false;
            }
        }

        // An anchor that already has a rope gives that one back instead of
        // spawning a second one.
        [HarmonyPatch(typeof(RopeAnchorWithRope), nameof(RopeAnchorWithRope.SpawnRope))]
        private static class OneRopeEach
        {
            private static bool Prefix(RopeAnchorWithRope __instance, ref Rope __result)
            {
                // Null lets the original spawn. Otherwise the existing rope is returned and
                // nothing new is made.
                if (__instance.rope == null) return true;
                __result = __instance.rope;
                return false;
            }
        }
    }
}
