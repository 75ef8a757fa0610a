// Stand-in for the game's monster kinds: each keeps its own named states and target, and acts on the body's chase.
using System.Collections.Generic;
using UnityEngine;

public class EnemyTumbler : MonsterMind
{
    public enum State { Spawn, Idle, Roam, Investigate, Notice, Tell, Attack, Lost, Leave, Stun, Despawn }
    public State currentState;
    public PlayerAvatar targetPlayer;
    public void UpdateState(State _state) { currentState = _state; Settled(_state.ToString()); }
    public void OnTouchPlayer() { React(enemy != null && enemy.Rigidbody != null ? enemy.Rigidbody.onTouchPlayerAvatar : null); }
    public void OnObjectHurt() { React(enemy != null && enemy.Health != null ? enemy.Health.onObjectHurtPlayer : null); }
    void Update() { currentState = Mirror(currentState); targetPlayer = Target(); }
}

public class EnemyDuck : MonsterMind
{
    public enum State { Spawn, Idle, Roam, Investigate, Notice, GoToPlayer, AttackStart, Attack, Leave, Stun, Despawn }
    public State currentState;
    public PlayerAvatar playerTarget;
    public void UpdateState(State _state) { currentState = _state; Settled(_state.ToString()); }
    // Hurt while close to a player, the duck turns on him.
    public void OnHurt() { if (playerTarget != null && enemy != null) enemy.SetChaseTarget(playerTarget); }
    public void OnGrabbed() { if (enemy != null && enemy.Rigidbody != null) { playerTarget = enemy.Rigidbody.onGrabbedPlayerAvatar; OnHurt(); } }
    public void OnTouchPlayerGrabbedObject() { if (enemy != null && enemy.Rigidbody != null) playerTarget = enemy.Rigidbody.onTouchPlayerGrabbedObjectAvatar; }
    public void OnObjectHurt() { if (enemy != null && enemy.Health != null) { playerTarget = enemy.Health.onObjectHurtPlayer; OnHurt(); } }
    void Update() { currentState = Mirror(currentState); if (Target() != null) playerTarget = Target(); }
}

public class EnemyElsa : MonsterMind
{
    public enum State { Spawn, Idle, Roam, Investigate, Notice, FollowStart, Follow, FollowBark, FollowEnd, Bark, Sleep, Wake, Pet, Sit, FollowSmall, Transform, BigIdle, BigRoam, AngryStart, Angry, AngryChase, AngryAttack, AngryBite, AngryEnd, Stun, Leave, Despawn }
    public State currentState;
    public PlayerAvatar playerTarget;
    public float angryTimer;
    public void UpdateState(State _state) { currentState = _state; Settled(_state.ToString().StartsWith("Angry") || _state.ToString().StartsWith("Follow") ? "Attack" : "Idle"); }
    public void OnGrabbed() { if (enemy != null && enemy.Rigidbody != null) angryTimer = 0f; }
    void Update()
    {
        playerTarget = Target();
        if (playerTarget != null) angryTimer += Time.deltaTime; else angryTimer = 0f;
        currentState = playerTarget == null ? Mirror(currentState) : angryTimer > 5f ? State.AngryChase : State.Follow;
    }
}

public class EnemyShadow : MonsterMind
{
    public enum State { Spawn, Idle, Roam, Notice, Stalk, Follow, Clap, Attack, Leave, Stun, Despawn }
    public State currentState;
    public PlayerAvatar playerTarget;
    public PlayerAvatar actualPlayerTarget;
    public bool annoyed;
    public void UpdateState(State _state) { currentState = _state; Settled(_state.ToString()); }
    public void OnTouchPlayer() { if (enemy != null && enemy.Rigidbody != null) GetAnnoyed(enemy.Rigidbody.onTouchPlayerAvatar); }
    public void GetAnnoyed(PlayerAvatar _player) { annoyed = true; actualPlayerTarget = _player; if (enemy != null) enemy.SetChaseTarget(_player); }
    void Update()
    {
        currentState = Mirror(currentState);
        playerTarget = Target();
        if (playerTarget != null && actualPlayerTarget != playerTarget) GetAnnoyed(playerTarget);
        if (playerTarget == null) annoyed = false;
    }
}

