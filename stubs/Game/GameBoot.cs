// Stand-in for the game's own start-up (stand-in only): builds the managers, the room, the players' bodies and each level's scene; Describe gives the world as text.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Sets up a game session in code. Start runs only once: it builds the persistent manager, HUD and
/// camera objects, opens a room holding the local player, gives each room member a voice object,
/// and loads the Main scene as the lobby truck level. Every load of Main then runs BuildLevel
/// through the sceneLoaded handler, which gives the main menu only its page and otherwise builds
/// the map, slot bar, one body per room member and the level generator. AddPlayer and RemovePlayer
/// keep bodies, voice objects and the generator's ready list in step with the room, and Describe
/// reads that state back as text.
/// </summary>
public static class GameBoot
{
    // The local player is the Steam user of this process.
    public static string LocalNick => Steamworks.SteamClient.Name;
    public static string LocalUserId => Steamworks.SteamClient.SteamId.ToString();
    public static string RoomName = "Local Room";
    public static GameObject Managers, Hud;
    static bool started;
    // The lobby is open to all (a server) unless the host made it private.
    public static bool PublicLobby => GameManager.instance != null && GameManager.instance.lobbyType != GameManager.LobbyTypes.Private;

    // Builds the managers, opens the room with the local player, and loads the lobby (the truck).
    public static void Start()
    {
        if (started) return;
        started = true;
        Managers = new GameObject("Game Managers");
        Object.DontDestroyOnLoad(Managers);
        Managers.SetActive(false);
        Managers.AddComponent<PhotonView>().OwnerActorNr = 0;
        foreach (var t in new[] { typeof(StatsManager), typeof(GameManager), typeof(DataDirector), typeof(MetaManager), typeof(SessionManager),
                     typeof(SteamLobbyManager), typeof(LocalizationManager), typeof(AssetManager), typeof(InputManager), typeof(CursorManager),
                     typeof(ChatManager), typeof(MenuManager), typeof(NetworkManager), typeof(NetworkConnect), typeof(PunManager) })
            Managers.AddComponent(t);
        var runGo = new GameObject("Run Manager");
        runGo.transform.SetParent(Managers.transform, false);
        runGo.AddComponent<PhotonView>().OwnerActorNr = 0;
        runGo.AddComponent<RunManagerPUN>();
        runGo.AddComponent<RunManager>();
        Managers.SetActive(true);

        Hud = new GameObject("HUD");
        Object.DontDestroyOnLoad(Hud);
        Hud.AddComponent<Canvas>();
        Part<HealthUI>("Health");
        Part<EnergyUI>("Energy");
        Part<CurrencyUI>("Currency");
        Part<ShopIncreaseUI>("Shop Increase");
        Part<LoadingUI>("Loading");

        var cam = new GameObject("Main Camera");
        Object.DontDestroyOnLoad(cam);
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();
        cam.AddComponent<CameraPosition>();
        var bob = new GameObject("Camera Bob");
        bob.transform.SetParent(cam.transform, false);
        bob.AddComponent<CameraBob>();

        // Loose things (loot, items, a door off its hinge) stop nobody sideways and are stopped by nothing.
        for (int layer = 0; layer < 32; layer++) Physics.IgnoreLayerCollision(LayerMask.NameToLayer("PhysGrabObject"), layer);
        SceneManager.sceneLoaded += (scene, mode) => SceneLoaded(scene.name);
        OpenRoom(RoomName);
        foreach (var p in PhotonNetwork.PlayerList) AddPlayer(p);
        // On its way to the truck the game passes the lobby menu, which opens the Steam lobby as
        // public or private, and its start, which locks it.
        SteamLobbyManager.instance.UnlockLobby(PublicLobby);
        SteamLobbyManager.instance.LockLobby();

        var run = RunManager.instance;
        run.levelPrevious = run.levelMainMenu;
        run.levelCurrent = run.levelLobby;
        run.restarting = true;
        run.restartingDone = true;
        SceneManager.LoadScene("Main");
    }

    // The room of a lobby the game hosts; a public one lists the server's name (never the room's own).
    public static void OpenRoom(string name)
    {
        var listed = new ExitGames.Client.Photon.Hashtable();
        if (PublicLobby && DataDirector.instance != null) listed["server_name"] = DataDirector.instance.networkServerName;
        LocalRoom.Open(name, LocalNick, LocalUserId, new RoomOptions { MaxPlayers = GameManager.instance != null ? GameManager.instance.maxPlayers : 6, CustomRoomProperties = listed });
    }

