// Stand-in for the Unity engine: rendering, lights, particles, cameras and the animator.
// Renderers, meshes, materials, lights, sprites, fonts, canvases, render settings and animators
// hold the values the game gives them, since nothing is drawn here. The exceptions carry real
// behaviour the game relies on: Renderer.material makes a per-renderer copy, Material knows its
// properties, ParticleSystem tracks whether it is playing and alive, Camera.main finds the main
// camera, and render settings belong to the active scene.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        // The shared material. After the first `material` read it is this renderer's own copy,
        // which is what Unity's sharedMaterial returns from then on too.
        private Material _sharedMaterial;

        // Whether _sharedMaterial is already this renderer's own copy. Not copied by Instantiate:
        // a clone shares the material until it asks for its own.
        [NonSerialized] private bool _ownsMaterial;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _sharedMaterial;
            set
            {
                _sharedMaterial = value;
                _ownsMaterial = false;
            }
        }

        /// <summary>This renderer's own material: the shared one is copied on first access.</summary>
        public Material material
        {
            get
            {
                if (_ownsMaterial && _sharedMaterial != null) return _sharedMaterial;
                // With nothing assigned the renderer still gets a material of its own, as the
                // URP default material would be copied.
                Material copy = _sharedMaterial != null
                    ? new Material(_sharedMaterial)
                    : new Material(Shader.Find(Shader.DefaultLit)) { name = "Default-Material" };
                copy.name = copy.name + " (Instance)";
                _sharedMaterial = copy;
                _ownsMaterial = true;
                return copy;
            }
            set
            {
                // An assigned material becomes this renderer's own; it is not copied again.
                _sharedMaterial = value;
                _ownsMaterial = value != null;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        // Unity's new line runs one unit along +Z.
        private Vector3[] _positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;

        public int positionCount
        {
            get => _positions.Length;
            set
            {
                // Points kept across a resize keep their values; new ones start at the origin.
                int count = Mathf.Max(0, value);
                if (count != _positions.Length) Array.Resize(ref _positions, count);
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }
            _positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= _positions.Length)
            {
                Debug.LogError("LineRenderer.GetPosition index out of bounds!");
                return Vector3.zero;
            }
            return _positions[index];
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        public float minVertexDistance { get; set; } = 0.1f;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Keeps the geometry it is given, checked as Unity checks it.</summary>
    public sealed class Mesh : Object
    {
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Vector3> _normals = new List<Vector3>();
        private readonly List<List<Vector2>> _uvs = new List<List<Vector2>>();
        private readonly List<int> _triangles = new List<int>();
        internal Vector3 boundsMin, boundsMax;

        public Mesh()
        {
            name = "";
        }

        public Vector3[] vertices => _vertices.ToArray();
        public Vector3[] normals => _normals.ToArray();
        public int[] triangles => _triangles.ToArray();

        public void SetVertices(List<Vector3> inVertices)
        {
            _vertices.Clear();
            _vertices.AddRange(inVertices);
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            if (inNormals.Count != 0 && inNormals.Count != _vertices.Count)
            {
                Debug.LogError("Mesh.normals is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            _normals.Clear();
            _normals.AddRange(inNormals);
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel < 0 || channel > 7)
            {
                Debug.LogError("Mesh.SetUVs: the UV channel must be between 0 and 7.");
                return;
            }
            if (uvs.Count != 0 && uvs.Count != _vertices.Count)
            {
                Debug.LogError("Mesh.uv is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            while (_uvs.Count <= channel) _uvs.Add(new List<Vector2>());
            _uvs[channel].Clear();
            _uvs[channel].AddRange(uvs);
        }

        /// <summary>A mesh here has the one submesh the game fills.</summary>
        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (submesh != 0)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (triangles.Count % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }
            foreach (int i in triangles)
            {
                if (i < 0 || i >= _vertices.Count)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
            }
            _triangles.Clear();
            _triangles.AddRange(triangles);
        }

        public void RecalculateBounds()
        {
            if (_vertices.Count == 0)
            {
                boundsMin = boundsMax = Vector3.zero;
                return;
            }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
            }
            boundsMin = min;
            boundsMax = max;
        }
    }

    /// <summary>
    /// A shader is only a name here. Find returns one object per name (any name is found), and
    /// the name decides which properties its materials have.
    /// </summary>
    public sealed class Shader : Object
    {
        internal const string DefaultLit = "Universal Render Pipeline/Lit";

        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        // The colour properties each known shader declares, with their defaults.
        private static readonly Dictionary<string, Dictionary<string, Color>> Declared =
            new Dictionary<string, Dictionary<string, Color>>
            {
                [DefaultLit] = new Dictionary<string, Color>
                {
                    ["_BaseColor"] = Color.white,
                    ["_EmissionColor"] = Color.black,
                },
                ["Universal Render Pipeline/Unlit"] = new Dictionary<string, Color>
                {
                    ["_BaseColor"] = Color.white,
                },
                ["Skybox/Procedural"] = new Dictionary<string, Color>
                {
                    ["_SkyTint"] = new Color(0.5f, 0.5f, 0.5f, 1f),
                    ["_GroundColor"] = new Color(0.369f, 0.349f, 0.341f, 1f),
                },
            };

        private static readonly Dictionary<string, Color> None = new Dictionary<string, Color>();

        private Shader(string name)
        {
            this.name = name;
        }

        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!Loaded.TryGetValue(name, out var shader)) Loaded[name] = shader = new Shader(name);
            return shader;
        }

        internal Dictionary<string, Color> properties => Declared.TryGetValue(name, out var p) ? p : None;
    }

    public class Material : Object
    {
        private Shader _shader;
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            _shader = shader ?? throw new ArgumentNullException(nameof(shader));
            name = "";
        }

        /// <summary>A copy of <paramref name="source"/>: shader, name, colours and keywords.</summary>
        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            _shader = source._shader;
            name = source.name;
            foreach (var pair in source._colors) _colors[pair.Key] = pair.Value;
            _keywords.UnionWith(source._keywords);
        }

        public Shader shader
        {
            get => _shader;
            set
            {
                if (value != null) _shader = value;
            }
        }

        /// <summary>The main colour: _BaseColor on the URP shaders, _Color otherwise.</summary>
        public Color color
        {
            get => GetColor(MainColor);
            set => SetColor(MainColor, value);
        }

        private string MainColor => _shader.properties.ContainsKey("_BaseColor") ? "_BaseColor" : "_Color";

        /// <summary>True for properties the shader declares and for those set on (or copied into) this material.</summary>
        public bool HasProperty(string name) => _colors.ContainsKey(name) || _shader.properties.ContainsKey(name);

        public void SetColor(string name, Color value) => _colors[name] = value;

        public Color GetColor(string name)
        {
            if (_colors.TryGetValue(name, out var c)) return c;
            return _shader.properties.TryGetValue(name, out c) ? c : default;
        }

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public enum LightType { Spot, Directional, Point }

    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float intensity { get; set; } = 1f;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    /// <summary>
    /// Tracks whether the system is emitting and whether particles are alive, on the scaled clock.
    /// Particles are emitted for the whole emission window and each lives for the start lifetime;
    /// a non-looping system emits for its duration. Nothing is simulated between calls: the state
    /// is worked out from time stamps whenever it is asked for.
    ///
    /// Play on awake: Unity plays such a system when its object becomes active. The stand-in has
    /// no activation hook for non-script components, so a system plays when it is attached to an
    /// active object (AddComponent, Instantiate) or, failing that, at the first call that finds it
    /// active without having seen it active before. A call that finds it inactive stops and clears
    /// it, as deactivation does in Unity, so it plays on awake again once it is seen active.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        // Settings, copied by Instantiate. Unity's new systems loop; the duration and lifetime
        // default to 1 s here so short effects need no setup.
        internal bool looping = true;
        internal float duration = 1f;
        internal float startLifetime = 1f;
        internal bool playOnAwake = true;

        // Runtime state on Time.time, never copied into a clone.
        [NonSerialized] private bool _seenActive;
        [NonSerialized] private bool _played;
        [NonSerialized] private bool _stopped;
        [NonSerialized] private float _playedAt;
        [NonSerialized] private float _stoppedAt;
        [NonSerialized] private float _clearedAt = float.NegativeInfinity;
        // When particles left over from earlier plays die.
        [NonSerialized] private float _residualUntil = float.NegativeInfinity;

        public MainModule main => new MainModule(this);

        public bool isPlaying => Sync() && IsPlayingNow();

        public void Play(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (!ps.Sync()) continue;
                // Play on a playing system carries on, as in Unity.
                if (ps.Emitting(Time.time)) continue;
                ps.Begin(Time.time);
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (!ps.Sync()) continue;
                float now = Time.time;
                if (ps.Emitting(now))
                {
                    ps._stopped = true;
                    ps._stoppedAt = now;
                }
                else if (ps._played)
                {
                    // A finished non-looping system stops where it ended.
                    ps._stoppedAt = Mathf.Min(now, ps.EmissionEnd());
                    ps._stopped = true;
                }
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.ClearNow(now);
            }
        }

        public void Clear(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (ps.Sync()) ps.ClearNow(Time.time);
            }
        }

        /// <summary>True while the system emits or any of its particles lives.</summary>
        public bool IsAlive(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (ps.Sync() && (ps.Emitting(Time.time) || Time.time < ps.ParticlesUntil())) return true;
            }
            return false;
        }

        internal override void OnAttached() => Sync();

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            // This system comes first even while inactive, so the call notes its deactivation.
            var list = new List<ParticleSystem> { this };
            if (!withChildren) return list;
            foreach (var ps in GetComponentsInChildren<ParticleSystem>())
            {
                if (ps != this) list.Add(ps);
            }
            return list;
        }

        /// <summary>Notes activation and deactivation since the last call; false while inactive.</summary>
        private bool Sync()
        {
            bool active = Object.IsAlive(this) && go != null && go.activeInHierarchy;
            if (!active)
            {
                if (_seenActive)
                {
                    // Deactivation stops the system and removes its particles.
                    _seenActive = false;
                    _played = false;
                    _stopped = false;
                    _residualUntil = float.NegativeInfinity;
                }
                return false;
            }
            if (!_seenActive)
            {
                _seenActive = true;
                if (playOnAwake) Begin(Time.time);
            }
            return true;
        }

        private void Begin(float now)
        {
            _residualUntil = ParticlesUntil();
            _played = true;
            _stopped = false;
            _playedAt = now;
        }

        private void ClearNow(float now)
        {
            _clearedAt = now;
            _residualUntil = float.NegativeInfinity;
        }

        private float EmissionEnd()
        {
            if (!_played) return float.NegativeInfinity;
            float natural = looping ? float.PositiveInfinity : _playedAt + duration;
            return _stopped ? Mathf.Min(_stoppedAt, natural) : natural;
        }

        private bool Emitting(float now) => _played && now >= _playedAt && now < EmissionEnd();

        /// <summary>When the last particle dies: those born after the last clear live for the start lifetime.</summary>
        private float ParticlesUntil()
        {
            float until = _residualUntil;
            if (_played)
            {
                float from = Mathf.Max(_playedAt, _clearedAt);
                float end = EmissionEnd();
                if (end > from) until = Mathf.Max(until, end + startLifetime);
            }
            return until;
        }

        private bool IsPlayingNow()
        {
            // An explicit Stop ends playing at once; a non-looping system that ran its course
            // plays on while its particles live.
            if (!_played || _stopped) return false;
            float now = Time.time;
            return Emitting(now) || now < ParticlesUntil();
        }

        /// <summary>The main module: a view that reads and writes its system, as Unity's module structs do.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool loop
            {
                get => _system.looping;
                set => _system.looping = value;
            }

            public float duration
            {
                get => _system.duration;
                set => _system.duration = Mathf.Max(0.05f, value);
            }

            public MinMaxCurve startLifetime
            {
                get => new MinMaxCurve(_system.startLifetime);
                set => _system.startLifetime = Mathf.Max(0f, value.constant);
            }

            public bool playOnAwake
            {
                get => _system.playOnAwake;
                set => _system.playOnAwake = value;
            }
        }

        /// <summary>Only the constant form: a float converts to it, as in Unity.</summary>
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                this.constant = constant;
            }

            public float constant { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
    }

    public sealed class Texture2D : Object
    {
        private static Texture2D _white;

        internal readonly int width, height;

        // Resources.GetBuiltinResource makes its objects through a parameterless constructor.
        private Texture2D() : this(4, 4)
        {
        }

        internal Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D whiteTexture => _white ?? (_white = new Texture2D(4, 4) { name = "UnityWhite" });
    }

    public sealed class Sprite : Object
    {
        internal Texture2D texture;
        internal Rect rect;
        internal Vector2 pivot;

        private Sprite()
        {
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (texture is null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect, pivot = pivot, name = "" };
        }
    }

    public sealed class Font : Object
    {
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }

        // A canvas lays out RectTransforms, so its object gets one, as in Unity.
        internal override void OnAttached() => RectTransforms.Ensure(go);
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    /// <summary>Fog, ambient light and skybox: each scene has its own, and these read and write the active scene's.</summary>
    public static class RenderSettings
    {
        private sealed class Settings
        {
            // A new Unity scene's lighting defaults.
            public bool fog;
            public Color fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            public float fogDensity = 0.01f;
            public Color ambientSkyColor = new Color(0.212f, 0.227f, 0.259f, 1f);
            public Color ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f, 1f);
            public Color ambientGroundColor = new Color(0.047f, 0.043f, 0.035f, 1f);
            public Material skybox = DefaultSkybox;
        }

        private static readonly ConditionalWeakTable<SceneData, Settings> PerScene = new ConditionalWeakTable<SceneData, Settings>();
        private static readonly Settings NoScene = new Settings();
        private static Material _defaultSkybox;

        // New scenes use the built-in procedural sky, shared until a scene swaps in its own.
        private static Material DefaultSkybox =>
            _defaultSkybox ?? (_defaultSkybox = new Material(Shader.Find("Skybox/Procedural")) { name = "Default-Skybox" });

        private static Settings Current
        {
            get
            {
                var scene = SceneManager.activeData;
                return scene == null ? NoScene : PerScene.GetValue(scene, _ => new Settings());
            }
        }

        public static bool fog
        {
            get => Current.fog;
            set => Current.fog = value;
        }

        public static Color fogColor
        {
            get => Current.fogColor;
            set => Current.fogColor = value;
        }

        public static float fogDensity
        {
            get => Current.fogDensity;
            set => Current.fogDensity = value;
        }

        public static Color ambientSkyColor
        {
            get => Current.ambientSkyColor;
            set => Current.ambientSkyColor = value;
        }

        public static Color ambientEquatorColor
        {
            get => Current.ambientEquatorColor;
            set => Current.ambientEquatorColor = value;
        }

        public static Color ambientGroundColor
        {
            get => Current.ambientGroundColor;
            set => Current.ambientGroundColor = value;
        }

        public static Material skybox
        {
            get => Current.skybox;
            set => Current.skybox = value;
        }
    }

    public sealed class Camera : Behaviour
    {
        // Every camera component that exists, in the order they were made; kept so Camera.main,
        // which scripts read every frame, need not walk the whole scene.
        private static readonly List<Camera> All = new List<Camera>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        /// <summary>The first enabled camera on an active object tagged MainCamera, else the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (var cam in All)
                {
                    if (!Object.IsAlive(cam) || !cam.isActiveAndEnabled) continue;
                    if (cam.gameObject.tag == "MainCamera") return cam;
                    if (first == null) first = cam;
                }
                return first;
            }
        }

        internal override void OnAttached() => All.Add(this);

        internal override void OnDetached() => All.Remove(this);
    }

    public class RuntimeAnimatorController : Object
    {
    }

    /// <summary>
    /// Holds parameter values while it has a controller; with none, the setters do nothing, as
    /// Unity's do. No state machine runs, so nothing poses the rig from here.
    /// </summary>
    public class Animator : Behaviour
    {
        [NonSerialized] private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        [NonSerialized] private readonly Dictionary<int, int> _integers = new Dictionary<int, int>();
        [NonSerialized] private readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        private bool HasController => runtimeAnimatorController != null;

        /// <summary>A stable 32-bit FNV-1a hash of the name, the same in every run.</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name ?? "")
                {
                    hash = (hash ^ c) * 16777619;
                }
                return (int)hash;
            }
        }

        public void SetFloat(int id, float value)
        {
            if (HasController) _floats[id] = value;
        }

        /// <summary>Moves the value toward <paramref name="value"/>, closing the gap over about <paramref name="dampTime"/>.</summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            if (!HasController) return;
            if (dampTime <= 0f || !_floats.TryGetValue(id, out float current))
            {
                _floats[id] = value;
                return;
            }
            _floats[id] = current + (value - current) * (1f - Mathf.Exp(-deltaTime / dampTime));
        }

        public void SetBool(int id, bool value)
        {
            if (HasController) _bools[id] = value;
        }

        public void SetInteger(int id, int value)
        {
            if (HasController) _integers[id] = value;
        }

        /// <summary>A trigger is a bool that stays set until a transition would consume it; none runs here.</summary>
        public void SetTrigger(int id)
        {
            if (HasController) _bools[id] = true;
        }
    }

    /// <summary>Gives a GameObject a RectTransform in place of its Transform, as UI components require.</summary>
    internal static class RectTransforms
    {
        public static void Ensure(GameObject go)
        {
            if (go == null || go.transform is RectTransform) return;
            Transform old = go.transform;
            go.MakeRect();
            Transform rect = go.transform;
            // MakeRect swaps the component; the hierarchy links must follow it.
            if (old.parentTf != null)
            {
                rect.parentTf = old.parentTf;
                int i = old.parentTf.children.IndexOf(old);
                if (i >= 0) old.parentTf.children[i] = rect;
                old.parentTf = null;
            }
            foreach (var child in old.children)
            {
                child.parentTf = rect;
                rect.children.Add(child);
            }
            old.children.Clear();
            old.destroyed = true;
        }
    }
}
