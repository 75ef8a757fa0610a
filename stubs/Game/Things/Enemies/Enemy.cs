// Stand-in for the game's Enemy: the body of a monster that roams, chases the nearest player and hurts him by touch.
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyHealth Health;
    public EnemyRigidbody Rigidbody;
    public EnemyVision Vision;
    public EnemyStateStunned StateStunned;
    public bool HasStateStunned;
    public PhotonView PhotonView;
    public Transform CenterTransform;
    public EnemyState CurrentState = EnemyState.Roaming;
    public PlayerAvatar TargetPlayerAvatar;
    public int TargetPlayerViewID;
    public float ChaseTimer;
    public float DisableChaseTimer;
    public float speed = 2.5f;
    public float sightRange = 12f;
    public Vector3 roamTarget;
    float stateTimer, touchCooldown;

    void Awake()
    {
        EnemyParent = GetComponentInParent<EnemyParent>();
        Health = GetComponent<EnemyHealth>();
        Rigidbody = GetComponentInChildren<EnemyRigidbody>(true);
        Vision = GetComponent<EnemyVision>();
        StateStunned = GetComponent<EnemyStateStunned>();
        HasStateStunned = StateStunned != null;
        PhotonView = GetComponent<PhotonView>();
        if (CenterTransform == null) CenterTransform = transform;
        roamTarget = transform.position;
    }

    // The monster moves as a whole: its root (the parent) carries the body.
    Transform Root => EnemyParent != null ? EnemyParent.transform : transform;

    // Moves the body to a spot at once (the game's teleport).
    public void EnemyTeleported(Vector3 _teleportPosition)
    {
        Root.position = _teleportPosition;
        if (Root != transform) transform.localPosition = Vector3.zero;
        roamTarget = _teleportPosition;
    }

    // Picks a level point between the distances from the players and moves there.
    public LevelPoint TeleportToPoint(float minDistance, float maxDistance)
    {
        var point = SemiFunc.LevelPointGetPlayerDistance(transform.position, minDistance, maxDistance, false)
            ?? SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, minDistance);
        if (point != null) EnemyTeleported(point.transform.position);
        return point;
    }

    public void SetChaseTarget(PlayerAvatar playerAvatar)
    {
        if (playerAvatar == null || DisableChaseTimer > 0f) return;
        TargetPlayerAvatar = playerAvatar;
        TargetPlayerViewID = playerAvatar.photonView != null ? playerAvatar.photonView.ViewID : 0;
        ChaseTimer = 5f;
        if (CurrentState != EnemyState.Chase) CurrentState = EnemyState.ChaseBegin;
    }

    public void DisableChase(float time)
    {
        DisableChaseTimer = time;
        ChaseTimer = 0f;
    }

    public void PlayerAdded(int photonID) { }

    public void SetState(EnemyState _state, float time)
    {
        CurrentState = _state;
        stateTimer = time;
    }

    void Update()
    {
        if (EnemyParent != null && !EnemyParent.Spawned) return;
        if (Health != null && Health.dead) return;
        float dt = Time.deltaTime;
        if (DisableChaseTimer > 0f) DisableChaseTimer -= dt;
        if (touchCooldown > 0f) touchCooldown -= dt;
        if (stateTimer > 0f) stateTimer -= dt;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        Ground(dt);
        switch (CurrentState)
        {
            case EnemyState.Stunned:
                if (stateTimer <= 0f) CurrentState = EnemyState.Roaming;
                return;
            case EnemyState.Despawn:
                return;
            case EnemyState.ChaseBegin:
            case EnemyState.Chase:
            case EnemyState.ChaseSlow:
                Chase(dt);
                return;
            default:
                Roam(dt);
                Look();
                return;
        }
    }

    void Look()
    {
        if (DisableChaseTimer > 0f) return;
        var seen = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(sightRange, transform.position);
        if (seen == null) return;
        if (Vision != null) Vision.VisionTrigger(seen.photonView != null ? seen.photonView.ViewID : 0, seen, false, false);
        else SetChaseTarget(seen);
    }

    void Roam(float dt)
    {
        if ((roamTarget - transform.position).sqrMagnitude < 0.25f || stateTimer <= 0f)
        {
            // Mostly nearby points; now and then one near a player, so monsters come round to the players.
            var players = SemiFunc.PlayerGetList();
            var someone = players.Count > 0 && Random.Range(0, 3) == 0 ? players[Random.Range(0, players.Count)] : null;
            var point = someone != null && !someone.isDisabled
                ? SemiFunc.LevelPointGetPlayerDistance(someone.transform.position, 0f, 10f, false)
                : SemiFunc.LevelPointGetPlayerDistance(transform.position, 0f, 20f, false);
            roamTarget = point != null ? point.transform.position : transform.position;
            stateTimer = 6f;
            if (CurrentState == EnemyState.ChaseEnd) CurrentState = EnemyState.Roaming;
        }
        Step(roamTarget, speed * 0.5f, dt);
    }

    void Chase(float dt)
    {
        var target = TargetPlayerAvatar;
        ChaseTimer -= dt;
        if (target == null || target.isDisabled || DisableChaseTimer > 0f || ChaseTimer <= 0f)
        {
            TargetPlayerAvatar = null;
            CurrentState = EnemyState.ChaseEnd;
            stateTimer = 1f;
            return;
        }
        CurrentState = EnemyState.Chase;
        if (Vector3.Distance(target.transform.position, transform.position) < sightRange) ChaseTimer = Mathf.Max(ChaseTimer, 2f);
        Step(target.transform.position, speed, dt);
        if (touchCooldown <= 0f && Vector3.Distance(target.transform.position, transform.position) < 1.2f)
        {
            touchCooldown = 1f;
            var hurt = GetComponentInChildren<HurtCollider>();
            if (hurt != null) hurt.PlayerHurt(target);
        }
    }

    // A monster walks on the floor: it settles onto the ground below it.
    void Ground(float dt)
    {
        Vector3 at = Root.position;
        // The floor below: past the bodies there (its own, other monsters', a player's).
        var hits = Physics.RaycastAll(at + Vector3.up, Vector3.down, 20f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
            .Where(h => h.rigidbody == null).OrderBy(h => h.distance).ToList();
        if (hits.Count == 0) return;
        var hit = hits[0];
        if (Mathf.Abs(hit.point.y - at.y) > 0.01f) Root.position = new Vector3(at.x, Mathf.MoveTowards(at.y, hit.point.y, 5f * dt), at.z);
    }

    void Step(Vector3 to, float pace, float dt)
    {
        Vector3 flat = to - transform.position;
        flat.y = 0f;
        if (flat.sqrMagnitude < 0.0001f) return;
        Root.position += Vector3.ClampMagnitude(flat, pace * dt);
    }
}
