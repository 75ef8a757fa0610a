// Stand-in for the game's item behaviours: guns, grenades, melee, orbs, drones, revive, valuable boxes, vehicles and slots.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class ItemEquippable : MonoBehaviour
{
    public enum ItemState { Idle, Equipping, Equipped, Unequipping }
    public ItemState currentState = ItemState.Idle;
    public int inventorySpotIndex = -1;
    public int ownerPlayerId = -1;
    public bool isEquipped;
    public InventorySpot equippedSpot;
    public PhotonView photonView;

    void Awake() { photonView = GetComponent<PhotonView>(); }

    public bool IsEquipped() => isEquipped;

    public PlayerAvatar GetOwnerPlayerAvatar()
    {
        foreach (var p in SemiFunc.PlayerGetList()) if (p != null && p.photonView != null && p.photonView.ViewID == ownerPlayerId) return p;
        return null;
    }

    public void RequestEquip(int spot, int requestingPlayerId)
    {
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("RPC_UpdateItemState", RpcTarget.All, (int)ItemState.Equipped, spot, requestingPlayerId);
        else RPC_UpdateItemState((int)ItemState.Equipped, spot, requestingPlayerId);
    }

    public void RequestUnequip()
    {
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("RPC_UpdateItemState", RpcTarget.All, (int)ItemState.Idle, -1, ownerPlayerId);
        else RPC_UpdateItemState((int)ItemState.Idle, -1, ownerPlayerId);
    }

    public void RPC_UpdateItemState(int state, int spotIndex, int ownerId)
    {
        var owner = ownerId >= 0 ? FindOwner(ownerId) : null;
        currentState = (ItemState)state;
        // A pocket cart in a slot is folded away, out of the level, until it is taken out again.
        if (GetComponent<PhysGrabCart>() != null) gameObject.SetActive(currentState != ItemState.Equipped);
        if (currentState == ItemState.Equipped)
        {
            isEquipped = true;
            inventorySpotIndex = spotIndex;
            ownerPlayerId = ownerId;
            if (owner != null && owner.isLocal && Inventory.instance != null)
            {
                var spots = Inventory.instance.GetAllSpots();
                if (spotIndex >= 0 && spotIndex < spots.Count && spots[spotIndex] != null) { equippedSpot = spots[spotIndex]; equippedSpot.EquipItem(this); }
            }
            return;
        }
        if (equippedSpot != null && equippedSpot.CurrentItem == this) equippedSpot.UnequipItem();
        equippedSpot = null;
        isEquipped = false;
        inventorySpotIndex = -1;
        // Put away, the item is dropped in front of its owner.
        if (owner != null) transform.position = owner.transform.position + owner.transform.forward + Vector3.up;
        ownerPlayerId = -1;
    }

    PlayerAvatar FindOwner(int id)
    {
        foreach (var p in SemiFunc.PlayerGetList()) if (p != null && p.photonView != null && p.photonView.ViewID == id) return p;
        return null;
    }

    void Update()
    {
        // Carried in a slot, it travels with its owner, out of the way and out of physics.
        var rb = GetComponent<Rigidbody>();
        if (rb != null) rb.isKinematic = isEquipped;
        if (!isEquipped) return;
        var owner = GetOwnerPlayerAvatar();
        var room = PhotonNetwork.CurrentRoom;
        if (owner != null && (room == null || owner.photonView == null || room.GetPlayer(owner.photonView.OwnerActorNr) != null))
            transform.position = owner.transform.position + Vector3.up * 0.5f;
        // Its owner gone (they left the game), it is in nobody's slot any more.
        else { isEquipped = false; currentState = ItemState.Idle; inventorySpotIndex = -1; ownerPlayerId = -1; }
    }
}

// Shared item use: the local player holds it and presses Interact.
public static class ItemUse
{
    public static bool Pressed(Component c)
    {
        var body = c.GetComponent<PhysGrabObject>();
        return body != null && body.grabbedLocal && SemiFunc.InputDown(InputKey.Interact);
    }

    public static EnemyParent NearestEnemy(Vector3 from, float range)
    {
        EnemyParent best = null;
        float bd = range;
        if (EnemyDirector.instance == null) return null;
        foreach (var ep in EnemyDirector.instance.enemiesSpawned)
        {
            if (ep == null || !ep.Spawned || ep.Enemy == null) continue;
            float d = Vector3.Distance(ep.Enemy.transform.position, from);
            if (d <= bd) { bd = d; best = ep; }
        }
        return best;
    }
}

