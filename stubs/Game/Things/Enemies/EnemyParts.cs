// Stand-in for the game's shared monster parts: stun state, vision, on-screen check, player distance, trigger attack, rigidbody.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class EnemyStateStunned : MonoBehaviour
{
    public Enemy enemy;
    public float stunTimer;
    void Awake() { enemy = GetComponent<Enemy>(); }
    public void Set(float time)
    {
        stunTimer = Mathf.Max(stunTimer, time);
        if (enemy != null) enemy.SetState(EnemyState.Stunned, stunTimer);
    }
    void Update() { if (stunTimer > 0f) stunTimer -= Time.deltaTime; }
}

public class EnemyVision : MonoBehaviour
{
    public Enemy enemy;
    public Dictionary<int, bool> VisionTriggered = new Dictionary<int, bool>();
    public void Awake() { enemy = GetComponent<Enemy>(); }
    public void PlayerAdded(int photonID) { VisionTriggered[photonID] = false; }
    // A player came into sight: the body starts its chase unless the director was told not to see him.
    public void VisionTrigger(int playerID, PlayerAvatar player, bool culled, bool playerNear)
    {
        if (player == null || enemy == null) return;
        var director = EnemyDirector.instance;
        if (director != null && director.debugNoVision.Contains(SemiFunc.PlayerGetSteamID(player))) return;
        VisionTriggered[playerID] = true;
        enemy.SetChaseTarget(player);
    }
}

public class EnemyOnScreen : MonoBehaviour
{
    public Dictionary<int, bool> OnScreenPlayer = new Dictionary<int, bool>();
    public void Awake() { }
    public void PlayerAdded(int photonID) { OnScreenPlayer[photonID] = false; }
    // On screen when the player is near enough and looking its way.
    public bool GetOnScreen(PlayerAvatar _playerAvatar)
    {
        if (_playerAvatar == null) return false;
        Vector3 to = transform.position - _playerAvatar.transform.position;
        return to.magnitude < 20f && Vector3.Dot(_playerAvatar.transform.forward, to.normalized) > 0.3f;
    }
    void Update()
    {
        if (Time.frameCount % 10 != 0) return;
        foreach (var p in SemiFunc.PlayerGetList())
            if (p != null && p.photonView != null) OnScreenPlayer[p.photonView.ViewID] = GetOnScreen(p);
    }
}

public class EnemyPlayerDistance : MonoBehaviour
{
    public float PlayerDistanceClosest = 999f;
    public PlayerAvatar PlayerClosest;
    void OnEnable() { StartCoroutine(Logic()); }
    // Every few frames the nearest player and his distance are noted.
    public IEnumerator Logic()
    {
        while (true)
        {
            PlayerClosest = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(999f, transform.position);
            PlayerDistanceClosest = PlayerClosest != null ? Vector3.Distance(PlayerClosest.transform.position, transform.position) : 999f;
            yield return new WaitForSeconds(0.2f);
        }
    }
}

public class EnemyTriggerAttack : MonoBehaviour
{
    public Enemy enemy;
    public bool Attack;
    public Collider trigger;
    void Awake() { enemy = GetComponentInParent<Enemy>(); trigger = GetComponent<Collider>(); }
    public void OnTriggerStay(Collider other)
    {
        var touch = other != null ? other.GetComponent<PlayerTrigger>() : null;
        var player = touch != null ? touch.PlayerAvatar : null;
        if (player == null || player.isDisabled || enemy == null) return;
        Attack = true;
        enemy.SetChaseTarget(player);
    }
    // The engine sends no trigger messages: players' triggers inside this one are looked up here.
    void Update()
    {
        Attack = false;
        if (trigger == null || Time.frameCount % 10 != 0) return;
        var zone = trigger.bounds;
        foreach (var t in Object.FindObjectsByType<PlayerTrigger>(FindObjectsSortMode.None))
        {
            var c = t.GetComponent<Collider>();
            // Overlap is tested on the two colliders' axis-aligned bounding boxes once every ten
            // frames, not on their real shapes as a physics trigger test would be. Attack is
            // therefore true only for a frame in which a check found a player, since the next
            // Update clears it.
            if (c != null && zone.Intersects(c.bounds)) OnTriggerStay(c);
        }
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public PhysGrabObject physGrabObject;
    public bool grabbed;
    public PlayerAvatar onTouchPlayerAvatar;
    public PlayerAvatar onTouchPlayerGrabbedObjectAvatar;
    public PlayerAvatar onGrabbedPlayerAvatar;
    void Awake() { enemy = GetComponentInParent<Enemy>(); physGrabObject = GetComponent<PhysGrabObject>(); }
    // Lets go of whoever holds the monster.
    public void GrabRelease(bool _grabbed, float _disableTime)
    {
        grabbed = _grabbed;
        if (physGrabObject == null) return;
        foreach (var g in new List<PhysGrabber>(physGrabObject.playerGrabbing)) if (g != null) g.ReleaseObject(-1, _disableTime);
        physGrabObject.playerGrabbing.Clear();
        physGrabObject.grabbed = false;
    }

    // The monster's scripts hear of it: a player's touch, a held thing's touch, a grab.
    void Tell(string reaction)
    {
        if (enemy == null) return;
        foreach (var m in enemy.GetComponents<MonoBehaviour>())
        {
            var react = m.GetType().GetMethod(reaction, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
            if (react != null) react.Invoke(m, null);
        }
    }

    void Update()
    {
        if (enemy == null || Time.frameCount % 10 != 0) return;
        var toucher = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(1f, transform.position);
        if (toucher != null) { onTouchPlayerAvatar = toucher; Tell("OnTouchPlayer"); }
        foreach (var p in SemiFunc.PlayerGetList())
        {
            var held = p != null && p.physGrabber != null ? p.physGrabber.grabbedPhysGrabObject : null;
            if (held == null || Vector3.Distance(held.transform.position, transform.position) > 1.2f) continue;
            onTouchPlayerGrabbedObjectAvatar = p;
            Tell("OnTouchPlayerGrabbedObject");
        }
        if (physGrabObject != null && physGrabObject.playerGrabbing.Count > 0 && physGrabObject.playerGrabbing[0] != null)
        {
            grabbed = true;
            onGrabbedPlayerAvatar = physGrabObject.playerGrabbing[0].playerAvatar;
            Tell("OnGrabbed");
        }
        else grabbed = false;
    }
}
