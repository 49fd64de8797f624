using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateAscent.Features;

// One spawner under the first segment of Map Data, after the berries in load order.
// The second segment is another copy; this component turns itself off there.
internal sealed class GoatSpawner : MonoBehaviour, ISpawner
{
    private bool done;

    public List<PhotonView> TrySpawnItems()
    {
        // Once the host has run this, later calls return an empty list; on a client done stays
        // false, so each call goes through again.
        if (done) return new();
        done = PhotonNetwork.IsMasterClient;   // only the host goes on to make them; clients wait for the copies
        return Goats.Spawn(transform.parent);
    }
}