public class EnemyThinMan : MonsterMind
{
    public enum State { Spawn, Idle, Roam, Notice, Attack, Leave, Stun, Despawn }
    public State currentState;
    public PlayerAvatar playerTarget;
    public void UpdateState(State _state) { currentState = _state; Settled(_state.ToString()); }
    public EnemyOnScreen onScreen;
    public void SetTarget(PlayerAvatar _player) { playerTarget = _player; }
    // It hurts the player who keeps looking at it.
    void Update()
    {
        currentState = Mirror(currentState);
        var t = Target();
        if (t != playerTarget) SetTarget(t);
        if (onScreen == null) onScreen = GetComponent<EnemyOnScreen>();
        if (playerTarget != null && onScreen != null && Time.frameCount % 120 == 0 && onScreen.GetOnScreen(playerTarget)) Strike(playerTarget);
    }
}

public class EnemyHeartHugger : MonsterMind
{
    public enum State { Spawn, Idle, Roam, Notice, Attack, Leave, Stun, Despawn }
    public State currentState;
    public PlayerAvatar playerTarget;
    public void UpdateState(State _state) { currentState = _state; Settled(_state.ToString()); }
    // A player standing in its gas is hurt.
    public void PlayerInGas(PlayerAvatar _player) { Strike(_player); }
    void Update()
    {
        currentState = Mirror(currentState);
        playerTarget = Target();
        if (currentState == State.Attack && Near(playerTarget, 2f) && Time.frameCount % 60 == 0) PlayerInGas(playerTarget);
    }
}

public class EnemySnatcher : MonsterMind
{
    public enum State { Spawn, Idle, Roam, Notice, Attack, Leave, Stun, Despawn }
    public State currentState;
    public PlayerAvatar playerTarget;
    public void UpdateState(State _state) { currentState = _state; Settled(_state.ToString()); }
    public void FrontPunchHitApply(PlayerAvatar _player) { Strike(_player); }
    public void BackKickHitApply(PlayerAvatar _player) { Strike(_player); }
    public void DeathZapPlayerApply(PlayerAvatar _player) { Strike(_player); }
    void Update()
    {
        currentState = Mirror(currentState);
        playerTarget = Target();
        if (currentState != State.Attack || !Near(playerTarget, 1.5f) || Time.frameCount % 90 != 0) return;
        bool behind = Vector3.Dot(transform.forward, playerTarget.transform.position - transform.position) < 0f;
        if (playerTarget.playerHealth != null && playerTarget.playerHealth.health <= 10) DeathZapPlayerApply(playerTarget);
        else if (behind) BackKickHitApply(playerTarget);
        else FrontPunchHitApply(playerTarget);
    }
}

public class EnemyTricycle : MonsterMind
{
    public enum State { Spawn, Idle, Roam, Notice, Attack, Leave, Stun, Despawn }
    public State currentState;
    public PlayerAvatar playerTarget;
    public bool isBlockedByPlayer;
    public PlayerAvatar isBlockedByPlayerAvatar;
    public void UpdateState(State _state) { currentState = _state; Settled(_state.ToString()); }
    // A player standing right in front blocks the way.
    public bool IsPlayerBlockingNavmeshPath()
    {
        isBlockedByPlayerAvatar = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(1.5f, transform.position);
        isBlockedByPlayer = isBlockedByPlayerAvatar != null;
        return isBlockedByPlayer;
    }
    void Update()
    {
        currentState = Mirror(currentState);
        playerTarget = Target();
        if (IsPlayerBlockingNavmeshPath() && enemy != null) enemy.SetChaseTarget(isBlockedByPlayerAvatar);
    }
}

