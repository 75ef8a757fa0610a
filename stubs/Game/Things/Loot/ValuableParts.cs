// Stand-in for the game's valuable helpers: spots (volumes) by size, preset lists, discovery marks, cash bags and soul orbs.
using System.Collections.Generic;
using UnityEngine;

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
    public Type VolumeType;
    public bool used;
}

public class LevelValuables : MonoBehaviour
{
    public List<PrefabRef> tiny = new List<PrefabRef>();
    public List<PrefabRef> small = new List<PrefabRef>();
    public List<PrefabRef> medium = new List<PrefabRef>();
    public List<PrefabRef> big = new List<PrefabRef>();
    public List<PrefabRef> wide = new List<PrefabRef>();
    public List<PrefabRef> tall = new List<PrefabRef>();
    public List<PrefabRef> veryTall = new List<PrefabRef>();

    public List<PrefabRef> Of(ValuableVolume.Type type) => type switch
    {
        ValuableVolume.Type.Tiny => tiny, ValuableVolume.Type.Small => small, ValuableVolume.Type.Medium => medium,
        ValuableVolume.Type.Big => big, ValuableVolume.Type.Wide => wide, ValuableVolume.Type.Tall => tall, _ => veryTall,
    };
}

public class ValuableDiscoverGraphic : MonoBehaviour
{
    public enum State { Normal, Reminder, Bad }
    public State state;
}

public class ValuableDiscoverCustom : MonoBehaviour
{
    public bool discovered;
    public List<MapCustom> customMap = new List<MapCustom>();
    void Update()
    {
        if (discovered || Time.frameCount % 20 != 0) return;
        if (SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(6f, transform.position) != null) discovered = true;
    }
}

public class MapValuable : MonoBehaviour
{
    public ValuableObject target;
    void Update() { if (target == null) Destroy(gameObject); }
}

public class MoneyValuable : MonoBehaviour { }

public class SurplusValuable : MonoBehaviour { }

// A monster's soul orb: a valuable that starts hard to break and may explode when it breaks.
public class EnemyValuable : MonoBehaviour
{
    public bool hasExplosion = true;
    public float indestructibleTimer = 5f;
    public float indestructibleLerp;
    public Color fresnelColorIndestructible = Color.cyan;
    public float fresnelPowerIndestructible = 2f;
    public Material outerMaterial;
    public MeshRenderer outerMeshRenderer;
    PhysGrabObjectImpactDetector impact;

    public void Start()
    {
        impact = GetComponent<PhysGrabObjectImpactDetector>();
        if (outerMeshRenderer == null) outerMeshRenderer = GetComponentInChildren<MeshRenderer>();
    }

    void Update()
    {
        if (indestructibleTimer <= 0f) return;
        indestructibleTimer -= Time.deltaTime;
        indestructibleLerp = Mathf.Clamp01(indestructibleLerp + Time.deltaTime);
        if (impact != null) impact.isIndestructible = indestructibleTimer > 0f;
    }
}

public class ParticlePrefabExplosion : MonoBehaviour
{
    public float radius = 3f;
    public int damage = 30;
    bool done;
    // One blast the frame after it appears: players, monsters and things near it are hurt.
    void Update()
    {
        if (done) return;
        done = true;
        if (EnemyDirector.instance != null) EnemyDirector.instance.SetInvestigate(transform.position, 15f);
        foreach (var p in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(radius, transform.position))
        {
            if (p.playerHealth != null) p.playerHealth.Hurt(damage, false, -1);
            // The blast knocks a living player over for a moment.
            if (p.tumble != null && !p.deadSet && SemiFunc.IsMasterClientOrSingleplayer()) { p.tumble.tumbleStunTimer = 1f; p.tumble.TumbleSet(true, false, true); }
        }
        if (EnemyDirector.instance != null)
            foreach (var ep in EnemyDirector.instance.enemiesSpawned)
                if (ep != null && ep.Spawned && ep.Enemy != null && ep.Enemy.Health != null && Vector3.Distance(ep.Enemy.transform.position, transform.position) < radius)
                    ep.Enemy.Health.Hurt(damage * 2, ep.Enemy.transform.position - transform.position);
        foreach (var o in Object.FindObjectsByType<PhysGrabObjectImpactDetector>(FindObjectsSortMode.None))
            if (o != null && Vector3.Distance(o.transform.position, transform.position) < radius) o.Impact(8f, transform.position);
        Destroy(gameObject, 1f);
    }
}
