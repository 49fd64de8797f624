namespace UltimateAscent.Core;

using Features;
using Features.Fixes;
using Features.Weather;
using Compat;
using Photon.Pun;
using Photon.Realtime;
using System;

/// <summary>
/// The mod's own clock and party line: the per-frame work of every feature runs
/// from this component, and the messages between players of a room with the mod
/// installed arrive here as well. A feature that fails is switched off on its own
/// instead of taking the rest with it.
/// </summary>
sealed class Runtime : MonoBehaviourPunCallbacks, IOnEventCallback
{
    // Each step that has failed once is taken out of the frame list rather than
    // being tried (and throwing) every frame.
    readonly bool[] failed = new bool[Ticks.Length];

    // The per-frame steps, in the order they run.
    static readonly Action[] Ticks =
    [
        HostOptions.Publish, BoardingPassUi.Tick, RopeFixes.Tick, A11_RuleZero.Tick, A19_NoReviveStatues.Tick, A20_BingBong.Tick, A23_HotSun.Tick, BurnedItems.Tick,
        A17_BeeAmbush.Tick, A17_Looker.Tick, A17_BananaDarkness.Tick, A15_FoodPoison.Tick, ToxicDrink.Tick, A13_ButterFingers.Tick, A14_Items.Tick, A17_Traps.Tick,
        GloomCrows.Tick, PeakZombies.Tick, Crabs.Tick,
        A22_Episodes.Tick, ClimbingChalkHands.Tick, CalderaTide.Tick, MoreNests.Tick, GloomFood.Tick, KilnAsh.Tick,
        A17_Hazards.Tick, AlpineSnowfall.Tick,
        WeatherGrace.Tick, A25_AllWeather.Tick, ExtraTornadoes.Tick, WindDebris.Tick, SixSlotBackpack.Tick, ChallengeModes.Tick, CosmeticUnlocks.Tick, PainSash.Tick, RunCounts.Tick, ItemStats.Watch,
    ];

    void Update()
    {
        // Until the plugin is ready, no step runs and none can be marked failed.
        if (!Plugin.Ready) return;
        for (int i = 0; i < Ticks.Length; i++)
        {
            // The flags live on this component, so a failed step stays off for as long as the
            // component exists.
            if (failed[i]) continue;
            try { Ticks[i](); }
            catch (Exception e)
            {
                failed[i] = true;
                Plugin.Log.LogError($"{Ticks[i].Method.DeclaringType?.Name}.{Ticks[i].Method.Name} failed and was switched off for this session: {e}");
            }
        }
    }

    public void OnEvent(ExitGames.Client.Photon.EventData photonEvent)
    {
        // Every Photon event this client receives is handed on.
        Net.Receive(photonEvent);
    }

    public override void OnJoinedRoom()
    {
        Net.SetLocalPlayer(BoardingPassUi.VersionKey, Plugin.Version);
        // Publishes on joining even before the plugin is ready, since Update only starts
        // publishing once it is.
        HostOptions.Publish();
    }

    public override void OnMasterClientSwitched(Player newMasterClient)
    {
        // The master client has changed, so IsHost may now differ on this client.
        A11_RuleZero.Reset();
        HostOptions.Publish();
    }

    public override void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged)
    {
    }
}
