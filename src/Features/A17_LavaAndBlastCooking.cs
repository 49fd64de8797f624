/*
 * Wrecks food whose cooking finishes during a lava cook pass or an explosion. A depth counter
 * marks when either call is running. The controlling client then broadcasts a special cooking
 * state, and each client's RPC prefix turns that state into the wreck flag instead of running the
 * normal handler.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Core;

namespace UltimateAscent.Features;

/// <summary>
/// Ascent 17: food that finishes cooking in lava or in a blast is wrecked. The controller
/// tells everyone through a cooking state vanilla never sends.
/// </summary>
static class A17_LavaAndBlastCooking
{
    const ItemCooking.NetworkedCooking Char = (ItemCooking.NetworkedCooking)85;
    /// <summary>
    /// Counts entries per thread, so nested lava and blast calls stay marked until the outermost
    /// one ends.
    /// </summary>
    [ThreadStatic] static int scorching;

    static void Enter() => scorching++;

    /// <summary>
    /// Finalizers run even when the patched method throws, so the counter always drops again.
    /// Returning the exception unchanged lets it propagate.
    /// </summary>
    static Exception Leave(Exception exception)
    {
        scorching--;
        return exception;
    }

    [HarmonyPatch(typeof(Lava), "TryCookItems")]
    static class LavaCooking
    {
        static void Prefix() => Enter();

        static Exception Finalizer(Exception __exception) => Leave(__exception);
    }

    [HarmonyPatch(typeof(AOE), "Explode")]
    static class BlastCooking
    {
        static void Prefix() => Enter();

        static Exception Finalizer(Exception __exception) => Leave(__exception);
    }

    [HarmonyPatch(typeof(ItemCooking), "FinishCooking")]
    static class Scorch
    {
        static void Prefix(ItemCooking __instance)
        {
            // Only the controller sends, so each item gets one broadcast rather than one from
            // every client.
            if (scorching <= 0 || !A17_HotCampfires.On
                || __instance.wreckWhenCooked || __instance.photonView == null || !__instance.photonView.AmController)
            {
                return;
            }
            __instance.photonView.RPC("SyncCookingStateRPC", RpcTarget.All, Char);
        }
    }

    [HarmonyPatch(typeof(ItemCooking), "SyncCookingStateRPC")]
    static class Charred
    {
        static bool Prefix(ItemCooking __instance, ItemCooking.NetworkedCooking newState)
        {
            // Any other state runs the normal handler.
            if (newState != Char)
            {
                return true;
            }
            __instance.wreckWhenCooked = true;
            return false;
        }
    }
}
