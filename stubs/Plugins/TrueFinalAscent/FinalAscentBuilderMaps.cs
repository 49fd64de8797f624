// Stand-in for True Final Ascent's loading of a Builder map: only the member src/Compat/TfaMaps.cs reaches by name.

using Photon.Pun;
using Zorro.Core;

namespace TrueFinalAscent
{
    // Starts the island at the ascent through the kiosk as the game does (the first level stands in for the Builder map).
    public static class FinalAscentBuilderMaps
    {
        public static void Load(AirportCheckInKiosk kiosk, string path, int ascent, byte[] serializedRunSettings)
        {
            kiosk.photonView.RPC("BeginIslandLoadRPC", RpcTarget.All, SingletonAsset<MapBaker>.Instance.GetLevel(0), ascent, serializedRunSettings);
        }
    }
}
