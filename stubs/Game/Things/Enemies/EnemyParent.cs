// Stand-in for the game's EnemyParent: the root of one monster, which spawns, despawns and comes back after its timer.
using Photon.Pun;
using UnityEngine;

public class EnemyParent : MonoBehaviour
{
    public string enemyName = "";
    public Enemy Enemy;
    public EnemyDirector.Difficulty difficulty;
    public bool Spawned;
    public bool SetupDone;
    public bool firstSpawnPointUsed;
    public float DespawnedTimer;
    // Put on its spot by the level itself: the first spawn keeps that spot.
    public bool placedByLevel;
    public bool spawnedOnce;
    public float SpawnedTimer;
    public float SpawnedTimeMin = 60f, SpawnedTimeMax = 120f;
    public float DespawnedTimeMin = 20f, DespawnedTimeMax = 40f;
    public PhotonView photonView;
    float spawnedTimerPause;

    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        Enemy = GetComponentInChildren<Enemy>(true);
    }

    void Start()
    {
        if (EnemyDirector.instance != null && !EnemyDirector.instance.enemiesSpawned.Contains(this))
            EnemyDirector.instance.enemiesSpawned.Add(this);
        SetupDone = true;
        if (!Spawned && DespawnedTimer <= 0f) Spawn();
    }

    void OnDestroy()
    {
        if (EnemyDirector.instance != null) EnemyDirector.instance.enemiesSpawned.Remove(this);
    }

    public void SpawnedTimerPause(float time) { spawnedTimerPause = time; }

    // The master places the monster and wakes it everywhere.
    public void Spawn()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        DespawnedTimer = 0f;
        SpawnedTimer = Random.Range(SpawnedTimeMin, SpawnedTimeMax);
        if (Enemy != null)
        {
            if (Enemy.Health != null) Enemy.Health.ResetHealth();
            Enemy.CurrentState = EnemyState.Spawn;
            // Placed by the level: stays. Its first time: the game's own placement. Coming back: a point away from the players.
            if (placedByLevel) placedByLevel = false;
            else if (spawnedOnce || !SemiFunc.EnemySpawn(Enemy)) Enemy.TeleportToPoint(15f, 60f);
            firstSpawnPointUsed = true;
            spawnedOnce = true;
        }
        if (photonView != null) photonView.RPC("SpawnRPC", RpcTarget.All);
        else SpawnRPC();
    }

    public void SpawnRPC()
    {
        if (Spawned) return;
        Spawned = true;
        if (Enemy == null) return;
        Enemy.gameObject.SetActive(true);
        Enemy.TargetPlayerAvatar = null;
        Enemy.CurrentState = EnemyState.Roaming;
    }

    public void Despawn()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        float wait = Random.Range(DespawnedTimeMin, DespawnedTimeMax);
        if (Enemy != null && Enemy.Health != null && Enemy.Health.dead) wait *= 3f;
        // The director's multiplier scales the wait as it is set: lower is sooner.
        DespawnedTimer = wait * (EnemyDirector.instance != null ? EnemyDirector.instance.despawnedDecreaseMultiplier : 1f);
        if (photonView != null) photonView.RPC("DespawnRPC", RpcTarget.All);
        else DespawnRPC();
    }

    public void DespawnRPC()
    {
        Spawned = false;
        if (Enemy == null) return;
        Enemy.CurrentState = EnemyState.Despawn;
        Enemy.TargetPlayerAvatar = null;
        Enemy.gameObject.SetActive(false);
    }

    void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !SetupDone) return;
        if (Spawned)
        {
            if (spawnedTimerPause > 0f) { spawnedTimerPause -= Time.deltaTime; return; }
            SpawnedTimer -= Time.deltaTime;
            // A monster that has roamed long enough with nobody around leaves for a while.
            if (SpawnedTimer <= 0f && Enemy != null && Enemy.TargetPlayerAvatar == null) Despawn();
            return;
        }
        DespawnedTimer -= Time.deltaTime;
        if (DespawnedTimer <= 0f) Spawn();
    }
}
