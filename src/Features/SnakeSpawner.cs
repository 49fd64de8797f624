/*
 * Spawns snakes under its parent transform when asked; once a call on the master client has
 * spawned them, later calls return an empty list.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace UltimateAscent.Features
{
    internal sealed class SnakeSpawner : MonoBehaviour, ISpawner
    {
        bool done;

        public List<PhotonView> TrySpawnItems()
        {
            if (done) return new List<PhotonView>();
            done = PhotonNetwork.IsMasterClient;
            return Snakes.Spawn(transform.parent);
        }
    }
}