public class ItemGun : MonoBehaviour
{
    public float batteryDrain = 10f;
    public bool batteryDrainFullBar;
    public float batteryDrainFullBars = 1f;
    public float range = 25f;
    public HurtCollider hurtCollider;
    public PhotonView photonView;
    public ItemBattery itemBattery;
    public int shots, misfires;

    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        itemBattery = GetComponent<ItemBattery>();
        if (hurtCollider == null) hurtCollider = GetComponentInChildren<HurtCollider>(true);
    }

    public void Shoot()
    {
        if (itemBattery != null && itemBattery.batteryLife <= 0f) { Misfire(); return; }
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("ShootRPC", RpcTarget.All);
        else ShootRPC();
    }

    public void Misfire() { misfires++; Debug.Log("[things] " + name + " clicks: no battery"); }

    public void ShootRPC()
    {
        shots++;
        if (itemBattery != null)
        {
            if (batteryDrainFullBar) itemBattery.RemoveFullBar(batteryDrainFullBars);
            else itemBattery.Drain(batteryDrain);
        }
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        // A tranquilizer shot that finds a player (not the one holding it) slows his voice.
        var body = GetComponent<PhysGrabObject>();
        var holder = body != null && body.playerGrabbing.Count > 0 && body.playerGrabbing[0] != null ? body.playerGrabbing[0].playerAvatar : null;
        if (GetComponent<ItemGunTranq>() != null)
            foreach (var p in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(10f, transform.position))
                if (p != holder && p.photonView != null)
                {
                    if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("SlowDownVoiceRPC", RpcTarget.All, p.photonView.ViewID);
                    else GetComponent<ItemGunTranq>().SlowDownVoiceRPC(p.photonView.ViewID);
                    break;
                }
        // In this stub a shot goes to whichever enemy is nearest within range, whatever way the
        // gun points; in the game a shot flies along the barrel and hits what lies in its path.
        var target = ItemUse.NearestEnemy(transform.position, range);
        Vector3 end = target != null ? target.Enemy.transform.position : transform.position + transform.forward * range;
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("ShootBulletRPC", RpcTarget.All, end, target != null);
        else ShootBulletRPC(end, target != null);
    }

    // The bullet flies to its end and hurts what it hits there.
    public void ShootBulletRPC(Vector3 _endPosition, bool _hit)
    {
        var go = new GameObject("Item Gun Bullet");
        go.transform.position = _endPosition;
        var bullet = go.AddComponent<ItemGunBullet>();
        bullet.gun = this;
        bullet.hit = _hit;
    }

    void Update() { if (ItemUse.Pressed(this)) Shoot(); }
}

public class ItemGunBullet : MonoBehaviour
{
    public ItemGun gun;
    public bool hit;
    bool done;
    void Update()
    {
        if (done) return;
        done = true;
        var from = gun != null ? gun.hurtCollider : null;
        if (hit && from != null)
        {
            var hurt = gameObject.AddComponent<HurtCollider>();
            hurt.playerLogic = false;
            hurt.enemyLogic = true;
            hurt.enemyDamage = from.enemyDamage;
            hurt.enemyKill = from.enemyKill;
            hurt.playerCausingHurt = from.playerCausingHurt;
            var target = ItemUse.NearestEnemy(transform.position, 1.5f);
            if (target != null) hurt.EnemyHurt(target.Enemy);
        }
        Destroy(gameObject, 0.5f);
    }
}

public class ItemGunTranq : MonoBehaviour
{
    public int slowed;
    // A tranquilized player's voice slows down for a while.
    public void SlowDownVoiceRPC(int _playerViewID)
    {
        var view = PhotonView.Find(_playerViewID);
        var player = view.GetComponent<PlayerAvatar>();
        // In this stub a hit only raises slowed, and only when the player has voice chat; in the
        // game the tranquilized player's voice pitch is lowered for a while.
        if (player.voiceChat != null) slowed++;
    }
}

public class ItemGrenade : MonoBehaviour
{
    public bool isActive;
    public float tickTime = 3f;
    public float tickTimer;
    public PhotonView photonView;
    void Awake() { photonView = GetComponent<PhotonView>(); }

