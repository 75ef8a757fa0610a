// Stand-in for the game server's room layer: players, the room, options, the client and its callbacks (one room in this process).
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Photon.Realtime
{
    public enum ClientState
    {
        PeerCreated, Authenticating, Authenticated, JoiningLobby, JoinedLobby, DisconnectingFromMasterServer, ConnectingToGameServer,
        ConnectedToGameServer, Joining, Joined, Leaving, DisconnectingFromGameServer, ConnectingToMasterServer, Disconnecting,
        Disconnected, ConnectedToMasterServer, ConnectingToNameServer, ConnectedToNameServer, DisconnectingFromNameServer, ConnectWithFallbackProtocol
    }

    public enum DisconnectCause
    {
        None, ExceptionOnConnect, DnsExceptionOnConnect, ServerAddressInvalid, Exception, ServerTimeout, ClientTimeout,
        DisconnectByServerLogic, DisconnectByServerReasonUnknown, InvalidAuthentication, CustomAuthenticationFailed,
        AuthenticationTicketExpired, MaxCcuReached, InvalidRegion, OperationNotAllowedInCurrentState, DisconnectByClientLogic,
        DisconnectByOperationLimit, DisconnectByDisconnectMessage, ApplicationQuit
    }

    public enum MatchmakingMode : byte { FillRoom = 0, SerialMatching = 1, RandomMatching = 2 }
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }
    public enum LobbyType : byte { Default = 0, SqlLobby = 2, AsyncRandomLobby = 3 }

    public class TypedLobby
    {
        public string Name;
        public LobbyType Type;
        public static readonly TypedLobby Default = new TypedLobby();
        public TypedLobby() { }
        public TypedLobby(string name, LobbyType type) { Name = name; Type = type; }
    }

    public class WebFlags
    {
        public byte WebhookFlags;
        public WebFlags(byte webhookFlags) { WebhookFlags = webhookFlags; }
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
        public EventCaching CachingOption;
        public int[] TargetActors;
        public ReceiverGroup Receivers;
        public WebFlags Flags;
    }

    public class RoomOptions
    {
        public bool IsVisible = true;
        public bool IsOpen = true;
        public int MaxPlayers;
        public bool CleanupCacheOnLeave = true;
        public Hashtable CustomRoomProperties;
        public string[] CustomRoomPropertiesForLobby = new string[0];
    }

    public class Player
    {
        public int ActorNumber { get; }
        public bool IsLocal { get; }
        public string UserId { get; internal set; }
        public Hashtable CustomProperties { get; private set; } = new Hashtable();
        // Stand-in only: whether this remote player runs the plug-in too.
        public bool HasPlugin;
        internal Room RoomReference;
        // Set only when a room server links start programs (RoomServer.cs): a change to pass on.
        internal static Action<Player, Hashtable> Sent;
        private string _nickName = "";

        public Player(string nickName, int actorNumber, bool isLocal, string userId = null)
        {
            _nickName = nickName ?? ""; ActorNumber = actorNumber; IsLocal = isLocal; UserId = userId;
        }

        public string NickName
        {
            get => _nickName;
            set
            {
                if (_nickName == value) return;
                _nickName = value ?? "";
                // Here a name change fires OnPlayerPropertiesUpdate at once, in this process, for
                // any player that is in a room. In Photon the setter sends the name to the server
                // only for the local player, and callbacks follow the server's event.
                if (RoomReference != null) PhotonNetwork.Callbacks<IInRoomCallbacks>(c => c.OnPlayerPropertiesUpdate(this, new Hashtable { [(byte)255] = _nickName }));
            }
        }

        public bool IsMasterClient => RoomReference != null ? RoomReference.MasterClientId == ActorNumber : IsLocal;

        public Player Get(int id) => RoomReference?.GetPlayer(id);
        public Player GetNextFor(int currentPlayerId)
        {
            if (RoomReference == null) return null;
            var ids = RoomReference.Players.Keys.OrderBy(k => k).ToList();
            if (ids.Count == 0) return null;
            int next = ids.FirstOrDefault(k => k > currentPlayerId);
            return RoomReference.Players[next != 0 ? next : ids[0]];
        }

        // Merges into the table (a null value removes the key), and tells every callback target.
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, WebFlags webFlags = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            if (!Room.Expected(CustomProperties, expectedValues)) return false;
            var changed = Room.Merge(CustomProperties, propertiesToSet);
            // The merge and the callback happen at once, in this process. In Photon, a client that
            // is online sends the change to the server, and OnPlayerPropertiesUpdate fires when
            // the server's event comes back.
            if (RoomReference != null) PhotonNetwork.Callbacks<IInRoomCallbacks>(c => c.OnPlayerPropertiesUpdate(this, changed));
            Sent?.Invoke(this, changed);
            return true;
        }

        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'" + (IsMasterClient ? "(master)" : "");
    }

    public class RoomInfo
    {
        public Hashtable CustomProperties { get; protected set; } = new Hashtable();
        public string Name { get; protected set; }
        public virtual int PlayerCount { get; protected set; }
    }

    public class Room : RoomInfo
    {
        // The most players the server lets a room take; 0 = no limit (the start program may set it).
        public static int ServerMaxPlayers;
        // Set only when a room server links start programs (RoomServer.cs): a change to pass on.
        internal static Action<Hashtable> Sent;
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; internal set; }
        public string[] ExpectedUsers { get; set; }
        public string[] PropertiesListedInLobby { get; set; } = new string[0];
        public bool AutoCleanUp { get; set; } = true;
        private bool _open = true, _visible = true;
        private int _maxPlayers;

        public Room(string roomName, RoomOptions options)
        {
            Name = roomName;
            if (options == null) return;
            _open = options.IsOpen; _visible = options.IsVisible; _maxPlayers = options.MaxPlayers;
            AutoCleanUp = options.CleanupCacheOnLeave;
            if (options.CustomRoomProperties != null) Merge(CustomProperties, options.CustomRoomProperties);
            if (options.CustomRoomPropertiesForLobby != null) PropertiesListedInLobby = options.CustomRoomPropertiesForLobby;
        }

        internal int NextActorNumber = 1;
        internal int NextActor() => NextActorNumber++;
        public override int PlayerCount => Players.Count;
        public bool IsOpen { get => _open; set { if (_open != value) { _open = value; Changed(250, value); } } }
        public bool IsVisible { get => _visible; set { if (_visible != value) { _visible = value; Changed(254, value); } } }

        // Above the server's limit the change is refused with an answer to the client, as a server would.
        public int MaxPlayers
        {
            get => _maxPlayers;
            set
            {
                if (value < 0) throw new ArgumentException("MaxPlayers can not be negative.");
                if (ServerMaxPlayers > 0 && value > ServerMaxPlayers)
                {
                    PhotonNetwork.NetworkingClient.OnOperationResponse(new OperationResponse
                    {
                        OperationCode = 252, ReturnCode = -2,
                        DebugMessage = "SetProperties failed: the value is above the server's max players: " + ServerMaxPlayers
                    });
                    return;
                }
                if (_maxPlayers != value) { _maxPlayers = value; Changed(255, value); }
            }
        }

        /// <summary>
        /// IsOpen, IsVisible and MaxPlayers report their change to the callbacks right away, in
        /// this process. In Photon the change first goes to the server as a property operation, and
        /// the callback follows the server's event.
        /// </summary>
        private void Changed(byte key, object value) =>
            PhotonNetwork.Callbacks<IInRoomCallbacks>(c => c.OnRoomPropertiesUpdate(new Hashtable { [key] = value }));

        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (findMaster && id == 0) id = MasterClientId;
            return Players.TryGetValue(id, out Player p) ? p : null;
        }

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            if (!Expected(CustomProperties, expectedProperties)) return false;
            var changed = Merge(CustomProperties, propertiesToSet);
            PhotonNetwork.Callbacks<IInRoomCallbacks>(c => c.OnRoomPropertiesUpdate(changed));
            Sent?.Invoke(changed);
            return true;
        }

        /// <summary>
        /// The new master is set and OnMasterClientSwitched fires at once. In Photon this sends a
        /// request to the server, the return value only says whether the request was sent, and the
        /// switch arrives later as a server event.
        /// </summary>
        public bool SetMasterClient(Player masterClientPlayer)
        {
            if (masterClientPlayer == null || !Players.ContainsKey(masterClientPlayer.ActorNumber)) return false;
            if (MasterClientId == masterClientPlayer.ActorNumber) return true;
            MasterClientId = masterClientPlayer.ActorNumber;
            PhotonNetwork.Callbacks<IInRoomCallbacks>(c => c.OnMasterClientSwitched(masterClientPlayer));
            return true;
        }

        internal static bool Expected(Hashtable have, Hashtable expected)
        {
            if (expected == null) return true;
            foreach (var kv in expected) if (!Equals(have[kv.Key], kv.Value)) return false;
            return true;
        }

        // Copies the changes in (null removes the key) and returns what was set.
        internal static Hashtable Merge(Hashtable into, Hashtable changes)
        {
            var done = new Hashtable();
            foreach (var kv in changes)
            {
                if (kv.Value == null) into.Remove(kv.Key); else into[kv.Key] = kv.Value;
                done[kv.Key] = kv.Value;
            }
            return done;
        }

        public override string ToString() => "Room: '" + Name + "' " + (IsVisible ? "visible" : "hidden") + "," + (IsOpen ? "open" : "closed") + " " + PlayerCount + "/" + MaxPlayers;
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IMatchmakingCallbacks
    {
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public interface IConnectionCallbacks
    {
        void OnConnected();
        void OnConnectedToMaster();
        void OnDisconnected(DisconnectCause cause);
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public class LoadBalancingPeer : PhotonPeer { }

    public class LoadBalancingClient
    {
        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();
        public Room CurrentRoom { get; set; }
        public Player LocalPlayer { get; set; }
        public string NickName { get => LocalPlayer?.NickName; set { if (LocalPlayer != null) LocalPlayer.NickName = value; } }
        public string UserId { get => LocalPlayer?.UserId; set { if (LocalPlayer != null) LocalPlayer.UserId = value; } }
        public DisconnectCause DisconnectedCause { get; set; }
        public bool InRoom => CurrentRoom != null && State == ClientState.Joined;
        public bool IsConnected => State != ClientState.Disconnected && State != ClientState.PeerCreated;
        public bool IsConnectedAndReady => State == ClientState.Joined || State == ClientState.ConnectedToMasterServer || State == ClientState.JoinedLobby;

        public event Action<EventData> EventReceived;
        public event Action<OperationResponse> OpResponseReceived;
        public event Action<ClientState, ClientState> StateChanged;

        private ClientState _state = ClientState.PeerCreated;
        public ClientState State
        {
            get => _state;
            set
            {
                if (_state == value) return;
                ClientState was = _state;
                _state = value;
                StateChanged?.Invoke(was, value);
            }
        }

        // What the server sends: an event as another player raised it, an answer to an operation.
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
        public void OnOperationResponse(OperationResponse operationResponse) => OpResponseReceived?.Invoke(operationResponse);

        /// <summary>
        /// Only the cause and the Disconnected state are set, and no
        /// IConnectionCallbacks.OnDisconnected is raised. In Photon the client passes through
        /// Disconnecting and calls OnDisconnected once the peer has closed.
        /// </summary>
        public void Disconnect(DisconnectCause cause = DisconnectCause.DisconnectByClientLogic)
        {
            DisconnectedCause = cause;
            State = ClientState.Disconnected;
        }
    }
}
