// Stand-in for the network layer's players, room and events (Photon.Realtime, ExitGames.Client.Photon): only what src/ uses.
// Properties set here are applied at once and reported to the room's callback targets.

using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Player
    {
        internal Player(int actorNumber, bool isLocal)
        {
            ActorNumber = actorNumber;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; }

        public bool IsLocal { get; }

        public string NickName { get; set; }

        /// <summary>Set by a run for a player who dropped out but may come back.</summary>
        public bool IsInactive { get; set; }

        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool IsMasterClient => PhotonNetwork.MasterClient == this;

        /// <summary>
        /// Always returns true and reports the change, even for a null or empty table, and it keeps
        /// keys of any type. Photon returns false for such a table and keeps only string keys.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            CustomProperties.Merge(propertiesToSet);
            PhotonNetwork.Callbacks(c => c.OnPlayerPropertiesUpdate(this, propertiesToSet));
            return true;
        }

        public override string ToString() => "#" + ActorNumber + " '" + NickName + "'";
    }

    public class Room
    {
        internal Room(string name) => Name = name;

        public string Name { get; }

        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();

        public int MasterClientId { get; internal set; }

        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>
        /// Like Player's: returns true and reports even a null or empty table, where Photon returns
        /// false.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            CustomProperties.Merge(propertiesToSet);
            PhotonNetwork.Callbacks(c => c.OnRoomPropertiesUpdate(propertiesToSet));
            return true;
        }

        public Player GetPlayer(int id) => Players.TryGetValue(id, out Player player) ? player : null;
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }
}

namespace ExitGames.Client.Photon
{
    // A missing key reads as null.
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }

        // A null value removes the key.
        internal void Merge(Hashtable changes)
        {
            if (changes == null)
            {
                return;
            }
            foreach (KeyValuePair<object, object> change in changes)
            {
                if (change.Value == null)
                {
                    Remove(change.Key);
                }
                else
                {
                    base[change.Key] = change.Value;
                }
            }
        }
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;

        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}
