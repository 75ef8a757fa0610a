// Stand-in for the game's monster scripts' common ground: each kind names its states after what the body (Enemy) is doing.
using System;
using UnityEngine;

public abstract class MonsterMind : MonoBehaviour
{
    public Enemy enemy;

    protected virtual void Awake() { enemy = GetComponent<Enemy>(); if (enemy == null) enemy = GetComponentInParent<Enemy>(); }

    // The kind's state that matches the body's, or the current one when the kind has no such name.
    protected T Mirror<T>(T current) where T : struct, Enum
    {
        if (enemy == null) return current;
        string[] names = enemy.CurrentState switch
        {
            EnemyState.Spawn => new[] { "Spawn", "Idle" },
            EnemyState.Roaming => new[] { "Roam", "Idle" },
            EnemyState.Investigate or EnemyState.Sneak or EnemyState.LookUnder => new[] { "Investigate", "Roam", "Idle" },
            EnemyState.ChaseBegin => new[] { "Notice", "Tell", "Attack", "Chase", "Follow" },
            EnemyState.Chase or EnemyState.ChaseSlow => new[] { "Attack", "Chase", "Follow", "Angry" },
            EnemyState.ChaseEnd => new[] { "Lost", "Idle" },
            EnemyState.Stunned => new[] { "Stun", "Stunned", "Idle" },
            EnemyState.Despawn => new[] { "Despawn", "Leave", "Idle" },
            _ => new[] { "Idle" },
        };
        foreach (var n in names) if (Enum.TryParse(n, out T s)) return s;
        return current;
    }

    protected PlayerAvatar Target() => enemy != null && enemy.CurrentState != EnemyState.ChaseEnd ? enemy.TargetPlayerAvatar : null;

    protected bool Near(PlayerAvatar player, float metres) =>
        player != null && !player.isDisabled && Vector3.Distance(player.transform.position, transform.position) <= metres;

    // A state switched from outside: a calm one makes the body let go of its target.
    protected void Settled(string state)
    {
        if (enemy == null) return;
        if (state == "Idle" || state == "Roam" || state == "Leave" || state == "Lost")
        {
            enemy.TargetPlayerAvatar = null;
            enemy.DisableChase(2f);
            enemy.CurrentState = EnemyState.Roaming;
            if (state == "Leave") { var far = SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, 10f); if (far != null) enemy.roamTarget = far.transform.position; }
        }
        else if (state == "Stun") enemy.SetState(EnemyState.Stunned, 1f);
    }

    // A player the monster felt (touched, hit or grabbed it) becomes its target.
    protected void React(PlayerAvatar who) { if (who != null && enemy != null) enemy.SetChaseTarget(who); }

    // A hit that lands on a player through this monster's hurt collider.
    protected void Strike(PlayerAvatar player)
    {
        var hurt = GetComponentInChildren<HurtCollider>();
        if (hurt != null && player != null) hurt.PlayerHurt(player);
    }
}