    public void TickStart()
    {
        if (isActive) return;
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("TickStartRPC", RpcTarget.All);
        else TickStartRPC();
    }

    public void TickStartRPC() { isActive = true; tickTimer = tickTime; }

    public void TickEnd()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("TickEndRPC", RpcTarget.All);
        else TickEndRPC();
    }

    // The blast: an explosion where the grenade was; the grenade is gone.
    public void TickEndRPC()
    {
        var blast = new GameObject("Explosion");
        blast.transform.position = transform.position;
        blast.AddComponent<ParticlePrefabExplosion>();
        var body = GetComponent<PhysGrabObject>();
        if (body != null) body.DestroyPhysGrabObject(); else Destroy(gameObject);
    }

    void Update()
    {
        if (!isActive) { if (ItemUse.Pressed(this)) TickStart(); return; }
        tickTimer -= Time.deltaTime;
        if (tickTimer <= 0f) { isActive = false; TickEnd(); }
    }
}

public class ItemMelee : MonoBehaviour
{
    public int damage = 40;
    public int swings;
    public HurtCollider hurtCollider;
    void Awake() { hurtCollider = GetComponentInChildren<HurtCollider>(true); }
    public void Swing()
    {
        swings++;
        // In this stub pressing Interact at once hurts the nearest enemy within 2.5 units; in the
        // game the weapon must be swung so that its hurt collider strikes the enemy.
        var target = ItemUse.NearestEnemy(transform.position, 2.5f);
        if (target != null && target.Enemy.Health != null) target.Enemy.Health.Hurt(damage, target.Enemy.transform.position - transform.position);
    }
    void Update() { if (ItemUse.Pressed(this)) Swing(); }
}

public class ItemOrb : MonoBehaviour
{
    public bool itemActive;
    public float orbRadius = 3f;
    public List<PhysGrabObject> objectAffected = new List<PhysGrabObject>();
    public ItemBattery itemBattery;
    void Awake() { itemBattery = GetComponent<ItemBattery>(); }
    void Update()
    {
        if (ItemUse.Pressed(this)) itemActive = !itemActive;
        if (itemBattery != null) { itemBattery.batteryActive = itemActive; if (itemBattery.batteryLife <= 0f) itemActive = false; }
        objectAffected.Clear();
        if (!itemActive) return;
        foreach (var o in Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
        {
            if (o == null || o.gameObject == gameObject || Vector3.Distance(o.transform.position, transform.position) > orbRadius) continue;
            objectAffected.Add(o);
            o.OverrideZeroGravity(0.2f);
        }
    }
}

// The orb kind that keeps what it holds from breaking.
public class ItemOrbIndestructible : MonoBehaviour
{
    public ItemOrb itemOrb;
    public void Start() { itemOrb = GetComponent<ItemOrb>(); }
    void Update()
    {
        if (itemOrb == null || !itemOrb.itemActive) return;
        foreach (var o in itemOrb.objectAffected) if (o != null) o.OverrideIndestructible(0.5f);
    }
}

public class ItemDrone : MonoBehaviour
{
    public bool itemActivated;
    public bool magnetActive;
    public PhysGrabObject magnetTargetPhysGrabObject;
    public ItemBattery itemBattery;
    void Awake() { itemBattery = GetComponent<ItemBattery>(); }
    void Update()
    {
        if (ItemUse.Pressed(this)) itemActivated = !itemActivated;
        if (itemBattery != null) { itemBattery.batteryActive = itemActivated; if (itemBattery.batteryLife <= 0f) itemActivated = false; }
        if (!itemActivated) { magnetActive = false; magnetTargetPhysGrabObject = null; return; }
        if (magnetTargetPhysGrabObject == null)
        {
            float best = 5f;
            foreach (var o in Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
            {
                if (o == null || o.gameObject == gameObject || o.GetComponent<ItemAttributes>() != null) continue;
                float d = Vector3.Distance(o.transform.position, transform.position);
                if (d < best) { best = d; magnetTargetPhysGrabObject = o; }
            }
        }
        magnetActive = magnetTargetPhysGrabObject != null;
        if (magnetActive) transform.position = magnetTargetPhysGrabObject.transform.position + Vector3.up * 0.8f;
    }
}

public class ItemDroneIndestructible : MonoBehaviour
{
    public ItemDrone itemDrone;
    public void Start() { itemDrone = GetComponent<ItemDrone>(); }
    void Update()
    {
        if (itemDrone != null && itemDrone.magnetActive && itemDrone.magnetTargetPhysGrabObject != null) itemDrone.magnetTargetPhysGrabObject.OverrideIndestructible(0.5f);
    }
}

public class ItemReviveItem : MonoBehaviour
{
    public bool hasTarget;
    public PlayerAvatar playerTarget;
    public PhotonView photonView;
    public float reviveTimer;
    void Awake() { photonView = GetComponent<PhotonView>(); }

