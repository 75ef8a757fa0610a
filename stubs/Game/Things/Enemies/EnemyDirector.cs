// Stand-in for the game's EnemyDirector: the level's monster lists by difficulty, the spawned monsters and their return pace.
using System.Collections.Generic;
using UnityEngine;

public class EnemyDirector : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public EnemySetup[] debugEnemy = new EnemySetup[0];
    public List<string> debugNoVision = new List<string>();
    public float despawnedDecreaseMultiplier = 1f;
    public float despawnedDecreaseMinutes = 3f;
    public float despawnedDecreasePercent = 0.1f;
    public float despawnedDecreaseTimer;
    public Vector3 investigatePosition;
    public float investigateRadius;

    void Awake()
    {
        instance = this;
        LevelStock.FillEnemySetups(this);
    }

    void Start()
    {
        despawnedDecreaseTimer = despawnedDecreaseMinutes * 60f;
        despawnedDecreaseMultiplier = 1f;
    }

    void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        // The longer a level lasts, the sooner despawned monsters come back.
        despawnedDecreaseTimer -= Time.deltaTime;
        if (despawnedDecreaseTimer <= 0f)
        {
            despawnedDecreaseTimer = despawnedDecreaseMinutes * 60f;
            despawnedDecreaseMultiplier = Mathf.Max(0f, despawnedDecreaseMultiplier - despawnedDecreasePercent);
        }
        if (RoundDirector.instance != null && RoundDirector.instance.allExtractionPointsCompleted)
            despawnedDecreaseMultiplier = Mathf.Min(despawnedDecreaseMultiplier, 1f / 3f);
    }

    // A noise: spawned monsters nearby go and look.
    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly = false)
    {
        investigatePosition = position;
        investigateRadius = radius;
        foreach (var ep in enemiesSpawned)
        {
            if (ep == null || !ep.Spawned || ep.Enemy == null) continue;
            if (Vector3.Distance(ep.Enemy.transform.position, position) > radius) continue;
            if (ep.Enemy.CurrentState == EnemyState.Roaming) { ep.Enemy.roamTarget = position; ep.Enemy.SetState(EnemyState.Investigate, 4f); }
        }
    }

}
