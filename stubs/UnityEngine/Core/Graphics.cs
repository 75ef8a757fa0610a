// Stand-in for the Unity engine: textures (keeping pixels), materials, shaders, renderers, lights, cameras, particles.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's rendering types with no drawing. Textures keep a color per pixel and
    /// materials keep named properties in a dictionary. Renderers copy their materials on first
    /// access to materials, and cameras project points with a pinhole model. Particle systems only
    /// estimate a particle count from timestamps.
    /// </summary>
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightType { Spot, Directional, Point, Area }

    public class Texture : Object
    {
        internal int _w, _h;
        public virtual int width { get => _w; set => _w = value; }
        public virtual int height { get => _h; set => _h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        Color[] _px;
        public TextureFormat format { get; }
        public int mipmapCount { get; }
        public bool isReadable { get; private set; } = true;
        public int ApplyCount { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            _w = Math.Max(1, width); _h = Math.Max(1, height);
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(_w, _h), 2)) : 1;
            _px = new Color[_w * _h];
            for (int i = 0; i < _px.Length; i++) _px[i] = new Color(1, 1, 1, 1);
        }
        public override int width { get => _w; set { } }
        public override int height { get => _h; set { } }
        static Texture2D _white, _black;
        static Texture2D Filled(Color c) { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false); for (int i = 0; i < 16; i++) t._px[i] = c; return t; }

        void Readable() { if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable."); }
        public void SetPixel(int x, int y, Color color) { Readable(); if (x >= 0 && y >= 0 && x < _w && y < _h) _px[y * _w + x] = color; }
        public void SetPixels(Color[] colors) { Readable(); if (colors.Length < _px.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than array"); Array.Copy(colors, _px, _px.Length); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            Readable();
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors) { Readable(); if (colors.Length < _px.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than array"); for (int i = 0; i < _px.Length; i++) _px[i] = colors[i]; }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Nothing is uploaded to a GPU here; the call only counts itself and can drop readability,
        /// and updateMipmaps is unused.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { ApplyCount++; if (makeNoLongerReadable) isReadable = false; }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// The depth argument is dropped, so depth stays 0 until set, unlike Unity, which keeps the
        /// value passed in.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { _w = width; _h = height; }
        public int depth { get; set; }
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly List<string> IdNames = new List<string>();
        /// <summary>
        /// Unity returns null for a shader it cannot find; here any non-empty name makes and caches
        /// a shader with that name.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!Known.TryGetValue(name, out Shader s) || !s) Known[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) { id = IdNames.Count + 1; Ids[name] = id; IdNames.Add(name); }
            return id;
        }
        internal static string IdToName(int id) => id >= 1 && id <= IdNames.Count ? IdNames[id - 1] : "#" + id;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        /// <summary>
        /// Only _Color (white) and _MainTex (empty) are created, whatever the shader, while a Unity
        /// material takes its property set from the shader.
        /// </summary>
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; _props["_Color"] = Color.white; _props["_MainTex"] = null; }
        public Material(Material source) { shader = source.shader; name = source.name; CopyPropertiesFromMaterial(source); }
        public void CopyPropertiesFromMaterial(Material m) { foreach (var kv in m._props) _props[kv.Key] = kv.Value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => _props.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.IdToName(nameID));
        public Color GetColor(string name) => _props.TryGetValue(name, out object v) && v is Color c ? c : Color.clear;
        public Color GetColor(int nameID) => GetColor(Shader.IdToName(nameID));
        public void SetColor(string name, Color value) => _props[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdToName(nameID), value);
        public float GetFloat(string name) => _props.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.IdToName(nameID));
        public void SetFloat(string name, float value) => _props[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdToName(nameID), value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public Texture GetTexture(string name) => _props.TryGetValue(name, out object v) ? v as Texture : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.IdToName(nameID));
        public void SetTexture(string name, Texture value) => _props[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IdToName(nameID), value);
        public string[] GetTexturePropertyNames()
        {
            var l = new List<string>();
            foreach (var kv in _props) if (kv.Value is Texture || (kv.Value == null && kv.Key.EndsWith("Tex"))) l.Add(kv.Key);
            return l.ToArray();
        }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        public Vector3[] vertices { get; set; } = new Vector3[0];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh ??= new Mesh(); set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        Material[] _shared = new Material[0];
        Material[] _own;
        Bounds? _local;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool isVisible => enabled && !forceRenderingOff && _go != null && _go.activeInHierarchy;
        public Bounds localBounds
        {
            get => _local ?? GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.one);
            set => _local = value;
        }
        // World-space box around the local bounds.
        public Bounds bounds { get => Colliders.WorldBox(transform, localBounds); set => _local = new Bounds(transform.InverseTransformPoint(value.center), value.size); }
        public Material sharedMaterial { get => _shared.Length > 0 ? _shared[0] : null; set { if (_shared.Length == 0) _shared = new Material[1]; _shared[0] = value; _own = null; } }
        public Material[] sharedMaterials { get => (Material[])_shared.Clone(); set { _shared = value == null ? new Material[0] : (Material[])value.Clone(); _own = null; } }
        public Material material { get => materials.Length > 0 ? materials[0] : null; set => sharedMaterial = value; }
        public Material[] materials
        {
            get
            {
                if (_own == null)
                {
                    _own = Array.ConvertAll(_shared, m => m == null ? null : new Material(m) { name = m.name + " (Instance)" });
                    _shared = (Material[])_own.Clone();
                }
                return (Material[])_own.Clone();
            }
            set => sharedMaterials = value;
        }
    }
    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] _pts = new Vector3[0];
        public int positionCount { get => _pts.Length; set => Array.Resize(ref _pts, Math.Max(0, value)); }
        public Vector3 GetPosition(int index) => _pts[index];
        public Color startColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
    }

    public class Light : Behaviour
    {
        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public class Camera : Behaviour
    {
        static readonly List<Camera> All = new List<Camera>();
        internal override void Attached() => All.Add(this);
        internal override void Detached() => All.Remove(this);
        public float fieldOfView { get; set; } = 60f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;
        // The first enabled camera tagged MainCamera.
        public static Camera main { get { foreach (Camera c in All) if (!c._dead && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c; return null; } }
        /// <summary>
        /// Same as main here, whereas Unity's Camera.current is the camera now rendering and null
        /// outside rendering.
        /// </summary>
        public static Camera current => main;
        public static Camera[] allCameras => All.FindAll(c => !c._dead && c.isActiveAndEnabled).ToArray();

        // Plain pinhole projection from the camera transform: x, y in pixels (origin bottom-left), z = depth.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float half = pixelHeight * 0.5f;
            if (orthographic) return new Vector3(pixelWidth * 0.5f + p.x / orthographicSize * half, half + p.y / orthographicSize * half, p.z);
            float f = half / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            float z = Math.Abs(p.z) < 1e-6f ? 1e-6f : p.z;
            return new Vector3(pixelWidth * 0.5f + p.x / z * f, half + p.y / z * f, p.z);
        }
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public int length => keys.Length;
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        public static AnimationCurve Constant(float t0, float t1, float v) => Linear(t0, v, t1, v);
        bool _smooth;
        // Straight lines between keys (smooth steps for EaseInOut), clamped at the ends.
        public float Evaluate(float time)
        {
            // The keys' tangents are never read here, while Unity shapes each segment with them.
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                {
                    float t = Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time);
                    return _smooth ? Mathf.SmoothStep(keys[i - 1].value, keys[i].value, t) : Mathf.Lerp(keys[i - 1].value, keys[i].value, t);
                }
            return keys[keys.Length - 1].value;
        }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float t)
        {
            Color c = Color.white; float a = 1f;
            for (int i = 0; i < colorKeys.Length; i++)
            {
                if (i == 0 && t <= colorKeys[0].time) { c = colorKeys[0].color; break; }
                if (i > 0 && t <= colorKeys[i].time) { c = Color.Lerp(colorKeys[i - 1].color, colorKeys[i].color, Mathf.InverseLerp(colorKeys[i - 1].time, colorKeys[i].time, t)); break; }
                c = colorKeys[i].color;
            }
            for (int i = 0; i < alphaKeys.Length; i++)
            {
                if (i == 0 && t <= alphaKeys[0].time) { a = alphaKeys[0].alpha; break; }
                if (i > 0 && t <= alphaKeys[i].time) { a = Mathf.Lerp(alphaKeys[i - 1].alpha, alphaKeys[i].alpha, Mathf.InverseLerp(alphaKeys[i - 1].time, alphaKeys[i].time, t)); break; }
                a = alphaKeys[i].alpha;
            }
            c.a = a;
            return c;
        }
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Circle, Edge }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public class ParticleSystemRenderer : Renderer { public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard; }

    // Plain state: particles are counted, not simulated. Modules are views that write through to the system.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        internal float _duration = 5f, _gravity, _lifetime = 5f, _speed = 5f, _size = 1f, _rate = 10f, _radius = 1f, _playAt, _stopAt = -1f;
        internal bool _loop = true, _playOnAwake = true, _emission = true, _shapeOn = true, _colorOn, _playing;
        internal int _max = 1000, _burstCount;
        internal ParticleSystemSimulationSpace _space;
        internal MinMaxGradient _startColor = new MinMaxGradient(Color.white), _overLife = new MinMaxGradient(Color.white);
        internal ParticleSystemShapeType _shape = ParticleSystemShapeType.Cone;
        internal Burst[] _bursts = new Burst[0];

        internal override void Attached() { if (_playOnAwake) Play(); }
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public bool isPlaying => _playing && (_loop || Time.time - _playAt < _duration);
        /// <summary>
        /// Estimated rather than simulated: the rate times the emitting time, capped at the
        /// lifetime, plus bursts still alive, all capped at _max. With rate 10, lifetime 5 and a
        /// looping system played 2 s ago, emitting is 2 and the count is 20; at 10 s it stays at
        /// 50.
        /// </summary>
        public int particleCount
        {
            get
            {
                if (_playAt < 0f) return 0;
                float now = Time.time, end = _stopAt >= 0f ? _stopAt : (_loop ? now : Math.Min(now, _playAt + _duration));
                float emitting = Math.Max(0f, end - _playAt);
                int fromBursts = 0;
                foreach (Burst b in _bursts) if (b.time <= emitting && now - (_playAt + b.time) < _lifetime) fromBursts += b.count;
                int fromRate = _emission ? (int)(_rate * Math.Min(emitting, _lifetime)) : 0;
                if (now - end > _lifetime) fromRate = 0;
                return Math.Min(_max, fromBursts + fromRate);
            }
        }
        public void Play() => Play(true);
        /// <summary>
        /// withChildren is unused here, while Unity also plays child systems.
        /// </summary>
        public void Play(bool withChildren) { _playing = true; _playAt = Time.time; _stopAt = -1f; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            _playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) _playAt = -1f;
            else if (_playAt >= 0f) _stopAt = Time.time;
        }
        public void Clear() { _playAt = -1f; }
        /// <summary>
        /// Unity spawns the particles at once; here the count is only recorded as a burst for
        /// particleCount.
        /// </summary>
        public void Emit(int count) { _bursts = Append(_bursts, new Burst(Time.time - Math.Max(0f, _playAt), (short)count)); if (_playAt < 0f) _playAt = Time.time; }
        static Burst[] Append(Burst[] a, Burst b) { var l = new List<Burst>(a) { b }; return l.ToArray(); }

        public struct MinMaxCurve
        {
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public MinMaxCurve(float constant) { this.constant = constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constant = max; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public struct MinMaxGradient
        {
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public MinMaxGradient(Color color) { this.color = colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { color = max; colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { this.gradient = gradient; color = colorMin = colorMax = gradient.Evaluate(0f); }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
        public struct Burst
        {
            public float time { get; set; }
            public short count { get; set; }
            public Burst(float _time, short _count) { time = _time; count = _count; }
        }
        public struct MainModule
        {
            readonly ParticleSystem _s;
            internal MainModule(ParticleSystem s) { _s = s; }
            public float duration { get => _s._duration; set => _s._duration = value; }
            public bool loop { get => _s._loop; set => _s._loop = value; }
            public bool playOnAwake { get => _s._playOnAwake; set => _s._playOnAwake = value; }
            public int maxParticles { get => _s._max; set => _s._max = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s._space; set => _s._space = value; }
            public MinMaxGradient startColor { get => _s._startColor; set => _s._startColor = value; }
            /// <summary>
            /// Only the constant is stored, so a two-constant curve keeps its max, while Unity
            /// keeps both ends and picks between them per particle.
            /// </summary>
            public MinMaxCurve startLifetime { get => _s._lifetime; set => _s._lifetime = value.constant; }
            public MinMaxCurve startSize { get => _s._size; set => _s._size = value.constant; }
            public MinMaxCurve startSpeed { get => _s._speed; set => _s._speed = value.constant; }
            public MinMaxCurve gravityModifier { get => _s._gravity; set => _s._gravity = value.constant; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._emission; set => _s._emission = value; }
            public MinMaxCurve rateOverTime { get => _s._rate; set => _s._rate = value.constant; }
            public void SetBursts(Burst[] bursts) { _s._bursts = (Burst[])bursts.Clone(); }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem _s;
            internal ShapeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._shapeOn; set => _s._shapeOn = value; }
            public float radius { get => _s._radius; set => _s._radius = value; }
            public ParticleSystemShapeType shapeType { get => _s._shape; set => _s._shape = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal ColorOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._colorOn; set => _s._colorOn = value; }
            public MinMaxGradient color { get => _s._overLife; set => _s._overLife = value; }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
