// Stand-in for the game server library's basic types: Hashtable, events, operation answers and the peer.
using System;
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    // A missing key reads null.
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }
        public Hashtable(int x) : base(x) { }
        public new object this[object key]
        {
            get => key != null && TryGetValue(key, out object v) ? v : null;
            set => base[key] = value;
        }
        public object Clone() { var h = new Hashtable(); foreach (var kv in this) h[kv.Key] = kv.Value; return h; }
        public override string ToString()
        {
            var parts = new List<string>();
            foreach (var kv in this) parts.Add(kv.Key + "=" + kv.Value);
            return "{" + string.Join(", ", parts) + "}";
        }
    }

    public enum EventCaching : byte
    {
        DoNotCache = 0, MergeCache = 1, ReplaceCache = 2, RemoveCache = 3, AddToRoomCache = 4, AddToRoomCacheGlobal = 5,
        RemoveFromRoomCache = 6, RemoveFromRoomCacheForActorsLeft = 7, SliceIncreaseIndex = 10
    }

    public enum DeliveryMode : byte { Unreliable = 0, Reliable = 1, UnreliableUnsequenced = 2, ReliableUnsequenced = 3 }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public DeliveryMode DeliveryMode;
        public byte Channel;
        public bool Reliability
        {
            get => DeliveryMode == DeliveryMode.Reliable;
            set => DeliveryMode = value ? DeliveryMode.Reliable : DeliveryMode.Unreliable;
        }
    }

    public class EventData
    {
        public byte Code;
        public object CustomData { get; set; }
        // The actor who raised it; -1 for the server.
        public int Sender { get; set; } = -1;
        public EventData() { }
        public EventData(byte code, object customData, int sender) { Code = code; CustomData = customData; Sender = sender; }
        public override string ToString() => "event " + Code + " from " + Sender + ": " + CustomData;
    }

    public class OperationResponse
    {
        public byte OperationCode;
        public short ReturnCode;
        public string DebugMessage;
        public override string ToString() => "op " + OperationCode + " answered " + ReturnCode + (DebugMessage != null ? ": " + DebugMessage : "");
    }

    // The connection's counters: plain values that the start program may change.
    public class PhotonPeer
    {
        public int DisconnectTimeout { get; set; } = 10000;
        public int SentCountAllowance { get; set; } = 7;
        public int QueuedOutgoingCommands { get; set; }
        public int WarningSize { get; set; } = 100;
        /// <summary>
        /// RoundTripTime stays 0 here unless something sets it, so PhotonNetwork.GetPing reads 0;
        /// Photon's peer measures it from the live connection.
        /// </summary>
        public int RoundTripTime { get; set; }
    }
}
