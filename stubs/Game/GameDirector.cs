// Stand-in for the game's GameDirector: the state of the level being played and the list of players in it.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End, EndWait, Ending }

    public static GameDirector instance;
    public gameState currentState = gameState.Load;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    float stateTimer;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    // The level stands: a short start, then the main state.
    public void SetStart()
    {
        currentState = gameState.Start;
        stateTimer = 0.1f;
        if (RunManager.instance != null) RunManager.instance.GameDirectorStart();
        if (LoadingUI.instance != null) LoadingUI.instance.gameObject.SetActive(false);
        // Each client reports its loading done; the other players' clients are simulated here.
        foreach (var p in PlayerList)
        {
            if (p == null) continue;
            if (p.isLocal || p.photonView == null || !PhotonNetwork.InRoom) p.LoadingLevelAnimationCompleted();
            else p.LoadingLevelAnimationCompletedRPC(new PhotonMessageInfo(p.photonView.Owner, PhotonNetwork.ServerTimestamp, p.photonView));
        }
        if (SemiFunc.RunIsLobbyMenu() && MenuManager.instance != null) MenuManager.instance.PageOpen(MenuPageIndex.Lobby);
    }

    void Update()
    {
        if (currentState == gameState.Start)
        {
            stateTimer -= Time.deltaTime;
            if (stateTimer > 0f) return;
            currentState = gameState.Main;
            if (RunManager.instance != null) RunManager.instance.LevelDone();
            if (SemiFunc.RunIsLobbyMenu() && SteamLobbyManager.instance != null && SemiFunc.IsMasterClient()) SteamLobbyManager.instance.UnlockLobby(GameBoot.PublicLobby);
        }
        else if (currentState == gameState.Main && RunManager.instance != null && RunManager.instance.restarting)
            currentState = gameState.Outro;
    }
}
