// Stand-in for the game's RunManager (+ RunManagerPUN, Level, ReloadScene): which level runs, and the change from one level to the next.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Level : MonoBehaviour
{
    public string NarrativeName = "";
    public LocalizedName NarrativeNameLocalized;
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

// A text with its words in the language being played (the stand-in knows one language).
public class LocalizedName
{
    public string text;
    public LocalizedName(string _text) { text = _text; }
    public string GetLocalizedString() => text;
}

// The pool Photon instantiates from when online: prefabs by resource path.
public class ResourcePool
{
    public Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();
}

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, RunLevel, Tutorial, LobbyMenu, MainMenu, Shop, Recording }

    public static RunManager instance;
    public RunManagerPUN runManagerPUN;

    public Level levelMainMenu, levelSplashScreen, levelLobbyMenu, levelLobby, levelTutorial, levelRecording;
    public List<Level> levels = new List<Level>();
    public List<Level> levelShop = new List<Level>();
    public List<Level> levelArena = new List<Level>();
    public Level levelCurrent, levelPrevious, debugLevel;
    public bool levelIsShop;

    public int levelsCompleted, loadLevel, saveLevel;
    public bool restarting, restartingDone, lobbyJoin, gameOver, waitToChangeScene, allPlayersDeadCheckDisabled, SceneHandoffActive;
    public float cosmeticWorldObjectCooldown;
    public Dictionary<string, Object> singleplayerPool = new Dictionary<string, Object>();
    public ResourcePool multiplayerPool = new ResourcePool();
    public List<PlayerVoiceChat> voiceChats = new List<PlayerVoiceChat>();

    internal float restartTimer;
    float allDeadTimer;

    void Awake()
    {
        instance = this;
        runManagerPUN = GetComponent<RunManagerPUN>();
        levelMainMenu = MakeLevel("Level - Main Menu", "Main Menu");
        levelSplashScreen = MakeLevel("Level - Splash Screen", "Splash Screen");
        levelLobbyMenu = MakeLevel("Level - Lobby Menu", "Lobby");
        levelLobby = MakeLevel("Level - Lobby", "Truck");
        levelTutorial = MakeLevel("Level - Tutorial", "Tutorial");
        levelRecording = MakeLevel("Level - Recording", "Recording");
        levels.Add(MakeLevel("Level - Depot", "Old Depot"));
        levels.Add(MakeLevel("Level - Archive", "Dusty Archive"));
        levels.Add(MakeLevel("Level - Foundry", "Cold Foundry"));
        levelShop.Add(MakeLevel("Level - Shop", "Shop"));
        levelArena.Add(MakeLevel("Level - Arena", "Arena"));
    }

    Level MakeLevel(string objectName, string narrative)
    {
        var go = new GameObject(objectName);
        go.transform.SetParent(transform);
        var level = go.AddComponent<Level>();
        level.NarrativeName = narrative;
        level.NarrativeNameLocalized = new LocalizedName(narrative);
        return level;
    }

    // Picks the next campaign level (round robin over the level list by levels completed).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetRunLevel()
    {
        levelCurrent = levels[levelsCompleted % levels.Count];
    }

    // Starts the change to the next level; the scene loads over the next frames (restarting until it stands).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (restarting || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        Level from = levelCurrent;
        levelPrevious = from;
        bool toRun = false;
        if (debugLevel != null) levelCurrent = debugLevel;
        else if (_changeLevelType == ChangeLevelType.LobbyMenu) levelCurrent = levelLobbyMenu;
        else if (_changeLevelType == ChangeLevelType.MainMenu) levelCurrent = levelMainMenu;
        else if (_changeLevelType == ChangeLevelType.Tutorial) levelCurrent = levelTutorial;
        else if (_changeLevelType == ChangeLevelType.Recording) levelCurrent = levelRecording;
        else if (_changeLevelType == ChangeLevelType.Shop) levelCurrent = levelShop[0];
        else if (_changeLevelType == ChangeLevelType.RunLevel) toRun = true;
        else if (from == null || from == levelMainMenu || from == levelSplashScreen) levelCurrent = levelLobbyMenu;
        else if (from == levelLobbyMenu) levelCurrent = levelLobby;
        else if (SemiFunc.IsLevelArena(from)) levelCurrent = levelLobbyMenu;
        else if (levels.Contains(from) && _levelFailed) levelCurrent = levelArena[0];
        else if (levels.Contains(from) && _completedLevel) { levelsCompleted++; levelCurrent = levelShop[0]; }
        else toRun = true;
        if (toRun) SetRunLevel();
        // The main menu is played out of any room; hosting from it, the game makes the lobby's room anew.
        if (levelCurrent == levelMainMenu) LocalRoom.Close();
        if (from == levelMainMenu && levelCurrent == levelLobbyMenu) GameBoot.OpenRoom(null);

        // A failed run (the arena, or the team wiped in it) ends the run: its progress goes.
        if (_levelFailed && (SemiFunc.IsLevelArena(from) || levelCurrent == levelLobbyMenu))
        {
            gameOver = true;
            if (DataDirector.instance != null) DataDirector.instance.SaveDeleteCheck();
            ResetProgress();
        }
        levelIsShop = SemiFunc.IsLevelShop(levelCurrent);
        // Reaching the shop after a level saves the run.
        if (levelIsShop && _completedLevel && StatsManager.instance != null) { SemiFunc.StatSetRunLevel(levelsCompleted); StatsManager.instance.SaveFileSave(); }
        SemiFunc.StatSetRunLevel(levelsCompleted);
        if (from != null && levels.Contains(from) && _completedLevel)
            foreach (var p in SemiFunc.PlayerGetList()) if (p != null && !p.isDisabled) p.FinalHeal();
        restarting = true;
        restartingDone = false;
        restartTimer = 0.2f;
        if (MenuManager.instance != null) MenuManager.instance.PageCloseAll();
        if (LoadingUI.instance != null) LoadingUI.instance.gameObject.SetActive(true);
        if (SemiFunc.IsMultiplayer() && runManagerPUN != null && runManagerPUN.photonView != null)
            runManagerPUN.photonView.RPC("UpdateLevelRPC", RpcTarget.OthersBuffered, levelCurrent.name, levelsCompleted, gameOver);
        Debug.Log("[run] change level: " + (from != null ? from.name : "none") + " -> " + levelCurrent.name);
    }

    public void ResetProgress()
    {
        levelsCompleted = 0;
        loadLevel = 0;
        saveLevel = 0;
        if (StatsManager.instance != null) StatsManager.instance.ResetAllStats();
    }

    public Level LevelByName(string _name)
    {
        foreach (var l in GetComponentsInChildren<Level>(true)) if (l.name == _name) return l;
        return null;
    }

    void Update()
    {
        if (restarting && !restartingDone)
        {
            restartTimer -= Time.deltaTime;
            if (restartTimer <= 0f && !waitToChangeScene) RestartScene();
            return;
        }
        // Outside a change it is called each frame too, and does nothing.
        RestartScene();
        if (cosmeticWorldObjectCooldown > 0f) cosmeticWorldObjectCooldown -= Time.deltaTime;
        AllPlayersDeadCheck();
    }

    // When every player in a level is down for a while, the run goes to the arena (from the arena, the run is over).
    void AllPlayersDeadCheck()
    {
        if (restarting || allPlayersDeadCheckDisabled || !SemiFunc.IsMasterClientOrSingleplayer() || !(SemiFunc.RunIsLevel() || SemiFunc.RunIsArena())
            || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) { allDeadTimer = 0f; return; }
        var list = SemiFunc.PlayerGetList();
        bool allDown = list.Count > 0;
        foreach (var p in list) if (p != null && !p.isDisabled) allDown = false;
        if (!allDown) { allDeadTimer = 0f; return; }
        allDeadTimer += Time.deltaTime;
        if (allDeadTimer < 8f) return;
        allDeadTimer = 0f;
        ChangeLevel(false, true);
    }

    // Each frame of a change: once every body has played its outro, the scene goes.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RestartScene()
    {
        if (!restarting || restartingDone) return;
        foreach (var p in SemiFunc.PlayerGetList())
            if (p != null && !p.outroDone) { if (restartTimer > -10f) return; p.outroDone = true; }
        restartingDone = true;
        // The end of a level pays a token for each cosmetic box extracted in it.
        if (levels.Contains(levelPrevious) && RoundDirector.instance != null && MetaManager.instance != null)
            foreach (var box in RoundDirector.instance.cosmeticWorldObjectsExtracted) MetaManager.instance.CosmeticTokenAdd(box.rarity);
        if (NetworkManager.instance != null) NetworkManager.instance.DestroyRunObjects();
        SceneManager.LoadScene("Reload");
    }

    // The level's director has started the level.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void GameDirectorStart()
    {
        foreach (var p in SemiFunc.PlayerGetList()) if (p != null) p.outroDone = false;
    }

    // Called by the level once it stands.
    public void LevelDone()
    {
        restarting = false;
        restartingDone = false;
        lobbyJoin = false;
        gameOver = false;
        // A guest's level stands: the room's objects and calls that waited come in now (a next change among them).
        PhotonNetwork.IsMessageQueueRunning = true;
    }
}

