// Stand-in for the game's GameManager: game mode, lobby kind, player limits and per-player microphone volume.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public enum LobbyTypes { Private, Public, Matchmaking }

    public static GameManager instance;
    public int gameMode = 1;
    public LobbyTypes lobbyType = LobbyTypes.Private;
    public bool localTest, connectRandom;
    public int maxPlayers = 6;
    public int maxPlayersPhoton = 20;
    public Dictionary<string, float> playerMicrophoneSettings = new Dictionary<string, float>();

    void Awake() { instance = this; }

    public void SetConnectRandom(bool _connectRandom) { connectRandom = _connectRandom; }
    public void SetLobbyType(LobbyTypes _lobbyType) { lobbyType = _lobbyType; }

    public void SetMaxPlayers(int _maxPlayers)
    {
        maxPlayers = Mathf.Clamp(_maxPlayers, 1, maxPlayersPhoton);
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null) PhotonNetwork.CurrentRoom.MaxPlayers = maxPlayers;
    }

    public float PlayerMicrophoneSettingGet(string _steamID) =>
        _steamID != null && playerMicrophoneSettings.TryGetValue(_steamID, out float v) ? v : 0.5f;

    public void PlayerMicrophoneSettingSet(string _steamID, float _value) { if (_steamID != null) playerMicrophoneSettings[_steamID] = _value; }
}
