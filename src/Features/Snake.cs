using Photon.Pun;

namespace UltimateAscent.Features;

/// <summary>A snake of the Tropics: a tree snake or a ground snake, run by the master client.</summary>
internal sealed class Snake : MonoBehaviourPun, IPunObservable
{
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
    }
}
