// Stand-in for the game's PhysGrabObjectImpactDetector: hard knocks cost a valuable part of its value, at nothing it breaks.
using Photon.Pun;
using UnityEngine;

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public ValuableObject valuableObject;
    public PhotonView photonView;
    public bool isValuable;
    public bool isIndestructible;
    public bool destroyDisable;
    public bool particleDisable;
    public bool isHinge;
    public bool isBrokenHinge;
    public bool isCart;
    public bool inCart;
    public PhysGrabCart currentCart;
    public float indestructibleSpawnTimer = 3f;
    public float impactDisabledTimer;
    public float fragility = 1f;
    public int breakCount;
    Vector3 lastVelocity;
    int touchStep;

    void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        valuableObject = GetComponent<ValuableObject>();
        photonView = GetComponent<PhotonView>();
        isValuable = valuableObject != null;
        isCart = GetComponent<PhysGrabCart>() != null;
    }

    public void ImpactDisable(float time) => impactDisabledTimer = Mathf.Max(impactDisabledTimer, time);

    // The knock's effect, shown on every machine.
    public void ImpactEffectRPC(Vector3 _position, PhotonMessageInfo _info = default)
    {
        if (AssetManager.instance != null) AssetManager.instance.PhysImpactEffect(_position);
    }

    bool Shielded => isIndestructible || indestructibleSpawnTimer > 0f || impactDisabledTimer > 0f || inCart
        || (physGrabObject != null && physGrabObject.overrideIndestructibleTimer > 0f);

    // A knock of the given speed: light, medium or heavy.
    public void Impact(float force, Vector3 contactPoint)
    {
        if (Shielded || force < 4.5f * fragility) return;
        int level = force >= 10f * fragility ? 3 : force >= 7f * fragility ? 2 : 1;
        float lost = level == 3 ? 0.3f : level == 2 ? 0.15f : 0.05f;
        if (EnemyDirector.instance != null) EnemyDirector.instance.SetInvestigate(transform.position, 5f * level);
        // A thrown thing that lands on a monster hurts it.
        var struck = ItemUse.NearestEnemy(transform.position, 1.2f);
        if (struck != null && struck.Enemy.Health != null && physGrabObject != null)
            struck.Enemy.Health.HurtByObject(level * 10, physGrabObject.lastPlayerGrabbing, struck.Enemy.transform.position - transform.position);
        Break(lost, contactPoint, level, true);
    }

    // Loses the share of the original value; at no value left the thing breaks.
    public void Break(float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || (isIndestructible && _loseValue)) return;
        breakCount++;
        if (!_loseValue || !isValuable || valuableObject == null)
        {
            var health = GetComponent<NotValuableObject>();
            if (health != null && _loseValue) { health.healthCurrent -= breakLevel * 10; if (health.healthCurrent <= 0) DestroyObject(); }
            return;
        }
        float value = Mathf.Max(0f, valuableObject.dollarValueCurrent - valuableObject.dollarValueOriginal * valueLost);
        if (valuableObject.photonView != null) valuableObject.photonView.RPC("DollarValueSetRPC", RpcTarget.All, value);
        else valuableObject.DollarValueSetRPC(value);
        if (value < valuableObject.dollarValueOriginal * 0.01f || value < 1f) DestroyObject();
    }

    public void DestroyObject()
    {
        if (destroyDisable) return;
        if (valuableObject != null && RoundDirector.instance != null) RoundDirector.instance.dollarHaulList.Remove(gameObject);
        // A soul orb that breaks may go off.
        var soul = GetComponent<EnemyValuable>();
        if (soul != null && soul.hasExplosion)
        {
            var blast = new GameObject("Explosion");
            blast.transform.position = transform.position;
            blast.AddComponent<ParticlePrefabExplosion>();
        }
        if (physGrabObject != null) physGrabObject.DestroyPhysGrabObject();
        else Destroy(gameObject);
    }

    // Touching another thing: a hard touch counts as a knock.
    public void OnCollisionStay(Collision collision)
    {
        if (collision != null && collision.relativeVelocity.magnitude > 4.5f) Impact(collision.relativeVelocity.magnitude, transform.position);
    }

    // The engine sends no contact messages: things whose boxes touch this one are looked up here.
    void Touches()
    {
        var mine = GetComponent<Collider>();
        if (mine == null || !mine.enabled) return;
        var box = mine.bounds;
        box.Expand(0.05f);
        Vector3 myVelocity = physGrabObject != null && physGrabObject.rb != null ? physGrabObject.rb.linearVelocity : Vector3.zero;
        foreach (var other in Object.FindObjectsByType<PhysGrabObjectImpactDetector>(FindObjectsSortMode.None))
        {
            if (other == this || other == null || (other.transform.position - transform.position).sqrMagnitude > 9f) continue;
            var theirs = other.GetComponent<Collider>();
            if (theirs == null || !theirs.enabled || !box.Intersects(theirs.bounds)) continue;
            var rb = theirs.attachedRigidbody;
            OnCollisionStay(new Collision(theirs, myVelocity - (rb != null ? rb.linearVelocity : Vector3.zero)));
        }
    }

    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (indestructibleSpawnTimer > 0f) indestructibleSpawnTimer -= dt;
        if (impactDisabledTimer > 0f) impactDisabledTimer -= dt;
        if (++touchStep % 10 == 0) Touches();
        // A sudden stop of a falling or thrown thing counts as a knock.
        var rb = physGrabObject != null ? physGrabObject.rb : null;
        if (rb == null) return;
        Vector3 now = rb.linearVelocity;
        float change = (lastVelocity - now).magnitude;
        lastVelocity = now;
        if (change > 4.5f) Impact(change, transform.position);
    }
}