public class EnemyHunter : MonsterMind
{
    public enum State { Spawn, Idle, Roam, Investigate, Notice, Aim, Shoot, Leave, Stun, Despawn }
    public State currentState;
    public PlayerAvatar playerTarget;
    public bool investigatePointHasTransform;
    public Transform investigatePointTransform;
    public Vector3 investigatePoint;
    public void UpdateState(State _state) { currentState = _state; Settled(_state.ToString()); }
    // Where to look: the target's body when there is one.
    public void OnObjectHurt() { React(enemy != null && enemy.Health != null ? enemy.Health.onObjectHurtPlayer : null); }
    public void InvestigateTransformGet()
    {
        investigatePointHasTransform = playerTarget != null;
        investigatePointTransform = playerTarget != null ? playerTarget.transform : null;
        if (investigatePointTransform != null) investigatePoint = investigatePointTransform.position;
    }
    void Update()
    {
        currentState = Mirror(currentState);
        playerTarget = Target();
        if (currentState == State.Investigate || playerTarget != null) InvestigateTransformGet();
        if (playerTarget != null && Near(playerTarget, 15f) && Time.frameCount % 120 == 0) { currentState = State.Shoot; Strike(playerTarget); }
    }
}

public class EnemyFloater : MonsterMind
{
    public enum State { Spawn, Idle, Roam, Investigate, Notice, ChargeAttack, Attack, Leave, Stun, Despawn }
    public State currentState;
    public PlayerAvatar targetPlayer;
    public FloaterAttackLogic attack;
    public void UpdateState(State _state) { currentState = _state; Settled(_state.ToString()); }
    // Its attack lifts the players near it, then lets them drop.
    void Update()
    {
        currentState = Mirror(currentState);
        targetPlayer = Target();
        if (attack == null) attack = GetComponentInChildren<FloaterAttackLogic>(true);
        if (attack == null) return;
        if (currentState == State.Attack && Near(targetPlayer, 3f) && attack.state == FloaterAttackLogic.FloaterAttackState.Start)
        {
            attack.capturedPlayerAvatars.Add(targetPlayer);
            attack.StateSet(FloaterAttackLogic.FloaterAttackState.Levitate);
        }
        else if (attack.state == FloaterAttackLogic.FloaterAttackState.Levitate && (targetPlayer == null || Time.frameCount % 120 == 0))
        {
            foreach (var p in attack.capturedPlayerAvatars) Strike(p);
            attack.StateSet(FloaterAttackLogic.FloaterAttackState.End);
        }
        else if (attack.state == FloaterAttackLogic.FloaterAttackState.End && targetPlayer == null) attack.StateSet(FloaterAttackLogic.FloaterAttackState.Start);
    }
}

public class EnemyBombThrower : MonsterMind
{
    public enum State { Spawn, Idle, Roam, Notice, Throw, Leave, Stun, Despawn }
    public State currentState;
    public PlayerAvatar playerTarget;
    public void UpdateState(State _state) { currentState = _state; Settled(_state.ToString()); }
    void Update() { currentState = Mirror(currentState); playerTarget = Target(); }
}

public class EnemyBombThrowerHead : MonoBehaviour
{
    public EnemyBombThrower controller;
    public PlayerAvatar playerTarget;
    void Awake() { controller = GetComponentInParent<EnemyBombThrower>(); }
    void Update() { if (controller != null) playerTarget = controller.playerTarget; }
}

