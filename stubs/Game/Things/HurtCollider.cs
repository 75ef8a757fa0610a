// Stand-in for the game's HurtCollider: a zone that hurts the players (and monsters, things) that touch it.
using System.Collections.Generic;
using UnityEngine;

public class HurtCollider : MonoBehaviour
{
    public enum BreakImpact { None, Light, Medium, Heavy }

    public Collider Collider;
    public bool deathPit;
    public bool playerLogic = true;
    public int playerDamage = 10;
    public bool playerKill;
    public PlayerAvatar playerCausingHurt;
    public bool enemyLogic;
    public int enemyDamage;
    public bool enemyKill;
    public Enemy enemyHost;
    public bool physLogic;
    public bool physDestroy;
    public BreakImpact physImpact = BreakImpact.None;
    // Touch checks run on their own only for a zone that is not a monster's own hand.
    public bool checkTouches;
    public float hitCooldown = 1f;
    readonly Dictionary<PlayerAvatar, float> lastHit = new Dictionary<PlayerAvatar, float>();

    public void Awake()
    {
        Collider = GetComponent<Collider>();
        enemyHost = GetComponentInParent<Enemy>();
    }

    public void PlayerHurt(PlayerAvatar _player)
    {
        if (!playerLogic || _player == null || _player.playerHealth == null) return;
        int index = -1;
        if (enemyHost != null && EnemyDirector.instance != null) index = EnemyDirector.instance.enemiesSpawned.IndexOf(enemyHost.EnemyParent);
        var health = _player.playerHealth;
        int damage = playerKill || deathPit ? Mathf.Max(health.health, 1) : playerDamage;
        health.Hurt(damage, false, index);
    }

    public void EnemyHurt(Enemy _enemy)
    {
        if (!enemyLogic || _enemy == null || _enemy == enemyHost || _enemy.Health == null) return;
        _enemy.Health.Hurt(enemyKill ? _enemy.Health.healthCurrent : enemyDamage, transform.forward);
    }

    public void PhysObjectHurt(PhysGrabObject _thing)
    {
        if (!physLogic || _thing == null) return;
        if (physDestroy) { _thing.DestroyPhysGrabObject(); return; }
        if (_thing.impactDetector != null && physImpact != BreakImpact.None)
            _thing.impactDetector.Break((int)physImpact * 0.1f, transform.position, (int)physImpact, true);
    }

    // Everything whose position lies inside this zone's bounds.
    public void HurtInside()
    {
        if (Collider == null || !Collider.enabled) return;
        var box = Collider.bounds;
        // Only each target's pivot position is tested, against the collider's axis-aligned bounds
        // rather than its shape. Expand(0.5f) adds 0.5 to the box's size, so each side grows by
        // 0.25.
        box.Expand(0.5f);
        foreach (var p in SemiFunc.PlayerGetList())
        {
            if (p == null || p.isDisabled || !box.Contains(p.transform.position)) continue;
            if (lastHit.TryGetValue(p, out float at) && Time.time - at < hitCooldown) continue;
            lastHit[p] = Time.time;
            PlayerHurt(p);
        }
        if (enemyLogic && EnemyDirector.instance != null)
            foreach (var ep in EnemyDirector.instance.enemiesSpawned)
                if (ep != null && ep.Spawned && ep.Enemy != null && box.Contains(ep.Enemy.transform.position)) EnemyHurt(ep.Enemy);
        if (physLogic)
            foreach (var o in Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
                if (o != null && box.Contains(o.transform.position) && o.GetComponentInParent<HurtCollider>() != this) PhysObjectHurt(o);
    }

    void Update()
    {
        if (checkTouches) HurtInside();
    }
}
