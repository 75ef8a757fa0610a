// Stand-in for the game's TruckScreenText (+ Map, MapCustom, MapCustomEntity, ShopManager, AssetManager, LocalizationManager, PrefabRef): level-side helpers.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

// The truck's screen: chat said in the truck shows there, and a line said when the level is done starts the truck.
public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;
    public List<string> lines = new List<string>();
    public bool truckLeaving;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public void ChatMessageSend(string playerName, string message = "")
    {
        lines.Add(playerName + ": " + message);
        if (lines.Count > 8) lines.RemoveAt(0);
        if (!SemiFunc.IsMasterClientOrSingleplayer() || truckLeaving) return;
        var run = RunManager.instance;
        if (run == null || run.restarting || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return;
        bool done = SemiFunc.RunIsLobby() || SemiFunc.RunIsShop()
            || (SemiFunc.RunIsLevel() && RoundDirector.instance != null && RoundDirector.instance.allExtractionPointsCompleted);
        if (!done) return;
        truckLeaving = true;
        run.ChangeLevel(SemiFunc.RunIsLevel(), false);
    }
}

public class Map : MonoBehaviour
{
    public static Map Instance;
    public List<MapValuable> valuables = new List<MapValuable>();
    public List<MapCustomEntity> customEntities = new List<MapCustomEntity>();

    void Awake() { Instance = this; }
    void OnDestroy() { if (Instance == this) Instance = null; }

    public void AddValuable(ValuableObject _valuable)
    {
        if (_valuable == null) return;
        foreach (var v in valuables) if (v != null && v.target == _valuable) return;
        var go = new GameObject("Map Valuable " + _valuable.name);
        go.transform.SetParent(transform, false);
        var mark = go.AddComponent<MapValuable>();
        mark.target = _valuable;
        valuables.Add(mark);
    }

    public MapCustomEntity AddCustom(MapCustom _custom)
    {
        var go = new GameObject("Map Custom " + _custom.name);
        go.transform.SetParent(transform, false);
        var entity = go.AddComponent<MapCustomEntity>();
        entity.Parent = _custom.transform;
        entity.mapCustom = _custom;
        customEntities.Add(entity);
        return entity;
    }
}

// A thing that shows on the map with its own marker.
public class MapCustom : MonoBehaviour
{
    public bool autoAdd = true;
    public MapCustomEntity mapCustomEntity;

    void Start()
    {
        if (autoAdd && mapCustomEntity == null && Map.Instance != null) mapCustomEntity = Map.Instance.AddCustom(this);
    }

    void OnDestroy() { if (mapCustomEntity != null) Destroy(mapCustomEntity.gameObject); }
}

public class MapCustomEntity : MonoBehaviour
{
    public Transform Parent;
    public MapCustom mapCustom;

    void Update() { Logic(); }

    // The marker follows its thing; it goes when the thing is gone.
    void Logic()
    {
        if (Parent == null) { Destroy(gameObject); return; }
        transform.position = Parent.position;
    }

    void OnDestroy() { if (Map.Instance != null) Map.Instance.customEntities.Remove(this); }
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public int totalCost;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    // Where physics objects wait while switched off.
    public Vector3 physDisabledPosition = new Vector3(0f, -1000f, 0f);
    public int impactEffects;
    void Awake() { instance = this; }
    public void PhysImpactEffect(Vector3 _position) { impactEffects++; }
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;
    // The language being played (the stand-in has one).
    public string ActiveLocale = "en";
    void Awake() { instance = this; }
}

// A prefab the game spawns by its resource path.
[System.Serializable]
public class PrefabRef
{
    public string PrefabName = "";
    public string resourcePath = "";
    public AssetBundle Bundle;
    // The template Object.Instantiate copies offline (set by whoever registers the prefab).
    public GameObject Prefab;

    public PrefabRef() { }
    public PrefabRef(string _name, string _resourcePath) { PrefabName = _name; resourcePath = _resourcePath; }

    public string ResourcePath => resourcePath;
    public bool IsValid() => !string.IsNullOrEmpty(resourcePath);

}
