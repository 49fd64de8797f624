/*
 * Redirects a non-host client's WarpPlayerRPC into a message for the host, which then performs it.
 * ThroughTheHost skips the client's own RPC call, and AskHost sends the view id, target and poof
 * flag. The handler registered by Listen checks these and calls the RPC for everyone, so Listen
 * must have run before such messages arrive.
 */
using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features.Fixes;

// A client's warp goes through the host, which only warps the sender's own scout.
internal static class HostWarps
{
    const string WarpMessage = "warp";
    const string WarpRpc = "WarpPlayerRPC";

    internal static int Passed, MadeForOthers;

    internal static void Listen() => Net.Handle(WarpMessage, args =>
    {
        // Only the host acts, and a message that is too short or carries the wrong types is
        // dropped without a log.
        if (!PhotonNetwork.IsMasterClient || args.Length < 3 || args[0] is not int viewId || args[1] is not Vector3 to || args[2] is not bool poof) return;
        var climber = PhotonView.Find(viewId);
        if (climber == null || climber.GetComponent<Character>() == null || climber.Owner == null || climber.Owner.ActorNumber != Net.Sender)
        { Plugin.Log.LogWarning($"A warp asked by player {Net.Sender} for view {viewId} was refused: only your own scout can be warped this way."); return; }
        MadeForOthers++;
        climber.RPC(WarpRpc, RpcTarget.All, to, poof);
    });

    internal static void AskHost(PhotonView scout, Vector3 to, bool poof) => Net.SendTo(PhotonNetwork.MasterClient, WarpMessage, scout.ViewID, to, poof);

    [HarmonyPatch(typeof(PhotonView), nameof(PhotonView.RPC), new[] { typeof(string), typeof(RpcTarget), typeof(object[]) })]
    static class ThroughTheHost
    {
        static bool Prefix(PhotonView __instance, string methodName, object[] parameters)
        {
            // The host's own call from the handler fails the IsMasterClient test here and runs
            // normally, so it is not sent around again.
            if (methodName != WarpRpc || !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient ||
                PhotonNetwork.MasterClient == null || parameters == null || parameters.Length < 2 || parameters[0] is not Vector3 to || parameters[1] is not bool poof) return true;
            Passed++;
            HostWarps.AskHost(__instance, to, poof);    // The same warp, sent by the host.
            return false;
        }
    }
}
