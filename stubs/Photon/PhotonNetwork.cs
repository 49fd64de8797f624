// Stand-in for the network layer's PhotonNetwork (Photon.Pun): an offline room by default; only what src/ uses.
//
// How a run or a test plays a room (these entry points are the stand-in's own):
//   PhotonNetwork.StartRoom()                    the room of single play: OfflineMode stays true, the local player is master.
//   PhotonNetwork.StartRoom(online: true)        an online room with the local player as master client.
//   PhotonNetwork.StartRoom(true, asMaster: false)  an online room joined as a client: a remote master is there first.
//   PhotonNetwork.AddRemotePlayer("name")        another player enters (OnPlayerEnteredRoom).
//   PhotonNetwork.InstantiateAs(player, name, at) an object another player made arrives (his scout, say).
//   PhotonNetwork.RemovePlayer(player)           a player leaves: its objects go, the master passes on if it was the master.
//   PhotonNetwork.SetMasterClient(player)        the master changes (OnMasterClientSwitched).
//   PhotonNetwork.ReceiveEvent(code, data, from) an event arrives from another player (IOnEventCallback.OnEvent).
//   PhotonNetwork.LeaveRoom()                    back to no room.
// The local player is always actor 1; remote players get 2, 3, ... There is no other client: RPCs and
// events run here only for the receivers that include this client; every raised event is kept in Raised.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Photon.Pun
{
    // Inside the namespace, so that these win over the game's own global Player.
    using ExitGames.Client.Photon;
    using Photon.Realtime;

    public static class PhotonNetwork
    {
        private static readonly List<object> callbackTargets = new List<object>();
        private static readonly List<GameObject> instantiated = new List<GameObject>();
        private static int nextActor = 2;

        public static bool OfflineMode { get; set; } = true;

        public static Room CurrentRoom { get; private set; }

        public static Player LocalPlayer { get; } = new Player(1, true);

        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

        /// <summary>Every event raised here, whoever it was for.</summary>
        public static readonly List<(byte Code, object Content, RaiseEventOptions Options)> Raised
            = new List<(byte Code, object Content, RaiseEventOptions Options)>();

        public static bool InRoom => CurrentRoom != null;

        public static bool IsMasterClient
            => OfflineMode || (CurrentRoom != null && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber);

        public static Player MasterClient
            => CurrentRoom != null ? CurrentRoom.GetPlayer(CurrentRoom.MasterClientId) : OfflineMode ? LocalPlayer : null;

        public static Player[] PlayerList
            => CurrentRoom == null ? Array.Empty<Player>() : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();

        // Milliseconds on the network clock; it runs with the engine's unscaled time.
        public static int ServerTimestamp => (int)(long)(UnityEngine.Time.unscaledTime * 1000.0);

        public static double Time => (uint)ServerTimestamp / 1000.0;

        public static Room StartRoom(bool online = false, bool asMaster = true, string name = "Room")
        {
            OfflineMode = !online;
            CurrentRoom = new Room(name);
            CurrentRoom.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            CurrentRoom.MasterClientId = LocalPlayer.ActorNumber;
            if (online && !asMaster)
            {
                CurrentRoom.MasterClientId = AddPlayer("Host").ActorNumber;
            }
            Callbacks(c => c.OnJoinedRoom());
            return CurrentRoom;
        }

        public static Player AddRemotePlayer(string nickName = null)
        {
            if (CurrentRoom == null)
            {
                throw new InvalidOperationException("No room to enter: call StartRoom first.");
            }
            Player player = AddPlayer(nickName);
            Callbacks(c => c.OnPlayerEnteredRoom(player));
            return player;
        }

        private static Player AddPlayer(string nickName)
        {
            var player = new Player(nextActor++, false) { NickName = nickName };
            CurrentRoom.Players[player.ActorNumber] = player;
            return player;
        }

        public static void RemovePlayer(Player player)
        {
            if (CurrentRoom == null || player == null || player.IsLocal || !CurrentRoom.Players.Remove(player.ActorNumber))
            {
                return;
            }
            DestroyPlayerObjects(player.ActorNumber, true);
            Callbacks(c => c.OnPlayerLeftRoom(player));
            if (CurrentRoom.MasterClientId == player.ActorNumber)
            {
                SetMasterClient(CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).First());
            }
        }

        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (CurrentRoom == null || masterClientPlayer == null || !CurrentRoom.Players.ContainsKey(masterClientPlayer.ActorNumber))
            {
                return false;
            }
            CurrentRoom.MasterClientId = masterClientPlayer.ActorNumber;
            Callbacks(c => c.OnMasterClientSwitched(masterClientPlayer));
            return true;
        }

        public static void LeaveRoom()
        {
            if (CurrentRoom == null)
            {
                return;
            }
            CurrentRoom = null;
            OfflineMode = true;
            LocalPlayer.CustomProperties.Clear();
            Callbacks(c => c.OnLeftRoom());
        }

        public static void AddCallbackTarget(object target)
        {
            if (target != null && !callbackTargets.Contains(target))
            {
                callbackTargets.Add(target);
            }
        }

        public static void RemoveCallbackTarget(object target) => callbackTargets.Remove(target);

        internal static void Callbacks(Action<MonoBehaviourPunCallbacks> call)
        {
            foreach (object target in callbackTargets.ToArray())
            {
                if (target is MonoBehaviourPunCallbacks callbacks && callbacks != null)
                {
                    call(callbacks);
                }
            }
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom && !OfflineMode)
            {
                return false;
            }
            raiseEventOptions ??= new RaiseEventOptions();
            Raised.Add((eventCode, eventContent, raiseEventOptions));
            bool toMe = raiseEventOptions.TargetActors != null
                ? Array.IndexOf(raiseEventOptions.TargetActors, LocalPlayer.ActorNumber) >= 0
                : raiseEventOptions.Receivers == ReceiverGroup.All
                  || (raiseEventOptions.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
            if (toMe)
            {
                ReceiveEvent(eventCode, eventContent, LocalPlayer.ActorNumber);
            }
            return true;
        }

        public static void ReceiveEvent(byte eventCode, object eventContent, int sender)
        {
            var data = new EventData { Code = eventCode, CustomData = eventContent, Sender = sender };
            foreach (object target in callbackTargets.ToArray())
            {
                if (target is IOnEventCallback listener && !(target is UnityEngine.Object unity && unity == null))
                {
                    listener.OnEvent(data);
                }
            }
        }

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => Spawn(prefabName, position, rotation, data, LocalPlayer.ActorNumber);

        public static GameObject InstantiateAs(Player player, string prefabName, Vector3 position, Quaternion rotation)
            => Spawn(prefabName, position, rotation, null, player.ActorNumber);

        // Only the master client makes room objects.
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => IsMasterClient ? Spawn(prefabName, position, rotation, data, 0) : null;

        // The game's item spawn: an item as a room object. The flag the game passes is kept by
        // the game's items themselves; the stand-in has no use for it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject InstantiateItemRoom(string itemName, Vector3 position, Quaternion rotation, bool flag = false)
            => InstantiateRoomObject("0_Items/" + itemName, position, rotation);

        private static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, object[] data, int owner)
        {
            if (!InRoom && !OfflineMode)
            {
                Console.Error.WriteLine("PhotonNetwork: cannot instantiate " + prefabName + " outside a room.");
                return null;
            }
            GameObject made = PrefabPool.Instantiate(prefabName, position, rotation);
            if (made == null)
            {
                return null;
            }
            foreach (PhotonView view in made.GetComponentsInChildren<PhotonView>(true))
            {
                view.ViewID = PhotonView.AllocateViewID();
                view.OwnerActorNr = owner;
                view.CreatorActorNr = owner;
                view.InstantiationData = data;
                view.isRuntimeInstantiated = true;
            }
            instantiated.Add(made);
            // The pool hands the copy over inactive, so its views are set before its Awake runs.
            made.SetActive(true);
            return made;
        }

        public static PhotonView GetPhotonView(int viewID) => PhotonView.Find(viewID);

        public static void Destroy(PhotonView targetView)
        {
            if (targetView != null)
            {
                Destroy(targetView.gameObject);
            }
        }

        public static void Destroy(GameObject targetGo)
        {
            if (targetGo != null)
            {
                RemoveInstantiatedGO(targetGo, !InRoom);
            }
        }

        // Destroys every object that player instantiated.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DestroyPlayerObjects(int playerId, bool localOnly = false)
        {
            foreach (GameObject go in instantiated.ToArray())
            {
                PhotonView view = go != null ? go.GetComponent<PhotonView>() : null;
                if (view != null && view.OwnerActorNr == playerId)
                {
                    RemoveInstantiatedGO(go, localOnly);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RemoveInstantiatedGO(GameObject go, bool localOnly)
        {
            instantiated.Remove(go);
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
            {
                view.ViewID = 0;
            }
            PrefabPool.Destroy(go);
        }
    }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);

        void Destroy(GameObject gameObject);
    }

    // Prefabs by name: those put in ResourceCache, else what Resources.Load finds (then cached).
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        // The copy comes back inactive; PhotonNetwork activates it.
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!ResourceCache.TryGetValue(prefabId, out GameObject prefab) || prefab == null)
            {
                prefab = Resources.Load<GameObject>(prefabId);
                if (prefab == null)
                {
                    Console.Error.WriteLine("DefaultPool: no prefab " + prefabId + ".");
                    return null;
                }
                ResourceCache[prefabId] = prefab;
            }
            bool wasActive = prefab.activeSelf;
            if (wasActive)
            {
                prefab.SetActive(false);
            }
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (wasActive)
            {
                prefab.SetActive(true);
            }
            return instance;
        }

        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }
}
