// Stand-in for the game's LevelGenerator (+ Module, RoomVolume, RoomVolumeCheck, LevelPoint, SpawnPoint, StartRoom, TruckSafetySpawnPoint): builds the level in code on a flat floor.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using Unity.AI.Navigation;
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
    public enum LevelState { Start, Load, ModuleGeneration, ModuleSpawn, ConnectObjects, Items, Valuables, Enemies, PlayerSpawn, Done }

    public static LevelGenerator Instance;
    public PhotonView PhotonView;
    public NavMeshSurface NavMeshSurface;
    public LevelState State = LevelState.Start;
    public bool Generated;
    public bool moduleAmountReceived;
    public float ModulesSpawned, ModulesSpawnedTarget;
    public List<Player> ModulesReadyPlayerList = new List<Player>();
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public List<Module> Modules = new List<Module>();
    public List<RoomVolume> RoomVolumes = new List<RoomVolume>();
    public List<SpawnPoint> SpawnPoints = new List<SpawnPoint>();
    public Transform Truck;
    public Transform LevelParent;
    public bool navMeshReady;

    void Awake()
    {
        Instance = this;
        PhotonView = GetComponent<PhotonView>();
        NavMeshSurface = GetComponent<NavMeshSurface>();
        LevelParent = transform;
    }

    void OnDestroy() { if (Instance == this) Instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { StartCoroutine(Generate()); }

    IEnumerator Generate()
    {
        State = LevelState.Load;
        yield return null;
        var run = RunManager.instance;
        Level level = run != null ? run.levelCurrent : null;
        bool campaign = run != null && run.levels.Contains(level);
        bool menuish = run != null && (level == run.levelLobbyMenu || level == run.levelLobby || SemiFunc.IsLevelShop(level));

        State = LevelState.ModuleGeneration;
        MakeFloor();
        var plan = new List<(Vector3 at, Module.Type type, string name)>();
        plan.Add((new Vector3(0f, 0f, -12f), Module.Type.Start, "Start Room - Truck"));
        if (campaign)
        {
            plan.Add((new Vector3(-10f, 0f, 4f), Module.Type.Normal, "Module - Hall"));
            plan.Add((new Vector3(10f, 0f, 4f), Module.Type.Normal, "Module - Kitchen"));
            plan.Add((new Vector3(-10f, 0f, 18f), Module.Type.Passage, "Module - Corridor"));
            plan.Add((new Vector3(10f, 0f, 18f), Module.Type.DeadEnd, "Module - Cellar"));
            plan.Add((new Vector3(0f, 0f, 32f), Module.Type.Extraction, "Module - Yard"));
        }
        else if (!menuish || SemiFunc.IsLevelShop(level))
            plan.Add((new Vector3(0f, 0f, 4f), Module.Type.Normal, SemiFunc.IsLevelShop(level) ? "Module - Shop Floor" : "Module - Arena Pit"));
        ModulesSpawnedTarget = plan.Count;
        moduleAmountReceived = true;
        State = LevelState.ModuleSpawn;
        for (int i = 0; i < plan.Count; i++)
        {
            Modules.Add(MakeModule(plan[i].at, plan[i].type, plan[i].name, i));
            ModulesSpawned++;
        }
        MakeTruck(new Vector3(0f, 0f, -12f));

        // Every player reports the rooms built; the master waits for all of them.
        State = LevelState.ConnectObjects;
        if (PhotonNetwork.InRoom)
            foreach (var p in PhotonNetwork.PlayerList) if (!ModulesReadyPlayerList.Contains(p)) ModulesReadyPlayerList.Add(p);
        float waited = 0f;
        while (!PlayersReadyCheck(ModulesReadyPlayerList) && waited < 10f) { waited += Time.deltaTime; yield return null; }
        // The master sets the rooms up and makes the walkable area, for everyone.
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            foreach (var m in Modules) m.SetupConnections();
            if (SemiFunc.IsMultiplayer() && PhotonView != null) PhotonView.RPC("NavMeshSetupRPC", RpcTarget.All);
            else NavMeshSetupRPC();
        }

        State = LevelState.Items;
        try { LevelStock.Fill(this); }
        catch (System.Exception e) { Debug.LogException(e); }
        // The bodies go to the truck before the level's things run a frame (at the origin a
        // player would find the loot near it).
        State = LevelState.PlayerSpawn;
        PlayerSpawn();
        yield return null;
        State = LevelState.Done;
        GenerateDone();
    }

    void MakeFloor()
    {
        var floor = new GameObject("Floor");
        floor.transform.SetParent(transform, false);
        floor.transform.position = new Vector3(0f, -0.5f, 10f);
        var box = floor.AddComponent<BoxCollider>();
        box.size = new Vector3(80f, 1f, 80f);
    }

    Module MakeModule(Vector3 at, Module.Type type, string name, int index)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.transform.position = at;
        go.AddComponent<PhotonView>();
        var module = go.AddComponent<Module>();
        module.type = type;
        module.First = index == 0;
        module.StartRoom = type == Module.Type.Start;
        if (module.StartRoom) go.AddComponent<StartRoom>();

        var roomGo = new GameObject("Room Volume");
        roomGo.transform.SetParent(go.transform, false);
        var room = roomGo.AddComponent<RoomVolume>();
        room.size = type == Module.Type.Start ? new Vector3(8f, 4f, 8f) : new Vector3(12f, 4f, 12f);
        room.Truck = type == Module.Type.Start;
        room.Extraction = type == Module.Type.Extraction;
        room.Module = module;
        RoomVolumes.Add(room);

        // Level points: one in the middle, four towards the corners.
        float r = room.size.x * 0.3f;
        var spots = new[] { Vector3.zero, new Vector3(r, 0f, r), new Vector3(-r, 0f, r), new Vector3(r, 0f, -r), new Vector3(-r, 0f, -r) };
        for (int i = 0; i < spots.Length; i++)
        {
            var lpGo = new GameObject("Level Point " + i);
            lpGo.transform.SetParent(go.transform, false);
            lpGo.transform.position = at + spots[i];
            var lp = lpGo.AddComponent<LevelPoint>();
            lp.Room = room;
            lp.Truck = room.Truck;
            LevelPathPoints.Add(lp);
        }
        foreach (var lp in LevelPathPoints) if (lp.Room == room) lp.ConnectedPoints.AddRange(LevelPathPoints.FindAll(o => o != lp && o.Room == room));
        return module;
    }

    void MakeTruck(Vector3 at)
    {
        var truck = new GameObject("Truck");
        truck.transform.SetParent(transform, false);
        truck.transform.position = at;
        Truck = truck.transform;
        var safety = new GameObject("Truck Safety Spawn Point");
        safety.transform.SetParent(truck.transform, false);
        safety.transform.position = at;
        safety.AddComponent<TruckSafetySpawnPoint>();
        for (int i = 0; i < 6; i++)
        {
            var sp = new GameObject("Spawn Point " + i);
            sp.transform.SetParent(truck.transform, false);
            sp.transform.position = at + new Vector3(-2.5f + i, 0f, i % 2 == 0 ? -1f : 1f);
            SpawnPoints.Add(sp.AddComponent<SpawnPoint>());
        }
        var screen = new GameObject("Truck Screen");
        screen.transform.SetParent(truck.transform, false);
        screen.transform.position = at + new Vector3(0f, 1.5f, 3f);
        screen.AddComponent<TruckScreenText>();
    }

    // True once every player in the room has built the rooms.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlayersReadyCheck(List<Player> _players)
    {
        if (!PhotonNetwork.InRoom) return true;
        foreach (var p in PhotonNetwork.PlayerList) if (!_players.Contains(p)) return false;
        return true;
    }

    // The level's walkable map is baked from the rooms just built.
    public void NavMeshSetupRPC(PhotonMessageInfo _info = default)
    {
        if (NavMeshSurface != null) NavMeshSurface.BuildNavMesh();
        navMeshReady = true;
    }

    // Each player stands at a seat of the truck.
    void PlayerSpawn()
    {
        var players = SemiFunc.PlayerGetList();
        for (int i = 0; i < players.Count; i++)
        {
            var p = players[i];
            if (p == null || !SemiFunc.IsMasterClientOrSingleplayer()) continue;
            var seat = SpawnPoints.Count > 0 ? SpawnPoints[i % SpawnPoints.Count].transform : Truck;
            p.Spawn(seat.position, seat.rotation, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void GenerateDone()
    {
        Generated = true;
        if (GameDirector.instance != null) GameDirector.instance.SetStart();
        if (PunManager.instance != null) PunManager.instance.SyncAllDictionaries();
    }
}

public class Module : MonoBehaviour
{
    public enum Type { Normal, Passage, DeadEnd, Extraction, Start, Mega }

    public Type type;
    public bool First, StartRoom, SetupDone;
    public bool ConnectingTop, ConnectingBottom, ConnectingRight, ConnectingLeft;
    public bool ConnectingTopRight, ConnectingTopLeft, ConnectingRightTop, ConnectingRightBot;
    public bool ConnectingBottomRight, ConnectingBottomLeft, ConnectingLeftTop, ConnectingLeftBot;

    // The master tells everyone which sides of the room open.
    public void SetupConnections()
    {
        bool top = true, bottom = !First, right = transform.position.x < 0f, left = transform.position.x > 0f;
        var view = GetComponent<PhotonView>();
        if (type == Type.Mega)
        {
            if (SemiFunc.IsMultiplayer() && view != null) view.RPC("ModuleConnectionSetMegaRPC", RpcTarget.All, top, top, right, right, bottom, bottom, left, left, First);
            else ModuleConnectionSetMegaRPC(top, top, right, right, bottom, bottom, left, left, First);
        }
        else if (SemiFunc.IsMultiplayer() && view != null) view.RPC("ModuleConnectionSetRPC", RpcTarget.All, top, bottom, right, left, First);
        else ModuleConnectionSetRPC(top, bottom, right, left, First);
    }

    public void ModuleConnectionSetRPC(bool _top, bool _bottom, bool _right, bool _left, bool _first, PhotonMessageInfo _info = default)
    {
        ConnectingTop = _top; ConnectingBottom = _bottom; ConnectingRight = _right; ConnectingLeft = _left; First = _first;
        SetupDone = true;
    }

    public void ModuleConnectionSetMegaRPC(bool _topRight, bool _topLeft, bool _rightTop, bool _rightBot, bool _bottomRight, bool _bottomLeft, bool _leftTop, bool _leftBot, bool _first, PhotonMessageInfo _info = default)
    {
        ConnectingTopRight = _topRight; ConnectingTopLeft = _topLeft; ConnectingRightTop = _rightTop; ConnectingRightBot = _rightBot;
        ConnectingBottomRight = _bottomRight; ConnectingBottomLeft = _bottomLeft; ConnectingLeftTop = _leftTop; ConnectingLeftBot = _leftBot;
        First = _first;
        SetupDone = true;
    }
}

public class StartRoom : MonoBehaviour { }

public class RoomVolume : MonoBehaviour
{
    public Vector3 size = new Vector3(10f, 4f, 10f);
    public bool Truck, Extraction, Explored;
    public Module Module;

    public bool Contains(Vector3 _point)
    {
        Vector3 d = _point - transform.position;
        return Mathf.Abs(d.x) <= size.x * 0.5f && Mathf.Abs(d.z) <= size.z * 0.5f && d.y >= -0.5f && d.y <= size.y;
    }

    // True the first time the room is seen.
    public bool SetExplored()
    {
        if (Explored) return false;
        Explored = true;
        return true;
    }
}

// Which rooms a thing is in, checked a few times a second.
public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();
    public bool inTruck, inExtractionPoint;
    float timer;

    void Update()
    {
        timer -= Time.deltaTime;
        if (timer > 0f) return;
        timer = 0.25f;
        CheckSet();
    }

    public void CheckSet()
    {
        CurrentRooms.Clear();
        inTruck = false;
        inExtractionPoint = false;
        foreach (var room in Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
        {
            if (room == null || !room.Contains(transform.position)) continue;
            CurrentRooms.Add(room);
            inTruck |= room.Truck;
            inExtractionPoint |= room.Extraction;
            var body = GetComponent<PlayerAvatar>();
            if (body != null && body.isLocal) room.SetExplored();
        }
    }
}

public class LevelPoint : MonoBehaviour
{
    public RoomVolume Room;
    public bool Truck;
    public List<LevelPoint> ConnectedPoints = new List<LevelPoint>();
}

public class SpawnPoint : MonoBehaviour
{
    public bool debug;
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
}
