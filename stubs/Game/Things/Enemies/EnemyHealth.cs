// Stand-in for the game's EnemyHealth: a monster's health; at zero it dies, drops a soul orb and despawns.
using Photon.Pun;
using UnityEngine;

public class EnemyHealth : MonoBehaviour
{
    public Enemy enemy;
    public int health = 100;
    public int healthCurrent;
    public float damageResistance;
    public bool dead;
    public bool deadImpulse;
    public int spawnValuableMax = 3;
    public int spawnValuableCurrent;
    public PlayerAvatar onObjectHurtPlayer;
    public Vector3 hurtDirection;
    public PhotonView photonView;
    float deadTimer;

    public void Awake()
    {
        enemy = GetComponent<Enemy>();
        photonView = GetComponent<PhotonView>();
        healthCurrent = health;
    }

    public void ResetHealth()
    {
        healthCurrent = health;
        dead = false;
        deadImpulse = false;
    }

    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead) return;
        int taken = Mathf.RoundToInt(_damage * (1f - Mathf.Clamp01(damageResistance)));
        if (taken <= 0) return;
        hurtDirection = _hurtDirection;
        healthCurrent = Mathf.Max(0, healthCurrent - taken);
        Tell("OnHurt");
        if (enemy != null && enemy.HasStateStunned && enemy.StateStunned != null && healthCurrent > 0) enemy.StateStunned.Set(1f);
        if (healthCurrent <= 0) Death();
    }

    // A thrown or swung object hit it: who threw it counts as its attacker.
    public void HurtByObject(int _damage, PlayerAvatar _player, Vector3 _direction)
    {
        onObjectHurtPlayer = _player;
        Tell("OnObjectHurt");
        Hurt(_damage, _direction);
    }

    // The monster's own scripts hear of the hit.
    void Tell(string reaction)
    {
        foreach (var m in GetComponents<MonoBehaviour>())
        {
            var react = m == this ? null : m.GetType().GetMethod(reaction, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
            if (react != null) react.Invoke(m, null);
        }
    }

    void Death()
    {
        dead = true;
        deadImpulse = true;
        deadTimer = 0.5f;
        if (photonView != null) photonView.RPC("DeathRPC", RpcTarget.Others);
        if (SemiFunc.IsMasterClientOrSingleplayer() && spawnValuableCurrent < spawnValuableMax)
        {
            spawnValuableCurrent++;
            LevelStock.Spawn("Valuables/Enemy Valuable Small", transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
    }

    public void DeathRPC() { dead = true; deadImpulse = true; }

    void Update()
    {
        if (!deadImpulse) return;
        deadTimer -= Time.deltaTime;
        if (deadTimer > 0f) return;
        deadImpulse = false;
        if (enemy != null && enemy.EnemyParent != null) enemy.EnemyParent.Despawn();
    }
}
