// Stand-in for the game's smaller level pieces: museum lasers, staff shots, lighting, a slow walker's pull and the spectate camera.
using System.Collections.Generic;
using UnityEngine;

public class MuseumLaserLogic : MonoBehaviour
{
    public Transform laserBall1Transform;
    public Transform laserBall2Transform;
    public Transform laserHitPosTransform;
    public HurtCollider hurtCollider;
    void Awake() { hurtCollider = GetComponentInChildren<HurtCollider>(true); }
    void Update()
    {
        if (laserBall1Transform == null || laserBall2Transform == null) return;
        if (laserHitPosTransform != null) laserHitPosTransform.position = laserBall2Transform.position;
        if (hurtCollider != null) hurtCollider.HurtInside();
    }
}

public class SlowProjectile : MonoBehaviour
{
    public Vector3 direction = Vector3.forward;
    public float speed = 6f, life = 4f;
    void Update()
    {
        transform.position += direction * speed * Time.deltaTime;
        life -= Time.deltaTime;
        if (life <= 0f) Destroy(gameObject);
    }
}

public class EnvironmentDirector : MonoBehaviour
{
    public static EnvironmentDirector instance;
    public float ambientLight = 1f, fogEnd = 40f;
    void Awake() { instance = this; }
    public void AmbientLightLogic() { ambientLight = Mathf.MoveTowards(ambientLight, Camera.main.enabled ? 1f : 0.5f, Time.deltaTime); }
    public void FogLogic() { fogEnd = Camera.main.farClipPlane * 0.5f; }
    void Update() { AmbientLightLogic(); FogLogic(); }
}

public class SlowWalkerAttack : MonoBehaviour
{
    public List<PlayerAvatar> suckInList = new List<PlayerAvatar>();
    public Collider suckInCollider;
    // Players near the walker's strike are pulled in toward it.
    public void SuckInListPlayerUpdate()
    {
        suckInList.RemoveAll(p => p == null || p.isDisabled);
        foreach (var p in suckInList)
            p.transform.position = Vector3.MoveTowards(p.transform.position, suckInCollider.ClosestPoint(p.transform.position), Time.deltaTime);
    }
}

public class SpectateCamera : MonoBehaviour
{
    public static SpectateCamera instance;
    public PlayerAvatar player;
    public bool spectating;
    void Awake() { instance = this; }
    public void StopSpectate()
    {
        spectating = false;
        player = null;
        Destroy(gameObject);
    }
}