public class EnemyValuableThrower : MonsterMind
{
    public enum State { Spawn, Idle, Roam, Investigate, Notice, GetValuable, PickUp, Throw, Leave, Stun, Despawn }
    public State currentState;
    public PlayerAvatar playerTarget;
    public ValuableObject valuableTarget;
    public void UpdateState(State _state) { currentState = _state; Settled(_state.ToString()); }
    public void PlayerLookAt() { if (playerTarget != null) transform.LookAt(playerTarget.transform.position); }
    // Looks for the nearest valuable to throw.
    public void StateGetValuable()
    {
        float best = 8f;
        valuableTarget = null;
        foreach (var v in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
        {
            float d = Vector3.Distance(v.transform.position, transform.position);
            if (d < best) { best = d; valuableTarget = v; }
        }
    }
    void Update()
    {
        currentState = Mirror(currentState);
        playerTarget = Target();
        if (playerTarget != null) { PlayerLookAt(); if (valuableTarget == null) StateGetValuable(); }
    }
}

public class EnemyBang : MonsterMind
{
    public enum State { Spawn, Idle, Roam, Notice, Attack, Fuse, Explode, Leave, Stun, Despawn }
    public State currentState;
    public PlayerAvatar playerTarget;
    public int directorIndex = -1;
    public float fuseTimer;
    public void UpdateState(State _state) { currentState = _state; Settled(_state.ToString()); }
    void Start() { if (EnemyBangDirector.instance != null) EnemyBangDirector.instance.SetupSingle(this); }
    // Beside its target it lights its fuse, and two seconds later it goes off.
    void Update()
    {
        playerTarget = Target();
        if (fuseTimer > 0f)
        {
            currentState = State.Fuse;
            fuseTimer -= Time.deltaTime;
            if (fuseTimer > 0f || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            currentState = State.Explode;
            var blast = new GameObject("Explosion");
            blast.transform.position = transform.position;
            blast.AddComponent<ParticlePrefabExplosion>();
            if (enemy != null && enemy.Health != null) enemy.Health.Hurt(enemy.Health.healthCurrent, Vector3.up);
            return;
        }
        currentState = Mirror(currentState);
        if (currentState == State.Attack && Near(playerTarget, 2f)) fuseTimer = 2f;
    }
    void OnDisable() { fuseTimer = 0f; }
}

public class EnemyBangDirector : MonoBehaviour
{
    public static EnemyBangDirector instance;
    public List<EnemyBang> units = new List<EnemyBang>();
    public List<Vector3> destinations = new List<Vector3>();
    public bool setup;
    void Awake() { instance = this; }
    public void SetupSingle(EnemyBang _unit)
    {
        if (_unit == null || units.Contains(_unit)) return;
        _unit.directorIndex = units.Count;
        units.Add(_unit);
        destinations.Add(_unit.transform.position);
        setup = true;
    }
}

public class EnemyGnome : MonsterMind
{
    public enum State { Spawn, Idle, Roam, Notice, Attack, Leave, Stun, Despawn }
    public State currentState;
    public PlayerAvatar playerTarget;
    public int directorIndex = -1;
    public void UpdateState(State _state) { currentState = _state; Settled(_state.ToString()); }
    void Start() { if (EnemyGnomeDirector.instance != null) EnemyGnomeDirector.instance.SetupSingle(this); }
    void Update() { currentState = Mirror(currentState); playerTarget = Target(); }
}

public class EnemyGnomeDirector : MonoBehaviour
{
    public static EnemyGnomeDirector instance;
    public List<EnemyGnome> gnomes = new List<EnemyGnome>();
    public List<Vector3> destinations = new List<Vector3>();
    public bool setup;
    void Awake() { instance = this; }
    public void SetupSingle(EnemyGnome _gnome)
    {
        if (_gnome == null || gnomes.Contains(_gnome)) return;
        _gnome.directorIndex = gnomes.Count;
        gnomes.Add(_gnome);
        destinations.Add(_gnome.transform.position);
        setup = true;
    }
}

public class EnemySlowMouth : MonsterMind
{
    public enum State { Spawn, Idle, Roam, Notice, Attack, Attached, Leave, Stun, Despawn }
    public State currentState;
    public PlayerAvatar playerTarget;
    public EnemySlowMouthAttached attached;
    public void UpdateState(State _state) { currentState = _state; Settled(_state.ToString()); }
    // Close to its target, the mouth latches onto his head.
    void Update()
    {
        currentState = Mirror(currentState);
        playerTarget = Target();
        if (attached != null || currentState != State.Attack || !Near(playerTarget, 1.5f)) return;
        var go = new GameObject("Slow Mouth Attached");
        attached = go.AddComponent<EnemySlowMouthAttached>();
        attached.enemySlowMouth = this;
        currentState = State.Attached;
    }
    void OnDisable() { if (attached != null) Destroy(attached.gameObject); attached = null; }
}

public class EnemySlowMouthAttached : MonoBehaviour
{
    public EnemySlowMouth enemySlowMouth;
    public PlayerAvatar playerTarget;
    // Sits on a player's head while its mouth lives; the mouth is asked for every frame.
    void Update()
    {
        playerTarget = enemySlowMouth.playerTarget;
        if (playerTarget != null) transform.position = playerTarget.transform.position + Vector3.up * 1.8f;
    }
}

public class EnemyBirthdayBoy : MonsterMind
{
    public enum State { Spawn, Idle, Roam, PlaceBalloon, Notice, Attack, Leave, Stun, Despawn }
    public State currentState;
    public PlayerAvatar playerTarget;
    public Dictionary<Vector3, GameObject> balloons = new Dictionary<Vector3, GameObject>();
    public void UpdateState(State _state) { currentState = _state; Settled(_state.ToString()); }
    public void SpawnBalloonRPC(Vector3 _key, Vector3 _position, Vector3 _scale, float _speed)
    {
        if (balloons.ContainsKey(_key)) return;
        var go = new GameObject("Birthday Balloon");
        go.transform.position = _position;
        go.transform.localScale = _scale;
        var b = go.AddComponent<BirthdayBoyBalloon>();
        b.moveTransform = go.transform;
        b.randomSpeed = _speed;
        balloons[_key] = go;
    }
    public void RemoveBalloon(Vector3 _key, bool _faded)
    {
        if (!balloons.TryGetValue(_key, out var go)) return;
        balloons.Remove(_key);
        if (go != null) Destroy(go);
    }
    // A popped balloon makes the boy angry at whoever popped it.
    public void CheckForPoppedBalloons()
    {
        foreach (var pair in new List<KeyValuePair<Vector3, GameObject>>(balloons))
        {
            var b = pair.Value != null ? pair.Value.GetComponentInChildren<BirthdayBoyBalloon>() : null;
            if (b == null || !b.popped) continue;
            if (b.popper != null && enemy != null) enemy.SetChaseTarget(b.popper);
            RemoveBalloon(pair.Key, false);
        }
    }
    void Update()
    {
        currentState = Mirror(currentState);
        playerTarget = Target();
        if (SemiFunc.IsMasterClientOrSingleplayer() && currentState == State.Roam && balloons.Count < 3 && Time.frameCount % 300 == 0)
        {
            Vector3 at = transform.position + Vector3.up;
            SpawnBalloonRPC(at, at, Vector3.one, Random.Range(0.5f, 1.5f));
        }
        CheckForPoppedBalloons();
    }
}

public class BirthdayBoyBalloon : MonoBehaviour
{
    public bool popped;
    public PlayerAvatar popper;
    public Transform moveTransform;
    public float randomSpeed = 1f;
    public void Pop(PlayerAvatar _player) { popped = true; popper = _player; }
    // A player walking into a balloon pops it.
    void Update()
    {
        if (popped) return;
        var p = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(0.8f, transform.position);
        if (p != null) Pop(p);
    }
}

public class FloaterAttackLogic : MonoBehaviour
{
    public enum FloaterAttackState { Start, Levitate, Stop, Smash, End, Destroy }
    public FloaterAttackState state;
    public EnemyFloater controller;
    public List<PlayerAvatar> capturedPlayerAvatars = new List<PlayerAvatar>();
    public void OnEnable() { controller = GetComponentInParent<EnemyFloater>(); state = FloaterAttackState.Start; }
    public void StateSet(FloaterAttackState _state)
    {
        state = _state;
        if (_state == FloaterAttackState.End || _state == FloaterAttackState.Destroy) capturedPlayerAvatars.Clear();
    }
}

public class EnemyFloaterHalloweenState : MonoBehaviour
{
    // The extra data a floater prefab is spawned with: whether it wears its costume.
    public static object[] SpawnData(PrefabRef _prefab)
    {
        if (_prefab == null || _prefab.PrefabName == null || !_prefab.PrefabName.Contains("Floater")) return null;
        return new object[] { System.DateTime.Now.Month == 10 };
    }
}