    static void Part<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(Hud.transform, false);
        go.AddComponent<TMPro.TextMeshProUGUI>();
        go.AddComponent<T>();
    }

    static void SceneLoaded(string scene)
    {
        if (scene == "Reload") new GameObject("Reload Scene").AddComponent<ReloadScene>();
        else if (scene == "Main") BuildLevel();
    }

    // A new level scene: its director, map and shop, every player's body, then the generator that builds the rest.
    static void BuildLevel()
    {
        if (LoadingUI.instance != null) LoadingUI.instance.gameObject.SetActive(true);
        if (MenuManager.instance != null) MenuManager.instance.PageCloseAll();
        var root = new GameObject("Level");
        var director = root.AddComponent<GameDirector>();
        if (RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.instance.levelMainMenu)
        {
            // The main menu: no bodies and nothing to build, only its page.
            root.AddComponent<MainMenuOpen>();
            director.SetStart();
            return;
        }
        root.AddComponent<Map>();
        if (SemiFunc.RunIsShop()) root.AddComponent<ShopManager>();
        // The slot bar of this level: its stock slots exist before it wakes.
        var bar = new GameObject("Inventory UI");
        bar.SetActive(false);
        bar.transform.SetParent(root.transform, false);
        bar.AddComponent<Inventory>();
        InventoryUI.MakeSlots(bar.transform, 3);
        bar.AddComponent<InventoryUI>();
        bar.SetActive(true);
        foreach (var p in PhotonNetwork.PlayerList) SpawnAvatar(p, Vector3.zero);
        var gen = new GameObject("Level Generator");
        gen.SetActive(false);
        gen.AddComponent<PhotonView>().OwnerActorNr = 0;
        gen.AddComponent<Unity.AI.Navigation.NavMeshSurface>();
        gen.AddComponent<LevelGenerator>();
        gen.SetActive(true);
    }

    // A player in the room: their voice object (kept across levels) and, inside a standing level, a body at the truck.
    public static void AddPlayer(Player p)
    {
        if (p == null) return;
        if (StatsManager.instance != null) StatsManager.instance.PlayerAdd(p.UserId, p.NickName);
        var voice = new GameObject("Voice - " + p.NickName);
        Object.DontDestroyOnLoad(voice);
        voice.SetActive(false);
        voice.AddComponent<PhotonView>().OwnerActorNr = p.ActorNumber;
        voice.AddComponent<AudioSource>();
        if (p.IsLocal) { voice.AddComponent<Recorder>(); voice.AddComponent<WebRtcAudioDsp>(); }
        else voice.AddComponent<Speaker>();
        voice.AddComponent<PlayerVoiceChat>();
        voice.SetActive(true);
        var gen = LevelGenerator.Instance;
        // The newcomer's own game builds the rooms too and reports them ready (simulated here).
        if (gen != null && !gen.ModulesReadyPlayerList.Contains(p)) gen.ModulesReadyPlayerList.Add(p);
        if (gen != null && gen.Generated && Avatar(p) == null)
        {
            int seat = SemiFunc.PlayerGetList().Count;
            var spot = gen.SpawnPoints.Count > 0 ? gen.SpawnPoints[seat % gen.SpawnPoints.Count].transform.position : gen.Truck.position;
            var body = SpawnAvatar(p, spot);
            // The room's host places the newcomer for everyone; a guest's game only shows him there, loaded as he is.
            if (SemiFunc.IsMasterClientOrSingleplayer()) body.Spawn(spot, Quaternion.identity, false);
            else { body.SpawnRPC(spot, Quaternion.identity, false); body.LoadingLevelAnimationCompletedRPC(); }
        }
    }

    public static void RemovePlayer(Player p)
    {
        if (LevelGenerator.Instance != null) LevelGenerator.Instance.ModulesReadyPlayerList.Remove(p);
        var body = Avatar(p);
        if (body != null)
        {
            if (body.playerDeathHead != null) Object.Destroy(body.playerDeathHead.gameObject);
            // It leaves the player list as it is destroyed (OnDestroy), so what runs after the leave still finds it;
            // its views go with their player at once, as network objects of a leaver do.
            PhotonNetwork.RemoveInstantiatedGO(body.gameObject, true);
        }
        if (RunManager.instance != null)
            foreach (var v in RunManager.instance.voiceChats.ToArray())
                if (v != null && v.photonView != null && v.photonView.OwnerActorNr == p.ActorNumber) Object.Destroy(v.gameObject);
    }

    public static PlayerAvatar Avatar(Player p)
    {
        foreach (var a in Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None))
            if (a != null && a.photonView != null && a.photonView.OwnerActorNr == p.ActorNumber) return a;
        return null;
    }

    static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }

    // One player's body, owned by that player.
    public static PlayerAvatar SpawnAvatar(Player p, Vector3 at)
    {
        bool local = p.IsLocal;
        var go = new GameObject("PlayerAvatar - " + p.NickName);
        go.tag = "Player";
        go.layer = LayerMask.NameToLayer("Player");
        go.SetActive(false);
        go.transform.position = at;
        go.AddComponent<PhotonView>().OwnerActorNr = p.ActorNumber;
        var rb = go.AddComponent<Rigidbody>();
        rb.useGravity = false;
        rb.isKinematic = !local;
        rb.freezeRotation = true;
        var col = go.AddComponent<CapsuleCollider>();
        col.height = 1.8f;
        col.radius = 0.3f;
        col.center = new Vector3(0f, 0.9f, 0f);
        go.AddComponent<RoomVolumeCheck>();
        go.AddComponent<PlayerHealth>();
        go.AddComponent<PhysGrabber>();
        if (local) { go.AddComponent<PlayerCollisionController>(); go.AddComponent<PlayerController>(); }
        var body = go.AddComponent<PlayerAvatar>();
        body.playerName = p.NickName;
        body.steamID = p.UserId;

        var tumble = Child(go, "Tumble", Vector3.zero);
        tumble.AddComponent<PhotonView>().OwnerActorNr = p.ActorNumber;
        var trb = tumble.AddComponent<Rigidbody>();
        trb.isKinematic = true;
        var tcolSphere = tumble.AddComponent<SphereCollider>();
        tcolSphere.radius = 0.4f;
        tcolSphere.center = new Vector3(0f, 0.4f, 0f);
        tumble.AddComponent<PhysGrabObject>();
        tumble.AddComponent<RoomVolumeCheck>();
        tumble.AddComponent<PlayerTumble>();
        var visuals = Child(go, "Visuals", Vector3.zero);
        visuals.AddComponent<PlayerAvatarVisuals>();
        var arm = Child(visuals, "Right Arm", new Vector3(0.3f, 1.2f, 0f));
        arm.AddComponent<PlayerAvatarRightArm>().grabberOrb = Child(arm, "Grabber Orb", new Vector3(0f, 0f, 0.4f)).transform;
        Child(go, "Flashlight", new Vector3(0.2f, 1.2f, 0.2f)).AddComponent<FlashlightController>();
        Child(go, "Vision Target", new Vector3(0f, 1.5f, 0f)).AddComponent<PlayerVisionTarget>();
        var wingsGo = Child(go, "Tumble Wings", new Vector3(0f, 1.2f, -0.2f));
        wingsGo.AddComponent<AudioSource>();
        wingsGo.AddComponent<ItemUpgradePlayerTumbleWingsLogic>();
        var trigger = Child(go, "Player Trigger", Vector3.zero);
        var tcol = trigger.AddComponent<CapsuleCollider>();
        tcol.isTrigger = true;
        tcol.height = 1.8f;
        tcol.center = new Vector3(0f, 0.9f, 0f);
        trigger.AddComponent<PlayerTrigger>().PlayerAvatar = body;
        var beam = Child(go, "Phys Grab Beam", new Vector3(0.3f, 1.2f, 0.3f));
        beam.AddComponent<LineRenderer>();
        beam.AddComponent<PhysGrabBeam>();
        if (local)
        {
            var stand = Child(go, "Collision Stand", Vector3.zero);
            var scol = stand.AddComponent<CapsuleCollider>();
            scol.isTrigger = true;
            stand.AddComponent<PlayerCollisionStand>().Collider = scol;
        }

        // The head left at death: its own object in the level, hidden until then.
        var head = new GameObject("PlayerDeathHead - " + p.NickName);
        head.SetActive(false);
        head.layer = LayerMask.NameToLayer("PhysGrabObject");
        head.AddComponent<PhotonView>().OwnerActorNr = p.ActorNumber;
        head.AddComponent<Rigidbody>();
        var hcol = head.AddComponent<SphereCollider>();
        hcol.radius = 0.25f;
        hcol.center = new Vector3(0f, 0.25f, 0f);
        head.AddComponent<RoomVolumeCheck>();
        var grab = head.AddComponent<PhysGrabObject>();
        var deathHead = head.AddComponent<PlayerDeathHead>();
        deathHead.playerAvatar = body;
        deathHead.physGrabObject = grab;
        deathHead.roomVolumeCheck = head.GetComponent<RoomVolumeCheck>();
        body.playerDeathHead = deathHead;

        go.SetActive(true);
        if (local) body.localCamera = Camera.main;
        foreach (var v in RunManager.instance != null ? RunManager.instance.voiceChats : new List<PlayerVoiceChat>())
            if (v != null && v.photonView != null && v.photonView.OwnerActorNr == p.ActorNumber) body.UpdateMyPlayerVoiceChat(v.photonView.ViewID);
        return body;
    }

    static string V(Vector3 v) => "(" + v.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " + v.y.ToString("0.0", CultureInfo.InvariantCulture) + ", " + v.z.ToString("0.0", CultureInfo.InvariantCulture) + ")";

    public static string LevelKind()
    {
        var run = RunManager.instance;
        if (run == null || run.levelCurrent == null) return "none";
        if (run.levelCurrent == run.levelLobbyMenu) return "lobby menu";
        if (run.levelCurrent == run.levelLobby) return "lobby (truck)";
        if (SemiFunc.RunIsShop()) return "shop";
        if (SemiFunc.RunIsArena()) return "arena";
        if (SemiFunc.RunIsLevel()) return "level";
        return "menu";
    }

    // The text of the start program's `world` command.
    public static string Describe()
    {
        var sb = new StringBuilder();
        var run = RunManager.instance;
        var stats = StatsManager.instance;
        if (run == null) return "The game has not started.\n";
        var level = run.levelCurrent;
        string state = GameDirector.instance != null ? GameDirector.instance.currentState.ToString() : "-";
        sb.Append("Level: ").Append(level != null ? level.NarrativeName + " [" + level.name + "]" : "none").Append(", ").Append(LevelKind())
          .Append(", state ").Append(run.restarting ? "changing level" : state).Append('\n');
        sb.Append("Money: $").Append(SemiFunc.DollarGetString(SemiFunc.StatGetRunCurrency())).Append("K, levels completed: ").Append(run.levelsCompleted)
          .Append(", save: ").Append(stats != null && !string.IsNullOrEmpty(stats.saveFileCurrent) ? stats.saveFileCurrent : "none").Append('\n');
        var players = SemiFunc.PlayerGetList().Where(p => p != null).ToList();
        sb.Append("Players (").Append(players.Count).Append("):\n");
        foreach (var p in players)
        {
            var h = p.playerHealth;
            sb.Append("  ").Append(p.playerName).Append(p.isLocal ? " (you)" : "").Append(": ").Append(p.deadSet ? "dead" : "alive")
              .Append(", health ").Append(h != null ? h.health + "/" + h.maxHealth : "?")
              .Append(", at ").Append(V(p.deadSet && p.playerDeathHead != null ? p.playerDeathHead.transform.position : p.transform.position));
            if (p.isTumbling) sb.Append(", tumbling");
            if (h != null && h.godMode) sb.Append(", god mode");
            if (h != null && h.eyeOverride != PlayerHealth.EyeOverrideState.None) sb.Append(", eyes ").Append(h.eyeOverride);
            if (p.upgradeTumbleWingsVisualsActive) sb.Append(", wings out").Append(p.upgradeTumbleWingsPinkTimer > 0f ? " (pink)" : "");
            if (SessionManager.instance != null && !string.IsNullOrEmpty(p.steamID) && SessionManager.instance.crownedPlayerSteamID == p.steamID) sb.Append(", crowned");
            if (p.physGrabber != null && p.physGrabber.grabbed && p.physGrabber.grabbedPhysGrabObject != null) sb.Append(", holding ").Append(p.physGrabber.grabbedPhysGrabObject.name);
            if (p.isLocal && PlayerController.instance != null) sb.Append(", energy ").Append(Mathf.RoundToInt(PlayerController.instance.EnergyCurrent)).Append('/').Append(Mathf.RoundToInt(PlayerController.instance.EnergyStart));
            sb.Append('\n');
            if (stats != null)
            {
                var ups = StatsManager.UpgradeNames.Select(n => (n, l: stats.UpgradeLevel(n, p.steamID))).Where(x => x.l != 0).Select(x => x.n + " " + x.l).ToList();
                sb.Append("    upgrades: ").Append(ups.Count > 0 ? string.Join(", ", ups) : "none").Append('\n');
                var slots = new List<string>();
                if (stats.playerInventory.TryGetValue(p.steamID ?? "", out var inv))
                    foreach (var s in inv.OrderBy(k => k.Key)) if (!string.IsNullOrEmpty(s.Value)) slots.Add((s.Key + 1) + ": " + s.Value);
                sb.Append("    inventory: ").Append(slots.Count > 0 ? string.Join(", ", slots) : "empty").Append('\n');
            }
        }
        try { LevelStock.Describe(sb); }
        catch (System.Exception e) { sb.Append("(the level's things could not be read: ").Append(e.Message).Append(")\n"); }
        return sb.ToString();
    }
}
