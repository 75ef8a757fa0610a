// Stand-in for the game's PhysGrabCart: a cart whose box holds things; it counts what touches the box and shows the sum.
using System.Collections.Generic;
using UnityEngine;

public class PhysGrabCart : MonoBehaviour
{
    public enum State { Locked, Dragged, Handled }

    public State currentState = State.Locked;
    public bool isSmallCart;
    public Transform inCart;
    public List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    public int haulCurrent;
    public PhysGrabObject physGrabObject;
    public PhysGrabObjectGrabArea physGrabObjectGrabArea;
    public Rigidbody rb;
    public List<Collider> capsuleColliders = new List<Collider>();
    public PhysicsMaterial physMaterialNormal;
    public PhysicsMaterial physMaterialSlippery;
    public ValueScreen valueScreen;
    public Vector3 actualVelocity;
    Vector3 lastPosition;
    float checkTimer;

    void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        physGrabObjectGrabArea = GetComponent<PhysGrabObjectGrabArea>();
        rb = GetComponent<Rigidbody>();
        valueScreen = GetComponentInChildren<ValueScreen>();
        if (inCart == null) { var t = transform.Find("In Cart"); if (t != null) inCart = t; }
        lastPosition = transform.position;
    }

    void OnDestroy() { itemsInCart.Clear(); }

    // Whether a point lies inside the cart's box.
    public bool Holds(Vector3 point)
    {
        if (inCart == null) return false;
        var box = inCart.GetComponent<BoxCollider>();
        if (box != null && box.enabled) return box.bounds.Contains(point);
        Vector3 local = transform.InverseTransformPoint(point);
        float w = isSmallCart ? 0.4f : 0.8f;
        return Mathf.Abs(local.x) < w && Mathf.Abs(local.z) < w * 1.5f && local.y > -0.2f && local.y < 1.6f;
    }

    void CartCheck()
    {
        foreach (var o in itemsInCart) if (o != null && o.impactDetector != null) { o.impactDetector.inCart = false; o.impactDetector.currentCart = null; }
        itemsInCart.Clear();
        int haul = 0;
        // In the cart is what touches its box: a thing with all its colliders off touches nothing.
        // A cart holds loose things: not another cart, nor a door still on its hinge.
        var box = inCart != null ? inCart.GetComponent<BoxCollider>() : null;
        var touching = box == null ? new Collider[0] : Physics.OverlapBox(inCart.TransformPoint(box.center), Vector3.Scale(box.size / 2f, inCart.lossyScale),
            inCart.rotation, Physics.AllLayers, QueryTriggerInteraction.Collide);
        foreach (var c in touching)
        {
            var o = c.GetComponentInParent<PhysGrabObject>();
            if (o == null || o == physGrabObject || o.dead || itemsInCart.Contains(o)) continue;
            var hinge = o.GetComponent<PhysGrabHinge>();
            if (o.GetComponent<PhysGrabCart>() != null || (hinge != null && !hinge.broken)) continue;
            itemsInCart.Add(o);
            if (o.impactDetector != null) { o.impactDetector.inCart = true; o.impactDetector.currentCart = this; }
            var v = o.GetComponent<ValuableObject>();
            if (v != null) haul += Mathf.RoundToInt(v.dollarValueCurrent);
        }
        haulCurrent = haul;
        if (valueScreen != null) valueScreen.UpdateValue(haulCurrent);
    }

    void Update()
    {
        float dt = Time.deltaTime;
        Vector3 moved = transform.position - lastPosition;
        if (dt > 0f) actualVelocity = moved / dt;
        lastPosition = transform.position;
        // What lies in the box rides along with the cart.
        if (moved.sqrMagnitude > 0f)
            foreach (var o in itemsInCart)
                if (o != null && !o.grabbed) { o.transform.position += moved; if (o.impactDetector != null) o.impactDetector.ImpactDisable(0.2f); }
        // So do the players standing in it.
        if (moved.sqrMagnitude > 0f)
            foreach (var p in SemiFunc.PlayerGetList())
                if (p != null && Holds(p.transform.position)) p.transform.position += moved;
        currentState = physGrabObject != null && physGrabObject.grabbed ? State.Dragged : State.Locked;
        checkTimer -= dt;
        if (checkTimer > 0f) return;
        checkTimer = 0.25f;
        CartCheck();
    }
}
