// Stand-in for the game's PlayerHealth: a player's health, hurt and heal, over the network to the body's owner.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Hurt and heal aimed at another client's body are sent by RPC to that body's owner, who applies
/// them. Health never falls below 0 and heals no higher than maxHealth. The owner saves the new
/// value to StatsManager only when it is the master client or in single player, then sends the
/// numbers to the other clients. A death reached on a non-master client is asked of the master
/// client by RPC.
/// </summary>
public class PlayerHealth : MonoBehaviour
{
    public enum EyeOverrideState { None, Red, Green, Love, CeilingEye, Inverted, Energy }

    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    public int health = 100;
    public int maxHealth = 100;
    public bool godMode;
    public float invincibleTimer;
    public EyeOverrideState eyeOverride;
    public float eyeOverrideTimer;

    void Awake()
    {
        playerAvatar = GetComponent<PlayerAvatar>();
        photonView = GetComponent<PhotonView>();
    }

    void Update()
    {
        if (invincibleTimer > 0f) invincibleTimer -= Time.deltaTime;
        if (eyeOverrideTimer > 0f)
        {
            eyeOverrideTimer -= Time.deltaTime;
            if (eyeOverrideTimer <= 0f) eyeOverride = EyeOverrideState.None;
        }
    }

    public void Save()
    {
        var stats = StatsManager.instance;
        if (stats != null && playerAvatar != null && !string.IsNullOrEmpty(playerAvatar.steamID) && SemiFunc.IsMasterClientOrSingleplayer())
            stats.playerHealth[playerAvatar.steamID] = health;
    }

    // Damage to this client's own body.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        // Someone else's body is hurt by its owner.
        if (SemiFunc.IsMultiplayer() && photonView != null && !photonView.IsMine)
        {
            HurtOther(damage, transform.position, savingGrace, enemyIndex);
            return;
        }
        HurtApply(damage, savingGrace, enemyIndex);
    }

    void HurtApply(int damage, bool savingGrace, int enemyIndex)
    {
        if (godMode || invincibleTimer > 0f || damage <= 0 || playerAvatar == null || playerAvatar.deadSet) return;
        if (savingGrace && health > 5 && damage >= health) damage = health - 1;
        health = Mathf.Max(0, health - damage);
        Save();
        SendHealth(true);
        if (health <= 0)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer()) playerAvatar.PlayerDeath(enemyIndex);
            else photonView.RPC("PlayerDeathRequestRPC", RpcTarget.MasterClient, enemyIndex);
        }
    }

    public void PlayerDeathRequestRPC(int enemyIndex, PhotonMessageInfo _info = default)
    {
        if (playerAvatar != null) playerAvatar.PlayerDeath(enemyIndex);
    }

    // Damage someone else's body: it goes to the body's owner, who hurts it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1)
    {
        if (SemiFunc.IsMultiplayer() && photonView != null) photonView.RPC("HurtOtherRPC", photonView.Owner, damage, hurtPosition, savingGrace, enemyIndex);
        else HurtApply(damage, savingGrace, enemyIndex);
    }

    public void HurtOtherRPC(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, PhotonMessageInfo _info = default)
    {
        HurtApply(damage, savingGrace, enemyIndex);
    }

    public void Heal(int healAmount, bool effect = true)
    {
        if (healAmount <= 0 || playerAvatar == null || playerAvatar.deadSet) return;
        health = Mathf.Min(maxHealth, health + healAmount);
        Save();
        SendHealth(effect);
    }

    public void HealOther(int healAmount, bool effect)
    {
        if (SemiFunc.IsMultiplayer() && photonView != null) photonView.RPC("HealOtherRPC", photonView.Owner, healAmount, effect);
        else Heal(healAmount, effect);
    }

    public void HealOtherRPC(int healAmount, bool effect, PhotonMessageInfo _info = default) => Heal(healAmount, effect);

    void SendHealth(bool effect)
    {
        if (SemiFunc.IsMultiplayer() && photonView != null && photonView.IsMine)
            photonView.RPC("UpdateHealthRPC", RpcTarget.Others, health, maxHealth, effect, false);
    }

    public void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool _setInstantly, PhotonMessageInfo _info = default)
    {
        maxHealth = healthMax;
        health = healthNew;
        Save();
    }

    public void EyeMaterialOverride(EyeOverrideState _state, float _time)
    {
        eyeOverride = _state;
        eyeOverrideTimer = _time;
    }

}
