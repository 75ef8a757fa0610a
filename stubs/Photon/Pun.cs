// Stand-in for the game's networking layer: PhotonNetwork, views, RPCs, instantiation and serialization, all within this process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Object = UnityEngine.Object;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    // What this process sent to the room (for the start program and tests to look at).
    public sealed class Outgoing
    {
        public byte Code;
        public object Content;
        public int[] TargetActors;
        public ReceiverGroup Receivers;
        public EventCaching Caching;
        public override string ToString() => "event " + Code + " " + Content + (TargetActors != null ? " to " + string.Join(",", TargetActors) : " to " + Receivers) + (Caching != EventCaching.DoNotCache ? " (" + Caching + ")" : "");
    }

    public static class PhotonNetwork
    {
        public const string PunVersion = "stand-in";
        // Set by the game stand-in: makes the object for a prefab name.
        public static Func<string, Vector3, Quaternion, GameObject> PrefabSource;

        /// <summary>
        /// The client starts out as actor 1 and already connected to the master server, so rooms
        /// can be made with no connect call; PUN's client starts disconnected until a connect
        /// method succeeds.
        /// </summary>
        public static readonly LoadBalancingClient NetworkingClient = new LoadBalancingClient
        {
            LocalPlayer = new Player("", 1, true), State = ClientState.ConnectedToMasterServer
        };
        public static readonly List<Outgoing> Sent = new List<Outgoing>();
        // The room's stored events (instantiations, buffered RPCs, events cached by their sender).
        public static readonly List<EventData> RoomCache = new List<EventData>();
        public static object keyByteZero = (byte)0, keyByteOne = (byte)1, keyByteTwo = (byte)2, keyByteThree = (byte)3, keyByteFour = (byte)4,
            keyByteFive = (byte)5, keyByteSix = (byte)6, keyByteSeven = (byte)7, keyByteEight = (byte)8;
        public static Hashtable removeFilter = new Hashtable();
        public static RaiseEventOptions ServerCleanOptions = new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache };

        public static bool AutomaticallySyncScene;
        public static bool IsMessageQueueRunning = true;
        public static bool OfflineMode;
        public static int SerializationRate = 10;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly List<object> Targets = new List<object>();

        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static Room CurrentRoom => NetworkingClient.InRoom ? NetworkingClient.CurrentRoom : null;
        public static bool InRoom => NetworkingClient.InRoom;
        public static bool IsConnected => OfflineMode || NetworkingClient.IsConnected;
        public static bool IsConnectedAndReady => OfflineMode || NetworkingClient.IsConnectedAndReady;
        public static bool IsMasterClient => InRoom ? CurrentRoom.MasterClientId == LocalPlayer.ActorNumber : OfflineMode;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static Player[] PlayerList => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();
        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        /// <summary>
        /// ServerTimestamp and Time come from a stopwatch started in this process, not from a clock
        /// synchronized with the server as in PUN, so they begin near zero at startup.
        /// </summary>
        public static int ServerTimestamp => (int)Clock.ElapsedMilliseconds;
        public static double Time => Clock.Elapsed.TotalSeconds;
        public static int GetPing() => NetworkingClient.LoadBalancingPeer.RoundTripTime;

        // Calls every callback target of that kind: registered ones and enabled MonoBehaviourPunCallbacks.
        public static void Callbacks<T>(Action<T> call) where T : class
        {
            var all = new List<T>();
            foreach (object t in Targets.ToArray()) if (t is T one && !(t is Object o && o == null)) all.Add(one);
            foreach (MonoBehaviourPunCallbacks b in Object.FindObjectsOfType<MonoBehaviourPunCallbacks>())
                if (b is T one && b.isActiveAndEnabled && !all.Contains(one)) all.Add(one);
            foreach (T one in all)
            {
                try { call(one); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // ---- rooms ----

        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null, TypedLobby typedLobby = null, string[] expectedUsers = null)
        {
            if (InRoom) { Debug.LogError("CreateRoom failed: already in a room."); return false; }
            // The room is entered at once and OnCreatedRoom and OnJoinedRoom run before this
            // returns, whereas PUN only sends the request and calls back later; the lobby argument
            // is ignored.
            Enter(new Room(string.IsNullOrEmpty(roomName) ? Guid.NewGuid().ToString("N") : roomName, roomOptions) { ExpectedUsers = expectedUsers }, true);
            return true;
        }

        public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby, string[] expectedUsers = null)
        {
            if (InRoom) return false;
            if (LocalRoom.Last != null && LocalRoom.Last.Name == roomName && LocalRoom.Last.PlayerCount > 0) return JoinRoom(roomName, expectedUsers);
            return CreateRoom(roomName, roomOptions, typedLobby, expectedUsers);
        }

        /// <summary>
        /// Property filter, player count, matchmaking mode and lobby are all ignored: this always
        /// creates a new room, unlike PUN, which first tries to join a fitting open room.
        /// </summary>
        public static bool JoinRandomOrCreateRoom(Hashtable expectedCustomRoomProperties = null, byte expectedMaxPlayers = 0, MatchmakingMode matchingType = MatchmakingMode.FillRoom,
            TypedLobby typedLobby = null, string sqlLobbyFilter = null, string roomName = null, RoomOptions roomOptions = null, string[] expectedUsers = null) =>
            CreateRoom(roomName, roomOptions, typedLobby, expectedUsers);

        // Joins the room this process knows by that name (left earlier, others still in it).
        public static bool JoinRoom(string roomName, string[] expectedUsers = null)
        {
            if (InRoom || !IsConnected) return false;
            Room room = LocalRoom.Last;
            short code = 0; string why = null;
            if (room == null || room.Name != roomName || room.PlayerCount == 0) { code = 32758; why = "Game does not exist"; }
            else if (!room.IsOpen) { code = 32764; why = "Game closed"; }
            else if (room.MaxPlayers > 0 && room.PlayerCount >= room.MaxPlayers) { code = 32765; why = "Game full"; }
            // The failure callback runs synchronously before true is returned; in PUN,
            // OnJoinRoomFailed arrives later as the server's answer.
            if (code != 0) { Callbacks<IMatchmakingCallbacks>(c => c.OnJoinRoomFailed(code, why)); return true; }
            Enter(room, false);
            return true;
        }

        public static bool LeaveRoom(bool becomeInactive = true)
        {
            Room room = CurrentRoom;
            if (room == null) return false;
            Player me = LocalPlayer;
            room.Players.Remove(me.ActorNumber);
            me.RoomReference = null;
            NetworkingClient.State = ClientState.ConnectedToMasterServer;
            if (room.MasterClientId == me.ActorNumber) room.MasterClientId = room.Players.Count > 0 ? room.Players.Keys.Min() : 0;
            Callbacks<IMatchmakingCallbacks>(c => c.OnLeftRoom());
            return true;
        }

        public static bool SetMasterClient(Player masterClientPlayer) => IsMasterClient && CurrentRoom.SetMasterClient(masterClientPlayer);

        internal static void Enter(Room room, bool created)
        {
            Player old = LocalPlayer;
            var me = new Player(old.NickName, created ? 1 : room.NextActor(), true, old.UserId);
            if (created) room.NextActorNumber = 2;
            RoomCache.Clear();   // what an old room kept is not this one's
            foreach (var kv in old.CustomProperties) me.CustomProperties[kv.Key] = kv.Value;
            me.RoomReference = room;
            room.Players[me.ActorNumber] = me;
            if (created || room.MasterClientId == 0) room.MasterClientId = me.ActorNumber;
            NetworkingClient.LocalPlayer = me;
            NetworkingClient.CurrentRoom = room;
            LocalRoom.Last = room;
            // Views this process owned keep their owner under the new actor number, in his block of ids.
            foreach (PhotonView v in PhotonView.All)
                if (v.OwnerActorNr == old.ActorNumber && old.ActorNumber != me.ActorNumber)
                {
                    v.OwnerActorNr = me.ActorNumber;
                    if (v.ViewID / 1000 == old.ActorNumber) v.ViewID = me.ActorNumber * 1000 + v.ViewID % 1000;
                }
            NetworkingClient.State = ClientState.Joined;
            PhotonHandler.Ensure();
            if (created) Callbacks<IMatchmakingCallbacks>(c => c.OnCreatedRoom());
            Callbacks<IMatchmakingCallbacks>(c => c.OnJoinedRoom());
        }

        public static void LoadLevel(string levelName)
        {
            // The scene loads synchronously and the message queue keeps running, whereas PUN loads
            // asynchronously and pauses IsMessageQueueRunning until loading ends; the int overload
            // below never sets the synced scene property.
            if (AutomaticallySyncScene && IsMasterClient) CurrentRoom?.SetCustomProperties(new Hashtable { ["curScn"] = levelName });
            SceneManager.LoadScene(levelName);
        }

        public static void LoadLevel(int levelNumber) => SceneManager.LoadScene(levelNumber);

        // ---- events ----

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions) =>
            RaiseEventInternal(eventCode, eventContent, raiseEventOptions, sendOptions);

        public static bool RaiseEventInternal(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom && !OfflineMode) return false;
            RaiseEventOptions o = raiseEventOptions ?? RaiseEventOptions.Default;
            Send(eventCode, eventContent is Hashtable h ? h.Clone() : eventContent, o.TargetActors, o.Receivers, o.CachingOption);
            switch (o.CachingOption)
            {
                case EventCaching.RemoveFromRoomCache:
                    RoomCache.RemoveAll(e => (eventCode == 0 || e.Code == eventCode) && (o.TargetActors == null || o.TargetActors.Contains(e.Sender)) && Matches(e.CustomData, eventContent));
                    return true;
                case EventCaching.AddToRoomCache: RoomCache.Add(new EventData(eventCode, eventContent, LocalPlayer.ActorNumber)); break;
                case EventCaching.AddToRoomCacheGlobal: RoomCache.Add(new EventData(eventCode, eventContent, 0)); break;
            }
            bool toMe = o.TargetActors != null ? o.TargetActors.Contains(LocalPlayer.ActorNumber)
                : o.Receivers == ReceiverGroup.All || (o.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
            // A receiver in this process gets the event synchronously before RaiseEvent returns,
            // while PUN delivers events, including the sender's own copy, through the server on a
            // later dispatch.
            if (toMe) NetworkingClient.OnEvent(new EventData(eventCode, eventContent, LocalPlayer.ActorNumber));
            return true;
        }

        // A cached event matches a filter when every key of the filter holds the same value.
        private static bool Matches(object cached, object filter)
        {
            if (!(filter is Hashtable f) || f.Count == 0) return true;
            if (!(cached is Hashtable c)) return false;
            foreach (var kv in f) if (!Equals(c[kv.Key], kv.Value)) return false;
            return true;
        }

        // Stand-in only: what goes to the other programs in the room (the room server's link), when there is one.
        internal static Action<byte, object, int[], ReceiverGroup> Relay;

        internal static void Send(byte code, object content, int[] to, ReceiverGroup receivers, EventCaching caching)
        {
            Sent.Add(new Outgoing { Code = code, Content = content, TargetActors = to, Receivers = receivers, Caching = caching });
            // A removal from the room's store goes to no one.
            if (caching != EventCaching.RemoveFromRoomCache) Relay?.Invoke(code, content, to, receivers);
            if (Sent.Count > 2000) Sent.RemoveRange(0, 1000);
        }

        // ---- instantiation ----

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            InstantiateAs(LocalPlayer, prefabName, position, rotation, data, false);

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (InRoom && !IsMasterClient) { Debug.LogError("Only the master client can instantiate room objects: " + prefabName); return null; }
            return InstantiateAs(LocalPlayer, prefabName, position, rotation, data, true);
        }

        // Stand-in only: an object made by `creator` (a remote player's spawn arrives this way).
        public static GameObject InstantiateAs(Player creator, string prefabName, Vector3 position, Quaternion rotation, object[] data = null, bool roomObject = false)
        {
            if (!InRoom && !OfflineMode) { Debug.LogError("Failed to Instantiate prefab: " + prefabName + ". Client should be in a room."); return null; }
            int id = PhotonView.Allocate(roomObject ? 0 : creator.ActorNumber);
            var ev = new Hashtable
            {
                [keyByteZero] = prefabName, [keyByteOne] = position, [keyByteTwo] = rotation, [keyByteFive] = data,
                [keyByteSix] = ServerTimestamp, [keyByteSeven] = id, [keyByteEight] = roomObject
            };
            PhotonView.Reserved.Add(id);
            GameObject go;
            try { go = NetworkInstantiate(ev, creator); }
            finally { PhotonView.Reserved.Remove(id); }
            if (go == null) return null;
            RoomCache.Add(new EventData(202, ev, roomObject ? 0 : creator.ActorNumber));
            if (creator.IsLocal) Send(202, ev, null, ReceiverGroup.Others, EventCaching.AddToRoomCache);
            return go;
        }

        public static GameObject NetworkInstantiate(Hashtable instantiationEvent, Player creator)
        {
            string prefab = instantiationEvent[keyByteZero] as string;
            // Prefabs come only from PrefabSource; PUN loads them through
            // PhotonNetwork.PrefabPool, which by default reads from Resources.
            if (PrefabSource == null) { Debug.LogError("Failed to Instantiate prefab: " + prefab + ". No prefab source is set."); return null; }
            var made = new PhotonView.Making
            {
                Id = (int)instantiationEvent[keyByteSeven],
                Creator = creator != null ? creator.ActorNumber : 0,
                Owner = instantiationEvent[keyByteEight] is true ? 0 : (creator != null ? creator.ActorNumber : 0),
                Data = instantiationEvent[keyByteFive] as object[]
            };
            var was = PhotonView.Pending;
            PhotonView.Pending = made;
            GameObject go;
            try
            {
                go = PrefabSource(prefab, instantiationEvent[keyByteOne] is Vector3 p ? p : Vector3.zero,
                    instantiationEvent[keyByteTwo] is Quaternion r ? r : Quaternion.identity);
            }
            finally { PhotonView.Pending = was; }
            if (go == null) { Debug.LogError("Failed to Instantiate prefab: " + prefab + ". The prefab source has no such prefab."); return null; }
            // Views that awoke outside the call (or none awoke) are set up here.
            foreach (PhotonView v in go.GetComponentsInChildren<PhotonView>(true)) if (v.InstantiationId != made.Id) v.TakeMaking(made);
            return go;
        }

        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null) return;
            // There is no owner or master check: any caller removes the object and its buffered
            // events, whereas PUN logs an error and keeps the object when the caller is neither
            // its owner nor the master client.
            RemoveInstantiatedGO(targetGo, !InRoom);
        }

        public static void Destroy(PhotonView targetView) { if (targetView != null) Destroy(targetView.gameObject); }

        public static void RemoveInstantiatedGO(GameObject go, bool localOnly)
        {
            if (go == null) return;
            PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
            if (!localOnly)
            {
                foreach (int made in views.Select(v => v.InstantiationId).Where(i => i > 0).Distinct())
                {
                    RoomCache.RemoveAll(e => e.Code == 202 && e.CustomData is Hashtable h && Equals(h[keyByteSeven], made));
                    Send(204, new Hashtable { [keyByteZero] = made }, null, ReceiverGroup.Others, EventCaching.DoNotCache);
                }
                foreach (PhotonView v in views) RemoveBufferedRPCs(v.ViewID);
            }
            foreach (PhotonView v in views) { v.removedFromLocalViewList = true; v.Unregister(); }
            Object.Destroy(go);
        }

        public static void DestroyPlayerObjects(Player targetPlayer) => DestroyPlayerObjects(targetPlayer, false);

        internal static void DestroyPlayerObjects(Player targetPlayer, bool localOnly)
        {
            if (targetPlayer == null) return;
            // Any caller may remove any player's objects here; PUN allows this only to the master
            // client or for the caller's own objects and logs an error otherwise.
            foreach (PhotonView v in PhotonView.All.Where(v => v.isRuntimeInstantiated && v.CreatorActorNr == targetPlayer.ActorNumber && v.InstantiationId == v.ViewID).ToList())
                RemoveInstantiatedGO(v.gameObject, localOnly);
        }

        public static void RemoveBufferedRPCs(int viewId = 0, string methodName = null, int[] callersActorNumbers = null)
        {
            RoomCache.RemoveAll(e => e.Code == 200 && e.CustomData is Hashtable h
                && (viewId == 0 || Equals(h[keyByteZero], viewId))
                && (methodName == null || Equals(h[keyByteThree], methodName))
                && (callersActorNumbers == null || callersActorNumbers.Contains(e.Sender)));
        }

        // Tells `targetActor` (or everyone, -1) who owns which views: pairs of view id and owner.
        public static void OwnershipUpdate(int[] viewOwnerPairs, int targetActor = -1)
        {
            if (viewOwnerPairs == null) return;
            Send(212, viewOwnerPairs, targetActor > 0 ? new[] { targetActor } : null, ReceiverGroup.Others, EventCaching.DoNotCache);
            if (targetActor > 0 && targetActor != LocalPlayer.ActorNumber) return;
            for (int i = 0; i + 1 < viewOwnerPairs.Length; i += 2)
            {
                PhotonView v = PhotonView.Find(viewOwnerPairs[i]);
                if (v != null) v.OwnerActorNr = viewOwnerPairs[i + 1];
            }
        }

        public static bool CloseConnection(Player kickPlayer)
        {
            if (!IsMasterClient || kickPlayer == null || kickPlayer.IsLocal || CurrentRoom?.GetPlayer(kickPlayer.ActorNumber) == null) return false;
            Send(203, null, new[] { kickPlayer.ActorNumber }, ReceiverGroup.Others, EventCaching.DoNotCache);
            // The kicked player leaves at once through LocalRoom.Leave, so leave callbacks run
            // before this returns; in PUN the master only sends the request and the leave is seen
            // later.
            LocalRoom.Leave(kickPlayer);
            return true;
        }

        // ---- RPCs ----

        internal static void Rpc(PhotonView view, string methodName, RpcTarget target, Player to, object[] parameters)
        {
            if (view == null || string.IsNullOrEmpty(methodName)) return;
            parameters ??= new object[0];
            Player only = to ?? (target == RpcTarget.MasterClient && InRoom ? MasterClient : null);
            var content = new Hashtable { [keyByteZero] = view.ViewID, [keyByteTwo] = ServerTimestamp, [keyByteThree] = methodName, [keyByteFour] = parameters };
            if (InRoom)
            {
                int[] actors = to != null ? new[] { to.ActorNumber } : target == RpcTarget.MasterClient ? new[] { CurrentRoom.MasterClientId } : null;
                ReceiverGroup group = target == RpcTarget.Others || target == RpcTarget.OthersBuffered ? ReceiverGroup.Others : ReceiverGroup.All;
                bool buffered = target == RpcTarget.AllBuffered || target == RpcTarget.OthersBuffered || target == RpcTarget.AllBufferedViaServer;
                if (to == null || !to.IsLocal) Send(200, content, actors, group, buffered ? EventCaching.AddToRoomCache : EventCaching.DoNotCache);
                if (buffered) RoomCache.Add(new EventData(200, content, LocalPlayer.ActorNumber));
            }
            // One process: every target runs here, once, right away; one addressed to a player of another program runs there only.
            if (!RoomLink.Elsewhere(only)) RunRpc(view, methodName, LocalPlayer, parameters);
        }

        // Runs the method on every component of the view's object that declares it; false when none does.
        public static bool RunRpc(PhotonView view, string methodName, Player sender, object[] parameters)
        {
            var info = new PhotonMessageInfo(sender, ServerTimestamp, view);
            int ran = 0;
            foreach (MonoBehaviour part in view.gameObject.GetComponents<MonoBehaviour>())
            {
                if (part == null) continue;
                for (Type t = part.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo chosen = null; object[] args = null;
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.Name == methodName && Fit(m, parameters, info, out args)) { chosen = m; break; }
                    if (chosen == null) continue;
                    ran++;
                    try
                    {
                        object result = chosen.Invoke(part, args);
                        if (result is IEnumerator routine) part.StartCoroutine(routine);
                    }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    break;
                }
            }
            if (ran == 0) Debug.LogError("PhotonView with ID " + view.ViewID + " has no method \"" + methodName + "\" that takes " + parameters.Length + " argument(s).");
            return ran > 0;
        }

        private static bool Fit(MethodInfo m, object[] given, PhotonMessageInfo info, out object[] args)
        {
            ParameterInfo[] ps = m.GetParameters();
            args = new object[ps.Length];
            int g = 0;
            for (int i = 0; i < ps.Length; i++)
            {
                Type want = ps[i].ParameterType;
                if (g < given.Length)
                {
                    object v = given[g];
                    if (v == null ? want.IsValueType && Nullable.GetUnderlyingType(want) == null : !want.IsInstanceOfType(v))
                    {
                        if (v == null) return false;
                        try
                        {
                            // Convertible values are changed to the parameter's type, so an int
                            // argument can reach a float or long parameter, which PUN rejects as a
                            // type mismatch.
                            if (want.IsEnum && v is IConvertible) v = Enum.ToObject(want, v);
                            else if (v is IConvertible && typeof(IConvertible).IsAssignableFrom(want)) v = Convert.ChangeType(v, want);
                            else return false;
                        }
                        catch (Exception) { return false; }
                    }
                    args[i] = v; g++;
                }
                else if (want == typeof(PhotonMessageInfo)) args[i] = info;
                else if (ps[i].HasDefaultValue) args[i] = ps[i].DefaultValue;
                else return false;
            }
            return g == given.Length;
        }

        // ---- serialization (PhotonHandler calls it each frame) ----

        private static float _lastSerialize;

        internal static void Tick()
        {
            if (!InRoom || !IsMessageQueueRunning) return;
            float now = UnityEngine.Time.unscaledTime;
            if (now - _lastSerialize < 1f / Math.Max(1, SerializationRate)) return;
            _lastSerialize = now;
            foreach (PhotonView view in PhotonView.All.ToList())
            {
                if (view == null || !view.isActiveAndEnabled) continue;
                var parts = view.Observed();
                if (parts.Count == 0) continue;
                var info = new PhotonMessageInfo(view.Owner ?? MasterClient, ServerTimestamp, view);
                // The owner writes; a view that another player owns then reads what that player wrote.
                var write = new PhotonStream(true, null);
                // Every observed view is written each tick, even one this process does not
                // control, and such a view then reads back what its own components just wrote; in
                // PUN only the controlling client writes.
                foreach (IPunObservable p in parts) Serialize(p, write, info);
                if (view.IsMine) continue;
                var read = new PhotonStream(false, write.ToArray());
                foreach (IPunObservable p in parts) Serialize(p, read, info);
            }
        }

        private static void Serialize(IPunObservable part, PhotonStream stream, PhotonMessageInfo info)
        {
            try { part.OnPhotonSerializeView(stream, info); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public struct PhotonMessageInfo
    {
        public readonly Player Sender;
        public readonly PhotonView photonView;
        private readonly int timeInt;
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view) { Sender = player; timeInt = timestamp; photonView = view; }
        public double SentServerTime => (uint)timeInt / 1000.0;
        public override string ToString() => "[PhotonMessageInfo: Sender='" + Sender + "' Senttime=" + SentServerTime + "]";
    }

    public class PhotonStream
    {
        private readonly List<object> _data;
        private int _read;
        public bool IsWriting { get; }
        public bool IsReading => !IsWriting;
        public int Count => _data.Count;
        public PhotonStream(bool write, object[] incomingData) { IsWriting = write; _data = incomingData != null ? new List<object>(incomingData) : new List<object>(); }
        public void SendNext(object obj) { if (IsWriting) _data.Add(obj); }
        /// <summary>
        /// Reading past the end gives null here, where PUN's stream indexes past its data and
        /// throws; SendNext on a reading stream is silently ignored rather than logged as an error.
        /// </summary>
        public object ReceiveNext() => IsReading && _read < _data.Count ? _data[_read++] : null;
        public object PeekNext() => IsReading && _read < _data.Count ? _data[_read] : null;
        public object[] ToArray() => _data.ToArray();
        public void Serialize<T>(ref T value) { if (IsWriting) SendNext(value); else if (PeekNext() is T v) { _read++; value = v; } }
    }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        internal static readonly HashSet<int> Reserved = new HashSet<int>();
        private static readonly Dictionary<int, int> LastPerOwner = new Dictionary<int, int>();
        private static int _beyond = 1_000_000;

        internal sealed class Making { public int Id, Creator, Owner, Children; public object[] Data; public bool FirstTaken; }
        internal static Making Pending;

        public int InstantiationId;
        public bool isRuntimeInstantiated;
        public bool removedFromLocalViewList;
        public List<Component> ObservedComponents = new List<Component>();
        public object[] InstantiationData { get; set; }
        public int CreatorActorNr { get; set; }
        public int OwnerActorNr { get; set; } = -1;
        private int _viewId;

        public static IEnumerable<PhotonView> All => Views.Values.Where(v => v != null).ToList();
        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out PhotonView v) && v != null ? v : null;

        // Ids are actor * 1000 + n, room and scene views 1..999, as long as there is room. A player's views take the
        // lowest free n, so every program in the room numbers a player's objects alike.
        internal static int Allocate(int owner)
        {
            int last = owner > 0 ? 0 : LastPerOwner.TryGetValue(owner, out int l) ? l : 0;
            for (int step = 1; step < 1000; step++)
            {
                int n = (last + step - 1) % 999 + 1;
                int id = owner * 1000 + n;
                if (owner >= 0 && !Views.ContainsKey(id) && !Reserved.Contains(id)) { LastPerOwner[owner] = n; return id; }
            }
            while (Views.ContainsKey(_beyond) || Reserved.Contains(_beyond)) _beyond++;
            return _beyond++;
        }

        public int ViewID
        {
            get => _viewId;
            set
            {
                if (_viewId == value) return;
                if (_viewId != 0 && Views.TryGetValue(_viewId, out PhotonView had) && ReferenceEquals(had, this)) Views.Remove(_viewId);
                _viewId = value;
                if (value == 0) return;
                if (Views.TryGetValue(value, out PhotonView other) && other != null && !ReferenceEquals(other, this))
                    Debug.LogError("PhotonView ID duplicate found: " + value + " (" + other.name + " and " + name + ")");
                Views[value] = this;
                removedFromLocalViewList = false;
            }
        }

        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr == 0 ? PhotonNetwork.CurrentRoom.MasterClientId : OwnerActorNr)
            ?? (LocalRoom.Leaving != null && LocalRoom.Leaving.ActorNumber == OwnerActorNr ? LocalRoom.Leaving : null);
        public bool IsMine => !PhotonNetwork.InRoom || (OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber);

        protected internal void Awake()
        {
            // A view given no owner is the scene's: it belongs to the room.
            if (OwnerActorNr < 0) OwnerActorNr = 0;
            if (Pending != null) TakeMaking(Pending);
            else if (_viewId == 0 || (Views.TryGetValue(_viewId, out PhotonView other) && other != null && !ReferenceEquals(other, this)))
            {
                _viewId = 0;
                // A view with ViewID 0 gets a number at once here, from Allocate when a player
                // owns it or from SceneId otherwise; in PUN such a view stays unregistered until
                // an id is assigned.
                ViewID = OwnerActorNr > 0 ? Allocate(OwnerActorNr) : SceneId();
            }
            else Views[_viewId] = this;
        }

        // The room's views that a program makes itself (a scene's) take the highest free numbers below 1000 in the order
        // they are made, the room objects made over the network counting upwards, so every program that builds the same
        // scene numbers its views alike.
        static int SceneId()
        {
            for (int id = 999; id > 0; id--) if (Find(id) == null && !Reserved.Contains(id)) return id;
            return Allocate(0);
        }

        internal void TakeMaking(Making m)
        {
            OwnerActorNr = m.Owner; CreatorActorNr = m.Creator; InstantiationData = m.Data;
            isRuntimeInstantiated = true; InstantiationId = m.Id;
            if (!m.FirstTaken) { m.FirstTaken = true; ViewID = m.Id; }
            else if (ViewID == 0 || ViewID == m.Id)
            {
                // The object's other views take the numbers after its own, as far as they are free, so every program
                // that makes it numbers them alike.
                int next = m.Id + ++m.Children;
                ViewID = next / 1000 == m.Id / 1000 && next % 1000 != 0 && !Views.ContainsKey(next) && !Reserved.Contains(next) ? next : Allocate(m.Owner);
            }
        }

        internal void Unregister() { if (Views.TryGetValue(_viewId, out PhotonView v) && ReferenceEquals(v, this)) Views.Remove(_viewId); }

        public void OnDestroy() => Unregister();

        internal List<IPunObservable> Observed()
        {
            var list = new List<IPunObservable>();
            if (ObservedComponents != null) foreach (Component c in ObservedComponents) if (c is IPunObservable o && c != null) list.Add(o);
            if (list.Count == 0) foreach (Component c in GetComponents<Component>()) if (c is IPunObservable o) list.Add(o);
            return list;
        }

        public void TransferOwnership(Player newOwner) => TransferOwnership(newOwner != null ? newOwner.ActorNumber : 0);
        public void TransferOwnership(int newOwnerId) { OwnerActorNr = newOwnerId; PhotonNetwork.Send(210, new[] { ViewID, newOwnerId }, null, ReceiverGroup.Others, EventCaching.DoNotCache); }

        public void RPC(string methodName, RpcTarget target, params object[] parameters) => PhotonNetwork.Rpc(this, methodName, target, null, parameters);
        public void RPC(string methodName, Player targetPlayer, params object[] parameters) => PhotonNetwork.Rpc(this, methodName, RpcTarget.All, targetPlayer, parameters);

        // Stand-in only: an RPC that `sender` (a remote player) called; it runs here and arrives as their event: one of the
        // game's own methods by its shortcut in the RPC list (no name), any other by name.
        public bool RpcFrom(Player sender, string methodName, params object[] parameters)
        {
            parameters ??= new object[0];
            if (sender != null && !sender.IsLocal)
            {
                var content = new Hashtable { [PhotonNetwork.keyByteZero] = ViewID, [PhotonNetwork.keyByteFour] = parameters };
                if (GetComponents<MonoBehaviour>().Any(c => c != null && c.GetType().Assembly.GetName().Name == "Assembly-CSharp" && c.GetType().GetMember(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Length > 0))
                {
                    if (!RpcList.Contains(methodName)) RpcList.Add(methodName);
                    content[PhotonNetwork.keyByteFive] = (byte)RpcList.IndexOf(methodName);
                }
                else content[PhotonNetwork.keyByteThree] = methodName;
                PhotonNetwork.NetworkingClient.OnEvent(new EventData(200, content, sender.ActorNumber));
            }
            return PhotonNetwork.RunRpc(this, methodName, sender ?? PhotonNetwork.LocalPlayer, parameters);
        }

        static readonly List<string> RpcList = new List<string>();

        public override string ToString() => "View " + ViewID + " on " + (gameObject != null ? gameObject.name : "null") + " (owner " + OwnerActorNr + ")";
    }

    public class PhotonTransformView : MonoBehaviour, IPunObservable
    {
        public bool m_SynchronizePosition = true;
        public bool m_SynchronizeRotation = true;
        public bool m_SynchronizeScale;
        public bool m_UseLocal = true;

        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            Transform t = transform;
            if (stream.IsWriting)
            {
                if (m_SynchronizePosition) stream.SendNext(m_UseLocal ? t.localPosition : t.position);
                if (m_SynchronizeRotation) stream.SendNext(m_UseLocal ? t.localRotation : t.rotation);
                if (m_SynchronizeScale) stream.SendNext(t.localScale);
                return;
            }
            // Received values are applied at once, with no smoothing toward them over later frames
            // as PUN's PhotonTransformView does, and position is sent without the movement
            // direction PUN adds.
            if (m_SynchronizePosition && stream.ReceiveNext() is Vector3 p) { if (m_UseLocal) t.localPosition = p; else t.position = p; }
            if (m_SynchronizeRotation && stream.ReceiveNext() is Quaternion r) { if (m_UseLocal) t.localRotation = r; else t.rotation = r; }
            if (m_SynchronizeScale && stream.ReceiveNext() is Vector3 s) t.localScale = s;
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView _view;
        public PhotonView photonView => _view != null ? _view : (_view = GetComponent<PhotonView>());
    }

    /// <summary>
    /// There is no OnEnable or OnDisable registration: PhotonNetwork.Callbacks finds enabled
    /// instances by a scene search on each call, and PUN's lobby, WebRPC and error-info callback
    /// interfaces are not implemented.
    /// </summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IInRoomCallbacks, IMatchmakingCallbacks, IConnectionCallbacks
    {
        public virtual void OnConnected() { }
        public virtual void OnConnectedToMaster() { }
        public virtual void OnDisconnected(DisconnectCause cause) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnCreateRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinRandomFailed(short returnCode, string message) { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }

    // Runs the network's per-frame work: serialization of observed views.
    public class PhotonHandler : MonoBehaviour
    {
        public static PhotonHandler Instance;
        internal static void Ensure()
        {
            if (Instance != null) return;
            var go = new GameObject("PhotonMono");
            Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<PhotonHandler>();
            Photon.Voice.PUN.PunVoiceClient.Ensure();
        }
        /// <summary>
        /// Only serialization runs per frame; no network traffic is dispatched here as in PUN's
        /// handler, since events are delivered synchronously when sent or passed to
        /// LocalRoom.Deliver.
        /// </summary>
        private void Update() => PhotonNetwork.Tick();
    }

    // The room in this process: the start program opens it and lets remote players in and out.
    public static class LocalRoom
    {
        public static event Action<Player> Joined;
        public static event Action<Player> Left;
        public static Room Last { get; internal set; }
        // The player whose leave is being told (their views still name them as owner until cleaned up).
        public static Player Leaving { get; private set; }
        // Why the last Join was refused, or null.
        public static string LastRefusal { get; private set; }

        public static void Open(string roomName, string localNick, string localUserId, RoomOptions options = null)
        {
            Close();
            PhotonNetwork.LocalPlayer.NickName = localNick;
            PhotonNetwork.LocalPlayer.UserId = localUserId;
            PhotonNetwork.CreateRoom(roomName, options ?? new RoomOptions { MaxPlayers = 6 }, null, null);
        }

        // This game leaves its room, and the remote players with it.
        public static void Close()
        {
            if (!PhotonNetwork.InRoom) return;
            foreach (Player p in PhotonNetwork.PlayerListOthers) Leave(p);
            PhotonNetwork.LeaveRoom(false);
        }

        // A remote player enters (the next actor number); null when the room refuses them.
        public static Player Join(string nick, string userId, bool hasPlugin)
        {
            Room room = PhotonNetwork.CurrentRoom;
            LastRefusal = room == null ? "no room is open" : !room.IsOpen ? "the room is closed"
                : room.MaxPlayers > 0 && room.PlayerCount >= room.MaxPlayers ? "the room is full (" + room.MaxPlayers + ")" : null;
            if (LastRefusal != null) return null;
            var p = new Player(nick, room.NextActor(), false, userId) { HasPlugin = hasPlugin, RoomReference = room };
            room.Players[p.ActorNumber] = p;
            PhotonNetwork.Callbacks<IInRoomCallbacks>(c => c.OnPlayerEnteredRoom(p));
            Joined?.Invoke(p);
            return p;
        }

        // A remote player goes: callbacks first, then their objects are cleaned from the room.
        public static void Leave(Player p)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (p == null || p.IsLocal || room == null || !room.Players.Remove(p.ActorNumber)) return;
            if (room.MasterClientId == p.ActorNumber)
            {
                room.MasterClientId = room.Players.Keys.Min();
                Player now = room.GetPlayer(room.MasterClientId);
                PhotonNetwork.Callbacks<IInRoomCallbacks>(c => c.OnMasterClientSwitched(now));
            }
            Leaving = p;
            PhotonNetwork.Callbacks<IInRoomCallbacks>(c => c.OnPlayerLeftRoom(p));
            Left?.Invoke(p);
            Leaving = null;
            if (room.AutoCleanUp)
            {
                PhotonNetwork.DestroyPlayerObjects(p, true);
                PhotonNetwork.RoomCache.RemoveAll(e => e.Sender == p.ActorNumber);
            }
            foreach (PhotonView v in PhotonView.All) if (v.OwnerActorNr == p.ActorNumber) v.OwnerActorNr = 0;
            p.RoomReference = null;
        }

        // A player who was already in the room a guest joins (RoomServer.cs) is told to the game like one coming in.
        internal static void Told(Player p) => Joined?.Invoke(p);

        public static Player Find(string nick) => PhotonNetwork.PlayerList.FirstOrDefault(p => string.Equals(p.NickName, nick, StringComparison.OrdinalIgnoreCase));

        // An event that a remote player raised arrives here.
        public static void Deliver(Player from, byte code, object content) =>
            PhotonNetwork.NetworkingClient.OnEvent(new EventData(code, content, from != null ? from.ActorNumber : -1));
    }
}
