// Stand-in for the game's EnemyState: the shared states an enemy's body goes through.
public enum EnemyState { None, Spawn, Roaming, ChaseBegin, Chase, ChaseSlow, ChaseEnd, Sneak, LookUnder, Investigate, Stunned, Despawn }
