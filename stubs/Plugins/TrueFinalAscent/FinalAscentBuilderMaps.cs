// Stand-in for True Final Ascent's loading of a Builder map: only the member src/Compat/TfaMaps.cs reaches by name.

using Photon.Pun;
using Zorro.Core;

namespace TrueFinalAscent
{
    // Keeps the Builder map and ascent it is asked to load, then starts the island through the kiosk as the game does.
    public static class FinalAscentBuilderMaps
    {
        public static string Path { get; set; }

        public static int Ascent { get; set; }

        public static void Load(AirportCheckInKiosk kiosk, string path, int ascent, byte[] serializedRunSettings)
        {
            Path = path;
            Ascent = ascent;
            kiosk.photonView.RPC("BeginIslandLoadRPC", RpcTarget.All, SingletonAsset<MapBaker>.Instance.GetLevel(0), ascent, serializedRunSettings);
        }
    }
}