public class RunManagerPUN : MonoBehaviour
{
    public PhotonView photonView;

    void Awake() { photonView = GetComponent<PhotonView>(); }

    public void UpdateLevelRPC(string _levelName, int _levelsCompleted, bool _gameOver)
    {
        var run = RunManager.instance;
        // The master's own run is what it told the others.
        if (run == null || PhotonNetwork.IsMasterClient) return;
        var level = run.LevelByName(_levelName);
        if (level != null) { run.levelPrevious = run.levelCurrent; run.levelCurrent = level; }
        run.levelsCompleted = _levelsCompleted;
        run.gameOver = _gameOver;
        // A guest's game loads the same level; what the room sends meanwhile waits until its rooms stand.
        if (level == null || !PhotonNetwork.InRoom) return;
        PhotonNetwork.IsMessageQueueRunning = false;
        run.restarting = true;
        run.restartingDone = false;
        run.restartTimer = 0.2f;
    }

    public void JoinSteamLobbyRPC(string _lobbyId)
    {
        if (RunManager.instance != null) RunManager.instance.lobbyJoin = true;
    }
}

// The room loaded between two levels: it moves everyone on to the level scene once the load has
// taken its time (seconds, as the game's loading screen does).
public class ReloadScene : MonoBehaviour
{
    public bool Restarting;
    float timer = 1.5f;

    void Update()
    {
        if (Restarting) return;
        timer -= Time.deltaTime;
        if (timer > 0f) return;
        Restarting = true;
        SceneManager.LoadScene("Main");
    }
}
