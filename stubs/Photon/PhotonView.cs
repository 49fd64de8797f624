// Stand-in for the network layer's PhotonView and its companions (Photon.Pun): only what src/ uses.
// RPC calls the [PunRPC] methods of that name on the view's own GameObject when this client is among
// the receivers; there is no other client.

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace Photon.Pun
{
    // Inside the namespace, so that these win over the game's own global Player.
    using ExitGames.Client.Photon;
    using Photon.Realtime;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public enum ViewSynchronization { Off, ReliableDeltaCompressed, Unreliable, UnreliableOnChange }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private static int nextViewID = 1;

        private int viewID;

        public int ViewID
        {
            get => viewID;
            set
            {
                if (viewID != 0 && views.TryGetValue(viewID, out PhotonView held) && ReferenceEquals(held, this))
                {
                    views.Remove(viewID);
                }
                viewID = value;
                if (value != 0)
                {
                    views[value] = this;
                }
            }
        }

        /// <summary>The actor that owns the view; 0 for the room's (scene) objects, which the master controls.</summary>
        public int OwnerActorNr { get; set; }

        public int CreatorActorNr { get; set; }

        public object[] InstantiationData { get; set; }

        /// <summary>Made by PhotonNetwork.Instantiate (not placed in a scene).</summary>
        public bool isRuntimeInstantiated { get; internal set; }

        public List<Component> ObservedComponents { get; set; }

        public ViewSynchronization Synchronization { get; set; }

        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr)
            ?? (OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber ? PhotonNetwork.LocalPlayer : null);

        // The owner controls the view while in the room; otherwise the master does.
        public bool IsMine
        {
            get
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode)
                {
                    return true;
                }
                Player owner = Owner;
                return owner != null && !owner.IsInactive ? owner.IsLocal : PhotonNetwork.IsMasterClient;
            }
        }

        public bool AmController => IsMine;

        // A view with no id yet, or a copy still carrying its original's id, gets a new one.
        private void Awake()
        {
            // Any view that has no registered id gets one here. In PUN, a view made at runtime
            // keeps ViewID 0 until an id is allocated for it, and Awake only registers views that
            // already have an id.
            if (viewID == 0 || !views.TryGetValue(viewID, out PhotonView held) || !ReferenceEquals(held, this))
            {
                ViewID = AllocateViewID();
            }
        }

        private void OnDestroy() => ViewID = 0;

        /// <summary>
        /// Ids count up from 1 and skip taken ones. PUN instead gives each actor its own block of
        /// MAX_VIEW_IDS ids, so an id here says nothing about the actor that made it.
        /// </summary>
        internal static int AllocateViewID()
        {
            while (views.ContainsKey(nextViewID))
            {
                nextViewID++;
            }
            return nextViewID++;
        }

        public static PhotonView Find(int viewID)
        {
            if (!views.TryGetValue(viewID, out PhotonView view))
            {
                return null;
            }
            if (view == null)
            {
                views.Remove(viewID);
                return null;
            }
            return view;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // The ViaServer targets also run at once here, while PUN runs them locally only when
            // the server echoes them back. The buffered targets keep nothing for players who join
            // later.
            bool here = target switch
            {
                RpcTarget.Others or RpcTarget.OthersBuffered => false,
                RpcTarget.MasterClient => PhotonNetwork.IsMasterClient,
                _ => true,
            };
            if (here)
            {
                Execute(methodName, parameters ?? Array.Empty<object>());
            }
        }

        // Calls every matching [PunRPC] method on the components of this GameObject. A method whose
        // last parameter is a PhotonMessageInfo gets one from the local player.
        private void Execute(string methodName, object[] parameters)
        {
            bool found = false;
            foreach (MonoBehaviour component in GetComponents<MonoBehaviour>())
            {
                MethodInfo method = FindRpc(component.GetType(), methodName, parameters, out bool withInfo);
                if (method == null)
                {
                    continue;
                }
                found = true;
                object[] args = parameters;
                if (withInfo)
                {
                    args = new object[parameters.Length + 1];
                    parameters.CopyTo(args, 0);
                    args[parameters.Length] = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.ServerTimestamp, this);
                }
                try
                {
                    method.Invoke(component, args);
                }
                catch (TargetInvocationException error) when (error.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(error.InnerException).Throw();
                }
            }
            if (!found)
            {
                Console.Error.WriteLine($"PhotonView: no [PunRPC] method {methodName} taking {parameters.Length} arguments on {name}.");
            }
        }

        private static MethodInfo FindRpc(Type type, string methodName, object[] parameters, out bool withInfo)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (; type != null; type = type.BaseType)
            {
                foreach (MethodInfo method in type.GetMethods(all))
                {
                    if (method.Name != methodName || !method.IsDefined(typeof(PunRPC), true))
                    {
                        continue;
                    }
                    ParameterInfo[] wanted = method.GetParameters();
                    withInfo = wanted.Length == parameters.Length + 1 && wanted[^1].ParameterType == typeof(PhotonMessageInfo);
                    if (wanted.Length != parameters.Length && !withInfo)
                    {
                        continue;
                    }
                    bool fits = true;
                    for (int i = 0; i < parameters.Length && fits; i++)
                    {
                        fits = parameters[i] == null
                            ? !wanted[i].ParameterType.IsValueType
                            : wanted[i].ParameterType.IsInstanceOfType(parameters[i]);
                    }
                    if (fits)
                    {
                        return method;
                    }
                }
            }
            withInfo = false;
            return null;
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        // Not cached: a copied component would keep its original's view.
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    // Registers itself for the room's callbacks while enabled.
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);

        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        public virtual void OnJoinedRoom()
        {
        }

        public virtual void OnLeftRoom()
        {
        }

        public virtual void OnMasterClientSwitched(Player newMasterClient)
        {
        }

        public virtual void OnPlayerEnteredRoom(Player newPlayer)
        {
        }

        public virtual void OnPlayerLeftRoom(Player otherPlayer)
        {
        }

        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
        }

        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
        }
    }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    // The values one view sends or receives in one serialization, in order.
    public class PhotonStream
    {
        private readonly List<object> values;
        private int read;

        public PhotonStream(bool write, object[] incomingData)
        {
            IsWriting = write;
            values = incomingData != null ? new List<object>(incomingData) : new List<object>();
        }

        public bool IsWriting { get; }

        /// <summary>
        /// Appends even on a reading stream, where PUN logs an error and stores nothing.
        /// </summary>
        public void SendNext(object obj) => values.Add(obj);

        /// <summary>
        /// Reads even on a writing stream, where PUN logs an error and returns null.
        /// </summary>
        public object ReceiveNext() => values[read++];

        public object[] ToArray() => values.ToArray();
    }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            SentServerTime = (uint)timestamp / 1000.0;
            photonView = view;
        }

        public Player Sender { get; }

        public double SentServerTime { get; }

        public PhotonView photonView { get; }
    }
}
