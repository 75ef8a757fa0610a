// Stand-in for the game's NetworkManager (+ NetworkConnect, SteamLobbyManager, SessionManager): the room, its players coming and going, the Steam lobby.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using Steamworks.Data;
using UnityEngine;

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;
    public float loadingTimer;

    void Awake() { instance = this; }

    void Start()
    {
        LocalRoom.Joined += OnPlayerEnteredRoom;
        LocalRoom.Left += OnPlayerLeftRoom;
    }

    void OnDestroy()
    {
        LocalRoom.Joined -= OnPlayerEnteredRoom;
        LocalRoom.Left -= OnPlayerLeftRoom;
    }

    void Update()
    {
        var run = RunManager.instance;
        loadingTimer = run != null && run.restarting ? loadingTimer + Time.deltaTime : 0f;
    }

    // A player came in: they get a voice object now and a body in the level (the one being played).
    public void OnPlayerEnteredRoom(Player newPlayer)
    {
        if (SteamLobbyManager.instance != null) SteamLobbyManager.instance.MemberAdd(newPlayer.UserId, newPlayer.NickName);
        GameBoot.AddPlayer(newPlayer);
        Debug.Log("[network] " + newPlayer.NickName + " joined");
    }

    public void OnPlayerLeftRoom(Player otherPlayer)
    {
        if (SteamLobbyManager.instance != null) SteamLobbyManager.instance.MemberRemove(otherPlayer.UserId);
        GameBoot.RemovePlayer(otherPlayer);
        Debug.Log("[network] " + otherPlayer.NickName + " left");
    }

    // Objects of the run (things spawned over the network in the level) go before the scene changes.
    public void DestroyRunObjects()
    {
        foreach (var view in Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None))
            if (view != null && view.isRuntimeInstantiated && view.gameObject.scene.buildIndex != -1) Object.Destroy(view.gameObject);
    }

    public bool StuckInLoading() => loadingTimer > 30f;
}

public class NetworkConnect : MonoBehaviourPunCallbacks
{
    public bool joinFailed;
    public override void OnJoinRoomFailed(short returnCode, string message)
    {
        joinFailed = true;
        Debug.LogWarning("[network] join failed (" + returnCode + "): " + message);
    }
}

public class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;
    public Lobby currentLobby;
    public bool privateLobby = true;

    void Awake()
    {
        instance = this;
        currentLobby = Steamworks.SteamMatchmaking.CreateLobby(GameManager.instance != null ? GameManager.instance.maxPlayers : 6);
        currentLobby.SetPrivate();
    }

    // A Steam user of the room is a member of the lobby too.
    public void MemberAdd(string _steamID, string _name)
    {
        if (!ulong.TryParse(_steamID, out ulong id)) return;
        Steamworks.SteamClient.Names[id] = _name;
        currentLobby.AddMember(new Steamworks.Friend(new Steamworks.SteamId(id)));
    }

    public void MemberRemove(string _steamID)
    {
        if (ulong.TryParse(_steamID, out ulong id)) currentLobby.RemoveMember(new Steamworks.SteamId(id));
    }

    public void LockLobby() { currentLobby.SetJoinable(false); }

    public void UnlockLobby(bool _open)
    {
        currentLobby.SetJoinable(true);
        privateLobby = !_open;
        if (_open) currentLobby.SetPublic(); else currentLobby.SetPrivate();
    }

    public void OpenSteamOverlayToInvite() { Steamworks.SteamFriends.OpenGameInviteOverlay(currentLobby.Id); }
}

public class SessionManager : MonoBehaviour
{
    public static SessionManager instance;
    public string crownedPlayerSteamID = "";
    void Awake() { instance = this; }
}