    public void UpdatePlayerTargetRPC(int _playerViewID)
    {
        playerTarget = null;
        foreach (var p in SemiFunc.PlayerGetList()) if (p != null && p.photonView != null && p.photonView.ViewID == _playerViewID) playerTarget = p;
        hasTarget = playerTarget != null;
    }

    // Held near a dead player's head, it brings him back after a moment.
    void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (!hasTarget)
        {
            foreach (var p in SemiFunc.PlayerGetList())
            {
                if (p == null || !p.isDisabled || p.playerDeathHead == null) continue;
                if (Vector3.Distance(p.playerDeathHead.transform.position, transform.position) > 2f) continue;
                if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("UpdatePlayerTargetRPC", RpcTarget.All, p.photonView.ViewID);
                else UpdatePlayerTargetRPC(p.photonView.ViewID);
                reviveTimer = 1f;
                break;
            }
            return;
        }
        if (!playerTarget.isDisabled) { hasTarget = false; playerTarget = null; return; }
        reviveTimer -= Time.deltaTime;
        if (reviveTimer > 0f) return;
        playerTarget.Revive(false);
        hasTarget = false;
        playerTarget = null;
    }

    void FixedUpdate()
    {
        if (hasTarget) transform.position = Vector3.Lerp(transform.position, playerTarget.playerDeathHead.physGrabObject.transform.position + Vector3.up * 0.5f, 0.1f);
    }
}

// A box that takes valuables up to a size and a total value, then closes.
public class ItemValuableBox : MonoBehaviour
{
    public enum State { Idle, Full, Closed }
    public State currentState = State.Idle;
    public float valueLimit = 5000f;
    public ValuableVolume.Type typeLimit = ValuableVolume.Type.Medium;
    public float CurrentValue;
    public List<ValuableObject> inside = new List<ValuableObject>();

    public void Start() { StateSet(State.Idle); }

    public void StateSet(State _state) { currentState = _state; }

    void Update()
    {
        if (Time.frameCount % 15 != 0) return;
        inside.Clear();
        CurrentValue = 0f;
        foreach (var v in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
        {
            if (v == null || (int)v.volumeType > (int)typeLimit || Vector3.Distance(v.transform.position, transform.position) > 0.8f) continue;
            inside.Add(v);
            CurrentValue += v.dollarValueCurrent;
        }
        if (currentState == State.Idle && CurrentValue >= valueLimit) StateSet(State.Full);
    }
}

public class ItemVehicle : MonoBehaviour
{
    public PlayerAvatar driver;
    public static readonly List<ItemVehicle> All = new List<ItemVehicle>();
    public void Awake() { if (!All.Contains(this)) All.Add(this); }
    void OnDestroy() { All.Remove(this); }
    public static ItemVehicle GetVehicleForPlayer(PlayerAvatar _player)
    {
        if (_player == null) return null;
        foreach (var v in All) if (v != null && v.driver == _player) return v;
        return null;
    }
    // A player who holds it drives it.
    void Update()
    {
        var body = GetComponent<PhysGrabObject>();
        driver = body != null && body.playerGrabbing.Count > 0 && body.playerGrabbing[0] != null ? body.playerGrabbing[0].playerAvatar : null;
    }
}

// A small health pack: used, it heals its holder and is gone.
public class ItemHealthPack : MonoBehaviour
{
    public int heal = 25;
    public bool used;
    void Update()
    {
        if (used || !ItemUse.Pressed(this)) return;
        var body = GetComponent<PhysGrabObject>();
        var holder = body != null && body.playerGrabbing.Count > 0 ? body.playerGrabbing[0].playerAvatar : null;
        if (holder == null || holder.playerHealth == null) return;
        used = true;
        holder.playerHealth.HealOther(heal, true);
        body.DestroyPhysGrabObject();
    }
}
