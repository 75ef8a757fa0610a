// Stand-in for the Unity engine: Transform, the parent/child hierarchy with local and world placement.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Local position, rotation and scale are the only stored placement, and every world value
    /// (position, rotation, lossyScale, matrices, point transforms) is recomputed on each read by
    /// walking up the _parent chain. Setting a world value converts it back into the parent's
    /// space, so a parent must be in place before world values are assigned. Each child also has an
    /// entry in its parent's _children list; SetParent, DetachFromParent and TakeOver keep that
    /// link and that list entry in step. TakeOver moves another transform's placement, parent slot
    /// and children onto this one.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Vector3 _lp;
        internal Quaternion _lr = Quaternion.identity;
        internal Vector3 _ls = Vector3.one;
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        internal Transform() { }
        internal void TakeOver(Transform old)
        {
            _lp = old._lp; _lr = old._lr; _ls = old._ls; _parent = old._parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(old)] = this;
            _children.AddRange(old._children);
            foreach (Transform c in _children) c._parent = this;
            old._children.Clear();
            old._parent = null;
        }

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value.normalized; }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Vector3 position
        {
            get => _parent == null ? _lp : _parent.TransformPoint(_lp);
            set => _lp = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _lr : _parent.rotation * _lr;
            set => _lr = (_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix => _parent == null ? Matrix4x4.TRS(_lp, _lr, _ls) : _parent.localToWorldMatrix * Matrix4x4.TRS(_lp, _lr, _ls);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = _lp + _lr * Vector3.Scale(_ls, p);
            return _parent == null ? v : _parent.TransformPoint(v);
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            p = Quaternion.Inverse(_lr) * (p - _lp);
            return new Vector3(Div(p.x, _ls.x), Div(p.y, _ls.y), Div(p.z, _ls.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);

        public void Translate(Vector3 t) => Translate(t, Space.Self);
        public void Translate(Vector3 t, Space relativeTo) => position += relativeTo == Space.Self ? TransformDirection(t) : t;
        public void Rotate(Vector3 euler) => Rotate(euler, Space.Self);
        public void Rotate(Vector3 euler, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(euler);
            if (relativeTo == Space.Self) localRotation = _lr * q; else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => localRotation = _lr * Quaternion.AngleAxis(angle, axis);
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            if (p is not null && (p._dead || p.IsChildOf(this))) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            int scene = root._go._sceneHandle;
            if (_parent != null) _parent._children.Remove(this);
            _parent = p;
            if (p != null) p._children.Add(this);
            else _go._sceneHandle = scene;
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                _ls = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            Messages.RefreshTree(this);
        }
        internal void DetachFromParent()
        {
            if (_parent == null) return;
            _go._sceneHandle = root._go._sceneHandle;
            _parent._children.Remove(this);
            _parent = null;
        }
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t._parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }
        public int GetSiblingIndex()
        {
            if (_parent != null) return _parent._children.IndexOf(this);
            int i = 0;
            foreach (GameObject g in World.GameObjects) { if (ReferenceEquals(g, _go)) return i; if (g._tr != null && g._tr._parent == null) i++; }
            return 0;
        }
        public void SetSiblingIndex(int index)
        {
            // On a transform with no parent this stub returns without any change, unlike Unity,
            // where a root transform's sibling index reorders it among its scene's root objects.
            if (_parent == null) return;
            List<Transform> l = _parent._children;
            l.Remove(this);
            l.Insert(Math.Max(0, Math.Min(index, l.Count)), this);
        }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t._children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
    }

    public enum Space { World, Self }
}
