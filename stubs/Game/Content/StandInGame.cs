// Stand-in for the game's start: the one entry that boots the stand-in game (its content made once,
// a room of single play unless a run already joined one, then the "Airport" scene), the climb the
// boarding pass starts, the next segment reached, the way off the mountain (the won run), and the
// loader's part for a plugin.
//
//     StandInGame.Boot();                  items, prefabs and scenes made; "Airport" loaded
//     StandInGame.LoadPlugin<Plugin>();    the loader's part: the plugin on its own GameObject (Awake runs)
//     StandInGame.Climb(ascent);           the kiosk loads today's level (or the map picked) at that ascent
//     EngineLoop.RunFrames(n);             the game runs
//     StandInGame.EnterSegment(i);         the scouts reach segment i: its spawners spawn
//     StandInGame.Escape(viaNadir);        the scouts take the way off: the run is won, its end screen opens
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Game.Content
{
    public static class StandInGame
    {
        public static bool Built { get; private set; }

        public static void Boot()
        {
            if (!Built)
            {
                Built = true;
                GamePrefabs.Build();
                GameItems.Build();
                GameScenes.Register();
            }
            // The player's name, as the game takes it from the player's account.
            if (string.IsNullOrEmpty(PhotonNetwork.LocalPlayer.NickName)) PhotonNetwork.LocalPlayer.NickName = "Scout";
            if (!PhotonNetwork.InRoom) PhotonNetwork.StartRoom();
            SceneManager.LoadScene(GameScenes.Airport);
        }

        // What the loader does for a plugin type: its component on a GameObject of its own.
        public static T LoadPlugin<T>() where T : BaseUnityPlugin => Chainloader.Load<T>();

        // The boarding pass's start at the kiosk: every client loads the level at that ascent.
        public static void Climb(int ascent)
        {
            AirportCheckInKiosk kiosk = Object.FindAnyObjectByType<AirportCheckInKiosk>();
            if (kiosk == null) throw new System.InvalidOperationException("Not in the airport: Boot first.");
            // A player presses start only once the airport runs: its first frame starts its components.
            EngineLoop.RunFrame();
            kiosk.StartGame(ascent);
        }

        // The scouts reach a segment of the mountain: it becomes the current one and its spawners spawn.
        public static void EnterSegment(int segment)
        {
            MapHandler map = MapHandler.Instance;
            if (map == null || segment < 0 || segment >= map.segments.Length) return;
            map.currentSegment = segment;
            // Past the beach the scouts have left the shore, by the campfire that ended the last segment.
            if (segment > 0) GameHandler.PlayersHaveLeftShore = MapHandler.LastSeenCampfireIsSafe = true;
            map.SpawnCurrentSegment();
        }

        // The scouts take the way off the mountain: the helicopter the peak's flares call (from ascent 8
        // they call none), or the way out of the Nadir. The game's win: every scout wins, the run is won,
        // the ascent completed, then the end screen opens. False where there is no way off.
        public static bool Escape(bool viaNadir = false)
        {
            MapHandler map = MapHandler.Instance;
            if (map == null || !viaNadir && !Ascents.shouldSpawnFlare) return false;
            map.inNadir = viaNadir;
            foreach (Character scout in Character.AllCharacters.ToArray())
            {
                CharacterStats stats = scout.GetComponent<CharacterStats>();
                if (stats != null) stats.Win(viaNadir);
            }
            GlobalEvents.TriggerSomeoneWonRun();
            Zorro.Core.Singleton<AchievementManager>.Instance.TryCompleteAscent();
            Object.FindAnyObjectByType<EndScreen>(FindObjectsInactive.Include).gameObject.SetActive(true);
            return true;
        }
    }
}
