// Stand-in for the Unity engine: physics. Box, sphere and capsule colliders and the
// CharacterController, layer collision filtering (IgnoreLayerCollision), the Raycast, Linecast and
// SphereCast queries, CharacterController.Move, rigid bodies (gravity, velocity, forces, contacts
// against static and kinematic colliders that bounce, slide and come to rest, OnCollisionEnter),
// and trigger enter/exit between triggers and controllers or bodies. The geometry is exact for the
// three shapes; contact response is simple (no joints, no body-vs-body contacts between two
// dynamic bodies, no contact torque).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    // Unity's numeric values, so casts from ints in game data mean the same thing.
    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2,
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1,
        Extrapolate = 2,
    }

    [Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4,
    }

    /// <summary>The nearest hit of a query; default (collider null) on a miss.</summary>
    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;

        public Collider collider => m_Collider;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    /// <summary>What OnCollisionEnter receives: the other collider and the speed of the impact.</summary>
    public class Collision
    {
        internal Collision(Collider collider, Vector3 relativeVelocity)
        {
            this.collider = collider;
            this.relativeVelocity = relativeVelocity;
            // As in Unity, the object of a body is the body's object, else the collider's.
            Rigidbody body = collider != null ? collider.attachedRigidbody : null;
            gameObject = body != null ? body.gameObject : collider?.gameObject;
        }

        public Collider collider { get; }
        public GameObject gameObject { get; }
        public Vector3 relativeVelocity { get; }
    }

    public abstract class Collider : Component
    {
        // Place in Physics' registry; runtime only, so clones register afresh.
        [NonSerialized] internal int registryIndex = -1;

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The nearest Rigidbody on this object or above it, as in Unity.</summary>
        public Rigidbody attachedRigidbody => Physics.FindBody(this);

        internal override void OnAttached() => Physics.Register(this);

        internal override void OnDetached() => Physics.Unregister(this);

        // The last world shape and the local poses of the transforms it came from (self up to
        // the root, 10 floats each). Queries reuse it while those poses are unchanged, which is far
        // cheaper than composing the chain again.
        [NonSerialized] private Shape _cached;
        [NonSerialized] private bool _cacheValid;
        [NonSerialized] private Transform[] _chain = new Transform[0];
        [NonSerialized] private float[] _chainPose = new float[0];

        /// <summary>The world shape from the transform's world pose (scale and rotation count).</summary>
        internal abstract void BuildShape(Vector3 position, Quaternion rotation, Vector3 scale, out Shape shape);

        /// <summary>Called by the shape's own setters (size, radius, centre…).</summary>
        internal void Invalidate() => _cacheValid = false;

        internal void GetShape(out Shape shape)
        {
            if (!_cacheValid || !ChainUnchanged())
            {
                Physics.WorldPose(go.tf, out var position, out var rotation, out var scale);
                BuildShape(position, rotation, scale, out _cached);
                RecordChain();
                _cacheValid = true;
            }
            shape = _cached;
        }

        private bool ChainUnchanged()
        {
            int i = 0;
            for (Transform t = go.tf; t != null; t = t.parentTf, i++)
            {
                if (i >= _chain.Length || !ReferenceEquals(_chain[i], t)) return false;
                Vector3 p = t.localPosition;
                Quaternion r = t.localRotation;
                Vector3 s = t.localScale;
                float[] f = _chainPose;
                int k = i * 10;
                if (f[k] != p.x || f[k + 1] != p.y || f[k + 2] != p.z || f[k + 3] != r.x || f[k + 4] != r.y
                    || f[k + 5] != r.z || f[k + 6] != r.w || f[k + 7] != s.x || f[k + 8] != s.y || f[k + 9] != s.z)
                {
                    return false;
                }
            }
            return i == _chain.Length;
        }

        private void RecordChain()
        {
            int depth = 0;
            for (Transform t = go.tf; t != null; t = t.parentTf) depth++;
            if (_chain.Length != depth)
            {
                _chain = new Transform[depth];
                _chainPose = new float[depth * 10];
            }
            int i = 0;
            for (Transform t = go.tf; t != null; t = t.parentTf, i++)
            {
                _chain[i] = t;
                Vector3 p = t.localPosition;
                Quaternion r = t.localRotation;
                Vector3 s = t.localScale;
                int k = i * 10;
                _chainPose[k] = p.x;
                _chainPose[k + 1] = p.y;
                _chainPose[k + 2] = p.z;
                _chainPose[k + 3] = r.x;
                _chainPose[k + 4] = r.y;
                _chainPose[k + 5] = r.z;
                _chainPose[k + 6] = r.w;
                _chainPose[k + 7] = s.x;
                _chainPose[k + 8] = s.y;
                _chainPose[k + 9] = s.z;
            }
        }
    }

    public class BoxCollider : Collider
    {
        private Vector3 _center;
        private Vector3 _size = Vector3.one;

        public Vector3 center
        {
            get => _center;
            set
            {
                _center = value;
                Invalidate();
            }
        }

        public Vector3 size
        {
            get => _size;
            set
            {
                _size = value;
                Invalidate();
            }
        }

        internal override void BuildShape(Vector3 position, Quaternion rotation, Vector3 scale, out Shape shape)
        {
            shape = default;
            shape.box = true;
            shape.c = position + rotation * Vector3.Scale(scale, center);
            shape.ax = (rotation * Vector3.right).normalized;
            shape.ay = (rotation * Vector3.up).normalized;
            shape.az = (rotation * Vector3.forward).normalized;
            Vector3 s = Vector3.Scale(scale, size);
            shape.ext = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)) * 0.5f;
            shape.p0 = shape.p1 = shape.c;
            shape.bound = shape.ext.magnitude;
        }
    }

    public class SphereCollider : Collider
    {
        private Vector3 _center;
        private float _radius = 0.5f;

        public Vector3 center
        {
            get => _center;
            set
            {
                _center = value;
                Invalidate();
            }
        }

        public float radius
        {
            get => _radius;
            set
            {
                _radius = value;
                Invalidate();
            }
        }

        internal override void BuildShape(Vector3 position, Quaternion rotation, Vector3 scale, out Shape shape)
        {
            shape = default;
            shape.c = position + rotation * Vector3.Scale(scale, center);
            shape.p0 = shape.p1 = shape.c;
            // A sphere stays a sphere: the largest scale axis sizes it, as in Unity.
            shape.r = Mathf.Abs(radius) * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            shape.bound = shape.r;
        }
    }

    public class CapsuleCollider : Collider
    {
        private Vector3 _center;
        private float _radius = 0.5f;
        private float _height = 2f;
        private int _direction = 1;

        public Vector3 center
        {
            get => _center;
            set
            {
                _center = value;
                Invalidate();
            }
        }

        public float radius
        {
            get => _radius;
            set
            {
                _radius = value;
                Invalidate();
            }
        }

        public float height
        {
            get => _height;
            set
            {
                _height = value;
                Invalidate();
            }
        }

        /// <summary>The long axis in local space: 0 = x, 1 = y, 2 = z.</summary>
        public int direction
        {
            get => _direction;
            set
            {
                _direction = value;
                Invalidate();
            }
        }

        internal override void BuildShape(Vector3 position, Quaternion rotation, Vector3 scale, out Shape shape)
        {
            Vector3 c = position + rotation * Vector3.Scale(scale, center);
            Vector3 axis;
            float axisScale, radiusScale;
            float sx = Mathf.Abs(scale.x), sy = Mathf.Abs(scale.y), sz = Mathf.Abs(scale.z);
            switch (direction)
            {
                case 0:
                    axis = Vector3.right;
                    axisScale = sx;
                    radiusScale = Mathf.Max(sy, sz);
                    break;
                case 2:
                    axis = Vector3.forward;
                    axisScale = sz;
                    radiusScale = Mathf.Max(sx, sy);
                    break;
                default:
                    axis = Vector3.up;
                    axisScale = sy;
                    radiusScale = Mathf.Max(sx, sz);
                    break;
            }
            float r = Mathf.Abs(radius) * radiusScale;
            // Shorter than its width, a capsule is a sphere of its radius.
            float half = Mathf.Max(Mathf.Abs(height) * axisScale * 0.5f - r, 0f);
            Physics.RoundShape(c, (rotation * axis).normalized, half, r, out shape);
        }
    }

    /// <summary>
    /// An upright capsule moved by Move: stopped or made to slide by solid colliders. It is also a
    /// collider, so queries and triggers see it.
    /// </summary>
    public class CharacterController : Collider
    {
        // Moves are cut into steps no longer than this share of the radius, so nothing tunnels.
        private const float StepFraction = 0.5f;
        private const int MaxSteps = 64;
        private const int ResolveIterations = 4;

        private Vector3 _center;
        private float _height = 2f;
        private float _radius = 0.5f;

        public Vector3 center
        {
            get => _center;
            set
            {
                _center = value;
                Invalidate();
            }
        }

        /// <summary>The dive crouches it at run time (height 0.8, centre y 0.4).</summary>
        public float height
        {
            get => _height;
            set
            {
                _height = value;
                Invalidate();
            }
        }

        public float radius
        {
            get => _radius;
            set
            {
                _radius = value;
                Invalidate();
            }
        }

        /// <summary>Whether the last Move ended resting on something below.</summary>
        [field: NonSerialized] public bool isGrounded { get; private set; }

        internal override void BuildShape(Vector3 position, Quaternion rotation, Vector3 scale, out Shape shape)
        {
            Vector3 c = position + rotation * Vector3.Scale(scale, center);
            float h = Mathf.Abs(height) * Mathf.Abs(scale.y);
            float r = Mathf.Abs(radius) * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            // Crouched below twice its radius, the controller shrinks to a ball that still sits on
            // the feet (the game centres the dive capsule at half its height for that).
            r = Mathf.Min(r, h * 0.5f);
            // The controller's capsule stays upright whatever the transform's rotation.
            Physics.RoundShape(c, Vector3.up, Mathf.Max(h * 0.5f - r, 0f), r, out shape);
        }

        public CollisionFlags Move(Vector3 motion)
        {
            // Disabled (or inactive), it neither moves nor collides.
            if (!enabled || go == null || !go.activeInHierarchy) return CollisionFlags.None;

            GetShape(out Shape self);
            float length = motion.magnitude;
            var candidates = Physics.GatherBlockers(this, self, motion);

            int steps = Mathf.Clamp(Mathf.CeilToInt(length / Mathf.Max(self.r * StepFraction, 0.01f)), 1, MaxSteps);
            Vector3 step = motion / steps;
            Vector3 offset = Vector3.zero;
            var flags = CollisionFlags.None;

            for (int i = 0; i < steps; i++)
            {
                offset += step;
                self.Translate(step);
                for (int iter = 0; iter < ResolveIterations; iter++)
                {
                    bool pushed = false;
                    foreach (var other in candidates)
                    {
                        Shape shape = other.shape;
                        if (!Geometry.Contact(self, shape, 0f, out Vector3 n, out float depth) || depth <= 1e-6f) continue;
                        Vector3 push;
                        if (n.y > 0.5f)
                        {
                            // Ground: lifted straight up, and the fall stops there, so standing on a
                            // slope does not creep down it and walking into one climbs it.
                            push = new Vector3(0f, depth / n.y, 0f);
                            flags |= CollisionFlags.Below;
                            if (step.y < 0f) step.y = 0f;
                        }
                        else
                        {
                            push = n * depth;
                            flags |= n.y < -0.5f ? CollisionFlags.Above : CollisionFlags.Sides;
                            // What is left of the move slides along the surface instead of into it.
                            float into = Vector3.Dot(step, n);
                            if (into < 0f) step -= n * into;
                        }
                        offset += push;
                        self.Translate(push);
                        pushed = true;
                    }
                    if (!pushed) break;
                }
            }

            if (offset != Vector3.zero) transform.position += offset;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }
    }

    public class Rigidbody : Component
    {
        [NonSerialized] internal int registryIndex = -1;
        [NonSerialized] internal Vector3 velocity;
        [NonSerialized] internal Vector3 angular;
        // Force and Acceleration modes apply over the next step, as in Unity.
        [NonSerialized] internal Vector3 pendingAcceleration;
        // Colliders touched last step, for OnCollisionEnter on first contact only.
        [NonSerialized] internal HashSet<Collider> touching = new HashSet<Collider>();
        [NonSerialized] internal HashSet<Collider> touchingNext = new HashSet<Collider>();
        // Snapshot entries of this body's colliders during a step.
        [NonSerialized] internal List<int> entries = new List<int>();

        private float _mass = 1f;

        public float mass
        {
            get => _mass;
            set => _mass = Mathf.Max(value, 1e-7f);
        }

        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }

        /// <summary>False: its colliders take part in nothing (contacts, triggers, queries).</summary>
        [field: NonSerialized] public bool detectCollisions { get; set; } = true;

        /// <summary>Only held: nothing here renders between steps.</summary>
        public RigidbodyInterpolation interpolation { get; set; }

        public Vector3 linearVelocity
        {
            get => velocity;
            set => velocity = value;
        }

        /// <summary>Radians per second about the world axes; it turns the transform while dynamic.</summary>
        public Vector3 angularVelocity
        {
            get => angular;
            set => angular = value;
        }

        /// <summary>The centre of its first collider, else its position.</summary>
        public Vector3 worldCenterOfMass
        {
            get
            {
                Collider first = Physics.FirstCollider(this, go);
                if (first == null) return transform.position;
                first.GetShape(out Shape shape);
                return shape.c;
            }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force:
                    pendingAcceleration += force / _mass;
                    break;
                case ForceMode.Acceleration:
                    pendingAcceleration += force;
                    break;
                case ForceMode.Impulse:
                    velocity += force / _mass;
                    break;
                case ForceMode.VelocityChange:
                    velocity += force;
                    break;
            }
        }

        internal override void OnAttached() => Physics.Register(this);

        internal override void OnDetached() => Physics.Unregister(this);
    }

    /// <summary>A collider's world shape: an oriented box, or a segment with a radius (sphere, capsule).</summary>
    internal struct Shape
    {
        public bool box;
        public Vector3 c;
        public Vector3 ax, ay, az;
        public Vector3 ext;
        public Vector3 p0, p1;
        public float r;
        public float bound;

        public void Translate(Vector3 d)
        {
            c += d;
            p0 += d;
            p1 += d;
        }
    }

    public static class Physics
    {
        private static readonly Vector3 DefaultGravity = new Vector3(0f, -9.81f, 0f);

        // Unity's default for QueryTriggerInteraction.UseGlobal (Physics.queriesHitTriggers).
        private const bool QueriesHitTriggers = true;

        // Unity's DefaultRaycastLayers: every layer but Ignore Raycast (2).
        private const int DefaultRaycastLayers = ~(1 << 2);

        // Contact response for bodies.
        private const float Restitution = 0.2f;
        private const float BounceThreshold = 2f;
        private const float Friction = 0.6f;
        private const float AngularDrag = 0.05f;
        // Unity's default Rigidbody.maxAngularVelocity, in radians per second.
        private const float MaxAngularSpeed = 7f;
        private const float ContactAngularDamping = 0.8f;
        private const float SleepSpeed = 0.05f;
        private const float ContactMargin = 0.01f;
        private const int MaxBodySubsteps = 16;
        private const int BodyIterations = 3;

        // Bit b of IgnoreMask[a] set: layers a and b do not meet.
        private static readonly uint[] IgnoreMask = new uint[32];

        private static readonly List<Collider> Colliders = new List<Collider>();
        private static readonly List<Rigidbody> Bodies = new List<Rigidbody>();

        // Trigger pairs overlapping after the last step, ordered by instance id.
        private static HashSet<(Collider, Collider)> _pairs = new HashSet<(Collider, Collider)>();
        private static HashSet<(Collider, Collider)> _pairsNext = new HashSet<(Collider, Collider)>();

        // Per-step snapshot of every collider that takes part in anything.
        private static readonly List<Entry> Snapshot = new List<Entry>();
        private static readonly List<int> Solids = new List<int>();
        private static readonly List<int> Actors = new List<int>();
        private static readonly List<int> Triggers = new List<int>();

        internal struct Entry
        {
            public Collider col;
            public Rigidbody body;
            public Shape shape;
            public int layer;
            // A non-kinematic body owns it.
            public bool dynamic;
            // Able to fire triggers: a controller, or any body's collider.
            public bool actor;
        }

        public static Vector3 gravity { get; set; } = DefaultGravity;

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if ((uint)layer1 > 31 || (uint)layer2 > 31) return;
            if (ignore)
            {
                IgnoreMask[layer1] |= 1u << layer2;
                IgnoreMask[layer2] |= 1u << layer1;
            }
            else
            {
                IgnoreMask[layer1] &= ~(1u << layer2);
                IgnoreMask[layer2] &= ~(1u << layer1);
            }
        }

        // ---------------------------------------------------------------- queries

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo,
            int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Cast(start, 0f, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, Mathf.Max(radius, 0f), direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>
        /// A ray (radius 0) or a swept sphere against every live collider: the nearest hit wins.
        /// The sphere cast is a ray against the shapes grown by its radius. A cast that starts
        /// inside a collider does not hit that collider.
        /// </summary>
        private static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit,
            float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            float len = direction.magnitude;
            if (len < 1e-9f || !(maxDistance >= 0f)) return false;
            Vector3 dir = direction / len;
            bool hitTriggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && QueriesHitTriggers);

            float best = maxDistance;
            bool found = false;
            for (int i = 0; i < Colliders.Count; i++)
            {
                var col = Colliders[i];
                // Cheapest tests first: flags, layer, trigger; the hierarchy walks come last.
                if (col.destroyed || !col.enabled) continue;
                var go = col.go;
                if (go == null || go.destroyed) continue;
                if ((layerMask & (1 << go.layer)) == 0) continue;
                if (col.isTrigger && !hitTriggers) continue;

                col.GetShape(out Shape s);
                // Reject by the bounding sphere against the ray's span so far (plain floats: this
                // runs for every collider).
                float reach = s.bound + radius;
                float ox = s.c.x - origin.x, oy = s.c.y - origin.y, oz = s.c.z - origin.z;
                float along = ox * dir.x + oy * dir.y + oz * dir.z;
                if (along < 0f) along = 0f;
                else if (along > best) along = best;
                ox -= dir.x * along;
                oy -= dir.y * along;
                oz -= dir.z * along;
                if (ox * ox + oy * oy + oz * oz > reach * reach) continue;
                if (!go.activeInHierarchy || !BodyDetects(col)) continue;

                if (Geometry.RayShape(origin, dir, best, s, radius, out float t, out Vector3 n))
                {
                    best = t;
                    found = true;
                    hit.m_Collider = col;
                    hit.m_Distance = t;
                    hit.m_Normal = n;
                    hit.m_Point = origin + dir * t - n * radius;
                }
            }
            return found;
        }

        // ---------------------------------------------------------------- registry

        internal static void Register(Collider c)
        {
            if (c.registryIndex >= 0) return;
            c.registryIndex = Colliders.Count;
            Colliders.Add(c);
        }

        internal static void Unregister(Collider c)
        {
            int i = c.registryIndex;
            if (i < 0 || i >= Colliders.Count || !ReferenceEquals(Colliders[i], c)) return;
            int last = Colliders.Count - 1;
            Colliders[i] = Colliders[last];
            Colliders[i].registryIndex = i;
            Colliders.RemoveAt(last);
            c.registryIndex = -1;
        }

        internal static void Register(Rigidbody b)
        {
            if (b.registryIndex >= 0) return;
            b.registryIndex = Bodies.Count;
            Bodies.Add(b);
        }

        internal static void Unregister(Rigidbody b)
        {
            int i = b.registryIndex;
            if (i < 0 || i >= Bodies.Count || !ReferenceEquals(Bodies[i], b)) return;
            int last = Bodies.Count - 1;
            Bodies[i] = Bodies[last];
            Bodies[i].registryIndex = i;
            Bodies.RemoveAt(last);
            b.registryIndex = -1;
        }

        /// <summary>Back to a fresh engine: no ignored layer pairs, no trigger pairs, default gravity.</summary>
        internal static void ResetState()
        {
            Array.Clear(IgnoreMask, 0, IgnoreMask.Length);
            _pairs.Clear();
            _pairsNext.Clear();
            Snapshot.Clear();
            gravity = DefaultGravity;
            for (int i = Colliders.Count - 1; i >= 0; i--)
            {
                if (Colliders[i].destroyed) Unregister(Colliders[i]);
            }
            for (int i = Bodies.Count - 1; i >= 0; i--)
            {
                if (Bodies[i].destroyed) Unregister(Bodies[i]);
                else Bodies[i].touching.Clear();
            }
        }

        // ---------------------------------------------------------------- helpers

        /// <summary>World pose in one walk up the parents (Transform's getters would walk it per level).</summary>
        internal static void WorldPose(Transform t, out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            Transform parent = t.parentTf;
            if (parent == null)
            {
                position = t.localPosition;
                rotation = t.localRotation;
                scale = t.localScale;
                return;
            }
            WorldPose(parent, out var pp, out var pr, out var ps);
            position = pp + pr * Vector3.Scale(ps, t.localPosition);
            rotation = pr * t.localRotation;
            scale = Vector3.Scale(ps, t.localScale);
        }

        internal static void RoundShape(Vector3 c, Vector3 axis, float half, float r, out Shape shape)
        {
            shape = default;
            shape.c = c;
            shape.p0 = c - axis * half;
            shape.p1 = c + axis * half;
            shape.r = r;
            shape.bound = half + r;
        }

        internal static Rigidbody FindBody(Collider c)
        {
            if (c.go == null) return null;
            for (Transform t = c.go.tf; t != null; t = t.parentTf)
            {
                var comps = t.go.components;
                for (int i = 0; i < comps.Count; i++)
                {
                    if (comps[i] is Rigidbody rb && !rb.destroyed) return rb;
                }
            }
            return null;
        }

        /// <summary>The first live collider of a body: its own object first, then children without a body.</summary>
        internal static Collider FirstCollider(Rigidbody body, GameObject go)
        {
            foreach (var c in go.components)
            {
                if (c is Collider col && !col.destroyed) return col;
            }
            foreach (var child in go.tf.children)
            {
                if (child.go.GetComponent<Rigidbody>() != null) continue;
                var found = FirstCollider(body, child.go);
                if (found != null) return found;
            }
            return null;
        }

        private static bool LiveCollider(Collider col) =>
            !col.destroyed && col.enabled && col.go != null && !col.go.destroyed && col.go.activeInHierarchy;

        private static bool BodyDetects(Collider col)
        {
            var body = FindBody(col);
            return body == null || body.detectCollisions;
        }

        private static bool LayersMeet(int a, int b) => (IgnoreMask[a] & (1u << b)) == 0;

        private static bool IsSelfOrBelow(Transform t, Transform root)
        {
            for (; t != null; t = t.parentTf)
            {
                if (t == root) return true;
            }
            return false;
        }

        internal struct Blocker
        {
            public Collider col;
            public Shape shape;
        }

        private static readonly List<Blocker> BlockerList = new List<Blocker>();

        /// <summary>Solid colliders near a controller's sweep that can stop it.</summary>
        internal static List<Blocker> GatherBlockers(CharacterController cc, Shape self, Vector3 motion)
        {
            BlockerList.Clear();
            int layer = cc.go.layer;
            Vector3 mid = self.c + motion * 0.5f;
            float reach = self.bound + motion.magnitude * 0.5f + 0.05f;
            Transform root = cc.go.tf;
            for (int i = 0; i < Colliders.Count; i++)
            {
                var col = Colliders[i];
                if (ReferenceEquals(col, cc) || col.destroyed || !col.enabled || col.isTrigger) continue;
                var go = col.go;
                if (go == null || go.destroyed || !LayersMeet(layer, go.layer)) continue;
                col.GetShape(out Shape s);
                float r = reach + s.bound;
                if ((s.c - mid).sqrMagnitude > r * r) continue;
                if (!go.activeInHierarchy) continue;
                // Its own object and children never block it.
                if (IsSelfOrBelow(go.tf, root)) continue;
                if (!BodyDetects(col)) continue;
                BlockerList.Add(new Blocker { col = col, shape = s });
            }
            return BlockerList;
        }

        // ---------------------------------------------------------------- simulation

        /// <summary>
        /// One fixed step: dynamic bodies fall, move, turn and meet static and kinematic colliders
        /// (OnCollisionEnter on first contact); then trigger pairs are updated (OnTriggerEnter/Exit).
        /// </summary>
        internal static void Simulate(float dt)
        {
            if (!(dt > 0f)) return;
            BuildSnapshot();
            StepBodies(dt);
            UpdateTriggers();
        }

        private static void BuildSnapshot()
        {
            Snapshot.Clear();
            Solids.Clear();
            Actors.Clear();
            Triggers.Clear();
            foreach (var body in Bodies) body.entries.Clear();

            // Static solids matter only to dynamic bodies and to triggers that move with a body,
            // so their shapes are worked out only when one of those is about.
            bool needStatics = false;
            for (int i = 0; i < Colliders.Count; i++)
            {
                var col = Colliders[i];
                if (!LiveCollider(col)) continue;
                var body = FindBody(col);
                if (body != null && !body.detectCollisions) continue;
                var e = new Entry
                {
                    col = col,
                    body = body,
                    layer = col.go.layer,
                    dynamic = body != null && !body.isKinematic,
                    actor = body != null || col is CharacterController,
                };
                bool staticSolid = !e.actor && !col.isTrigger;
                if (!staticSolid) col.GetShape(out e.shape);
                needStatics |= e.dynamic || (e.actor && col.isTrigger);
                int index = Snapshot.Count;
                Snapshot.Add(e);
                if (e.dynamic) body.entries.Add(index);
                if (e.actor) Actors.Add(index);
                if (col.isTrigger) Triggers.Add(index);
                else if (!e.dynamic) Solids.Add(index);
            }
            if (!needStatics) return;
            for (int i = 0; i < Snapshot.Count; i++)
            {
                var e = Snapshot[i];
                if (e.actor || e.col.isTrigger) continue;
                e.col.GetShape(out e.shape);
                Snapshot[i] = e;
            }
        }

        private static readonly List<Rigidbody> Dynamic = new List<Rigidbody>();
        private static readonly List<(int depth, int order, Rigidbody body)> Ordered = new List<(int, int, Rigidbody)>();
        private static readonly List<(Vector3 pos, Quaternion rot)> StartPoses = new List<(Vector3, Quaternion)>();
        private static readonly List<int> Near = new List<int>();
        private static readonly List<(Rigidbody body, Collider other, Collider own, Vector3 velocity)> NewContacts =
            new List<(Rigidbody, Collider, Collider, Vector3)>();
        private static Shape[] _bodyShapes = new Shape[8];
        private static Collider[] _bodyColliders = new Collider[8];

        private static int Depth(Transform t)
        {
            int d = 0;
            for (t = t.parentTf; t != null; t = t.parentTf) d++;
            return d;
        }

        private static void StepBodies(float dt)
        {
            Dynamic.Clear();
            foreach (var body in Bodies)
            {
                if (body.destroyed || body.isKinematic || body.go == null || !body.go.activeInHierarchy) continue;
                Dynamic.Add(body);
            }
            if (Dynamic.Count == 0) return;

            // Parents first: each body then puts itself back where the step began, undoing the drag
            // of a parent body that moved before it, so every body moves on its own as in Unity.
            Ordered.Clear();
            foreach (var b in Dynamic) Ordered.Add((Depth(b.go.tf), Ordered.Count, b));
            Ordered.Sort((a, b) => a.depth != b.depth ? a.depth.CompareTo(b.depth) : a.order.CompareTo(b.order));
            StartPoses.Clear();
            foreach (var (_, _, b) in Ordered) StartPoses.Add((b.transform.position, b.transform.rotation));
            NewContacts.Clear();

            for (int bi = 0; bi < Ordered.Count; bi++)
            {
                var body = Ordered[bi].body;
                var tf = body.go.tf;
                var (pos, rot) = StartPoses[bi];

                Vector3 v = body.velocity;
                if (body.useGravity) v += gravity * dt;
                v += body.pendingAcceleration * dt;
                body.pendingAcceleration = Vector3.zero;
                Vector3 w = body.angular * (1f / (1f + AngularDrag * dt));
                float wMag = w.magnitude;
                if (wMag > MaxAngularSpeed)
                {
                    w *= MaxAngularSpeed / wMag;
                    wMag = MaxAngularSpeed;
                }

                // Turn about the centre of mass (the snapshot holds it at the start pose).
                if (wMag > 1e-6f)
                {
                    Vector3 com = body.entries.Count > 0 ? Snapshot[body.entries[0]].shape.c : pos;
                    Quaternion dq = Quaternion.AngleAxis(wMag * dt * Mathf.Rad2Deg, w / wMag);
                    pos = com + dq * (pos - com);
                    rot = dq * rot;
                }
                tf.SetPositionAndRotation(pos, rot);

                // Its solid colliders, from the pose just written.
                int count = 0;
                float minSize = float.MaxValue;
                foreach (int idx in body.entries)
                {
                    var col = Snapshot[idx].col;
                    if (col.isTrigger) continue;
                    if (count == _bodyShapes.Length)
                    {
                        Array.Resize(ref _bodyShapes, count * 2);
                        Array.Resize(ref _bodyColliders, count * 2);
                    }
                    col.GetShape(out _bodyShapes[count]);
                    _bodyColliders[count] = col;
                    ref Shape s = ref _bodyShapes[count];
                    minSize = Mathf.Min(minSize, s.box ? Mathf.Min(s.ext.x, Mathf.Min(s.ext.y, s.ext.z)) : s.r);
                    count++;
                }

                if (count == 0)
                {
                    tf.position = pos + v * dt;
                    body.velocity = v;
                    body.angular = w;
                    continue;
                }

                // Solids near where the body can get to this step.
                Vector3 travel = v * dt;
                Vector3 centre = _bodyShapes[0].c + travel * 0.5f;
                float reach = 0f;
                for (int k = 0; k < count; k++)
                {
                    reach = Mathf.Max(reach, (_bodyShapes[k].c - _bodyShapes[0].c).magnitude + _bodyShapes[k].bound);
                }
                reach += travel.magnitude * 0.5f + ContactMargin + 0.05f;
                Near.Clear();
                foreach (int j in Solids)
                {
                    var e = Snapshot[j];
                    if (e.body == body) continue;
                    float r = reach + e.shape.bound;
                    if ((e.shape.c - centre).sqrMagnitude <= r * r) Near.Add(j);
                }

                body.touchingNext.Clear();
                bool contact = false;
                float maxStep = Mathf.Max(0.05f, minSize);
                int steps = Mathf.Clamp(Mathf.CeilToInt(travel.magnitude / maxStep), 1, MaxBodySubsteps);
                for (int sub = 0; sub < steps; sub++)
                {
                    Vector3 delta = v * (dt / steps);
                    pos += delta;
                    for (int k = 0; k < count; k++) _bodyShapes[k].Translate(delta);

                    for (int iter = 0; iter < BodyIterations; iter++)
                    {
                        bool pushed = false;
                        for (int k = 0; k < count; k++)
                        {
                            int ownLayer = _bodyColliders[k].go.layer;
                            foreach (int j in Near)
                            {
                                var e = Snapshot[j];
                                if (!LayersMeet(ownLayer, e.layer)) continue;
                                if (!Geometry.Contact(_bodyShapes[k], e.shape, ContactMargin, out Vector3 n, out float d)) continue;
                                if (d <= -ContactMargin) continue;
                                if (!body.touching.Contains(e.col) && body.touchingNext.Add(e.col))
                                {
                                    NewContacts.Add((body, e.col, _bodyColliders[k], v));
                                }
                                else
                                {
                                    body.touchingNext.Add(e.col);
                                }
                                if (d <= 0f) continue;

                                Vector3 push = n * d;
                                pos += push;
                                for (int m = 0; m < count; m++) _bodyShapes[m].Translate(push);
                                pushed = true;
                                contact = true;
                                v = Respond(v, n);
                            }
                        }
                        if (!pushed) break;
                    }
                }

                if (contact)
                {
                    w *= ContactAngularDamping;
                    // Settled: the last creep is dropped so it rests.
                    if (v.sqrMagnitude < SleepSpeed * SleepSpeed && w.sqrMagnitude < 0.01f)
                    {
                        v = Vector3.zero;
                        w = Vector3.zero;
                    }
                }

                tf.position = pos;
                body.velocity = v;
                body.angular = w;
                (body.touching, body.touchingNext) = (body.touchingNext, body.touching);
            }

            // The snapshot sees bodies where they ended, for the trigger pass.
            for (int i = 0; i < Snapshot.Count; i++)
            {
                var e = Snapshot[i];
                if (!e.dynamic) continue;
                e.col.GetShape(out e.shape);
                Snapshot[i] = e;
            }

            foreach (var (body, other, own, velocity) in NewContacts)
            {
                if (body.destroyed) continue;
                Send(body.go, "OnCollisionEnter", new Collision(other, velocity));
                // The static or kinematic side hears of it too.
                if (!other.destroyed && other.go != null)
                {
                    var otherBody = FindBody(other);
                    Send(otherBody != null ? otherBody.go : other.go, "OnCollisionEnter", new Collision(own, -velocity));
                }
            }
        }

        /// <summary>Velocity after a contact with normal n: bounce a little, lose the inward part, slide with friction.</summary>
        private static Vector3 Respond(Vector3 v, Vector3 n)
        {
            float vn = Vector3.Dot(v, n);
            if (vn >= 0f) return v;
            Vector3 vt = v - n * vn;
            float bounce = vn < -BounceThreshold ? Restitution : 0f;
            // Coulomb friction: the tangential change is at most mu times the normal one.
            float impulse = -vn * (1f + bounce);
            float vtMag = vt.magnitude;
            if (vtMag > 1e-6f) vt *= Mathf.Max(0f, 1f - Friction * impulse / vtMag);
            return vt - n * (vn * bounce);
        }

        private static void UpdateTriggers()
        {
            _pairsNext.Clear();
            foreach (int ti in Triggers)
            {
                var t = Snapshot[ti];
                // A pair needs a body or a controller on one side.
                if (t.actor)
                {
                    for (int oi = 0; oi < Snapshot.Count; oi++) TestPair(ti, oi);
                }
                else
                {
                    foreach (int oi in Actors) TestPair(ti, oi);
                }
            }

            // Pairs that stopped overlapping, including colliders disabled, deactivated or destroyed.
            foreach (var pair in _pairs)
            {
                if (_pairsNext.Contains(pair)) continue;
                SendTrigger(pair.Item1, pair.Item2, "OnTriggerExit");
                SendTrigger(pair.Item2, pair.Item1, "OnTriggerExit");
            }
            foreach (var pair in _pairsNext)
            {
                if (_pairs.Contains(pair)) continue;
                SendTrigger(pair.Item1, pair.Item2, "OnTriggerEnter");
                SendTrigger(pair.Item2, pair.Item1, "OnTriggerEnter");
            }
            (_pairs, _pairsNext) = (_pairsNext, _pairs);
        }

        private static void TestPair(int ti, int oi)
        {
            if (ti == oi) return;
            var t = Snapshot[ti];
            var o = Snapshot[oi];
            if (t.body != null && t.body == o.body) return;
            if (!LayersMeet(t.layer, o.layer)) return;
            // A controller does not trigger the colliders of its own hierarchy.
            if (o.col is CharacterController && IsSelfOrBelow(t.col.go.tf, o.col.go.tf)) return;
            if (t.col is CharacterController && IsSelfOrBelow(o.col.go.tf, t.col.go.tf)) return;
            if (!Geometry.Contact(t.shape, o.shape, 0f, out _, out float depth) || depth <= 0f) return;
            var a = t.col;
            var b = o.col;
            _pairsNext.Add(a.instanceId < b.instanceId ? (a, b) : (b, a));
        }

        /// <summary>Tells the scripts of the collider's object (and of its body's object) about the other.</summary>
        private static void SendTrigger(Collider to, Collider other, string message)
        {
            if (ReferenceEquals(to, null) || to.go == null || to.go.destroyed || !to.go.activeInHierarchy) return;
            Send(to.go, message, other);
            var body = FindBody(to);
            if (body != null && body.go != to.go && !body.go.destroyed && body.go.activeInHierarchy)
            {
                Send(body.go, message, other);
            }
        }

        private static void Send(GameObject go, string message, object arg)
        {
            if (go == null || go.destroyed) return;
            var comps = go.components;
            for (int i = 0; i < comps.Count; i++)
            {
                if (comps[i] is MonoBehaviour mb && mb.awoken && !mb.destroyed)
                {
                    Messages.Send(mb, message, arg);
                }
            }
        }
    }

    /// <summary>Exact tests between rays, boxes and rounded segments (spheres and capsules).</summary>
    internal static class Geometry
    {
        private const float Eps = 1e-9f;

        // ------------------------------------------------------------ rays

        /// <summary>
        /// First entry of the ray into the shape grown by <paramref name="inflate"/>, within maxT.
        /// A ray that starts inside gets nothing.
        /// </summary>
        public static bool RayShape(Vector3 o, Vector3 d, float maxT, in Shape s, float inflate, out float t, out Vector3 n)
        {
            return s.box ? RayBox(o, d, maxT, s, inflate, out t, out n) : RayRound(o, d, maxT, s, inflate, out t, out n);
        }

        private static bool RayBox(Vector3 o, Vector3 d, float maxT, in Shape s, float inflate, out float t, out Vector3 n)
        {
            t = 0f;
            n = Vector3.zero;
            // Into the box's frame: centre at the origin, axes along x, y, z (scale is in ext).
            Vector3 rel = o - s.c;
            Vector3 lo = new Vector3(Vector3.Dot(rel, s.ax), Vector3.Dot(rel, s.ay), Vector3.Dot(rel, s.az));
            Vector3 ld = new Vector3(Vector3.Dot(d, s.ax), Vector3.Dot(d, s.ay), Vector3.Dot(d, s.az));
            Vector3 e = s.ext + new Vector3(inflate, inflate, inflate);

            if (Mathf.Abs(lo.x) < e.x && Mathf.Abs(lo.y) < e.y && Mathf.Abs(lo.z) < e.z) return false;

            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = Get(lo, i), di = Get(ld, i), ei = Get(e, i);
                if (Mathf.Abs(di) < Eps)
                {
                    if (oi < -ei || oi > ei) return false;
                    continue;
                }
                float inv = 1f / di;
                float t1 = (-ei - oi) * inv, t2 = (ei - oi) * inv;
                float sgn = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    sgn = 1f;
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    axis = i;
                    sign = sgn;
                }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            if (axis < 0 || tMin < 0f || tMin > maxT) return false;
            t = tMin;
            // Entering through the -face when the ray runs along +axis.
            Vector3 ax = axis == 0 ? s.ax : axis == 1 ? s.ay : s.az;
            n = ax * sign;
            return true;
        }

        private static bool RayRound(Vector3 o, Vector3 d, float maxT, in Shape s, float inflate, out float t, out Vector3 n)
        {
            t = 0f;
            n = Vector3.zero;
            float r = s.r + inflate;
            if ((o - ClosestOnSegment(o, s.p0, s.p1)).sqrMagnitude < r * r) return false;

            float best = float.PositiveInfinity;
            Vector3 bestN = Vector3.zero;
            if (RaySphere(o, d, s.p0, r, out float ts) && ts < best)
            {
                best = ts;
                bestN = (o + d * ts - s.p0).normalized;
            }
            Vector3 seg = s.p1 - s.p0;
            float len = seg.magnitude;
            if (len > 1e-6f)
            {
                if (RaySphere(o, d, s.p1, r, out ts) && ts < best)
                {
                    best = ts;
                    bestN = (o + d * ts - s.p1).normalized;
                }
                // The side of the cylinder between the two caps.
                Vector3 a = seg / len;
                Vector3 m = o - s.p0;
                Vector3 dPerp = d - a * Vector3.Dot(d, a);
                Vector3 mPerp = m - a * Vector3.Dot(m, a);
                float A = Vector3.Dot(dPerp, dPerp);
                if (A > Eps)
                {
                    float B = Vector3.Dot(mPerp, dPerp);
                    float C = Vector3.Dot(mPerp, mPerp) - r * r;
                    float disc = B * B - A * C;
                    if (disc >= 0f)
                    {
                        float tc = (-B - Mathf.Sqrt(disc)) / A;
                        float along = Vector3.Dot(m + d * tc, a);
                        if (tc >= 0f && along >= 0f && along <= len && tc < best)
                        {
                            best = tc;
                            bestN = (mPerp + dPerp * tc).normalized;
                        }
                    }
                }
            }
            if (best > maxT) return false;
            t = best;
            n = bestN;
            return true;
        }

        private static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d);
            float cc = Vector3.Dot(m, m) - r * r;
            if (cc > 0f && b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = Mathf.Max(0f, -b - Mathf.Sqrt(disc));
            return true;
        }

        // ------------------------------------------------------------ contacts

        /// <summary>
        /// Signed depth between two shapes (positive: overlapping by that much) and the normal that
        /// pushes <paramref name="a"/> out of <paramref name="b"/>. False when they are further apart
        /// than their bounds plus <paramref name="margin"/>.
        /// </summary>
        public static bool Contact(in Shape a, in Shape b, float margin, out Vector3 n, out float depth)
        {
            n = Vector3.up;
            depth = 0f;
            float reach = a.bound + b.bound + margin;
            if ((a.c - b.c).sqrMagnitude > reach * reach) return false;
            if (!a.box && !b.box)
            {
                RoundRound(a, b, out n, out depth);
            }
            else if (!a.box)
            {
                RoundBox(a, b, out n, out depth);
            }
            else if (!b.box)
            {
                RoundBox(b, a, out n, out depth);
                n = -n;
            }
            else
            {
                BoxBox(a, b, out n, out depth);
            }
            return true;
        }

        private static void RoundRound(in Shape a, in Shape b, out Vector3 n, out float depth)
        {
            ClosestSegmentSegment(a.p0, a.p1, b.p0, b.p1, out Vector3 pa, out Vector3 pb);
            Vector3 v = pa - pb;
            float dist = v.magnitude;
            n = dist > 1e-6f ? v / dist : Vector3.up;
            depth = a.r + b.r - dist;
        }

        private static void RoundBox(in Shape a, in Shape b, out Vector3 n, out float depth)
        {
            Vector3 l0 = ToLocal(b, a.p0), l1 = ToLocal(b, a.p1);
            Vector3 e = b.ext;
            float t = (l1 - l0).sqrMagnitude > 1e-12f ? MinimiseOnSegment(l0, l1, e) : 0f;
            Vector3 q = l0 + (l1 - l0) * t;
            Vector3 cq = ClampToBox(q, e);
            Vector3 diff = q - cq;
            float d2 = diff.sqrMagnitude;
            Vector3 nl;
            if (d2 > 1e-12f)
            {
                float dist = Mathf.Sqrt(d2);
                nl = diff / dist;
                depth = a.r - dist;
            }
            else
            {
                // The segment reaches inside the box: push it out through the face that needs the
                // least travel to clear the whole capsule.
                depth = float.MaxValue;
                nl = Vector3.up;
                for (int i = 0; i < 3; i++)
                {
                    float lo = Mathf.Min(Get(l0, i), Get(l1, i)), hi = Mathf.Max(Get(l0, i), Get(l1, i));
                    float up = Get(e, i) + a.r - lo;
                    float down = Get(e, i) + a.r + hi;
                    if (up < depth)
                    {
                        depth = up;
                        nl = Unit(i, 1f);
                    }
                    if (down < depth)
                    {
                        depth = down;
                        nl = Unit(i, -1f);
                    }
                }
            }
            n = b.ax * nl.x + b.ay * nl.y + b.az * nl.z;
        }

        /// <summary>Separating-axis test of two oriented boxes; face axes are preferred on near ties.</summary>
        private static void BoxBox(in Shape a, in Shape b, out Vector3 n, out float depth)
        {
            Vector3 d = a.c - b.c;
            float best = float.MaxValue;
            Vector3 bestN = Vector3.up;
            TestAxis(a, b, d, a.ax, false, ref best, ref bestN);
            TestAxis(a, b, d, a.ay, false, ref best, ref bestN);
            TestAxis(a, b, d, a.az, false, ref best, ref bestN);
            TestAxis(a, b, d, b.ax, false, ref best, ref bestN);
            TestAxis(a, b, d, b.ay, false, ref best, ref bestN);
            TestAxis(a, b, d, b.az, false, ref best, ref bestN);
            for (int i = 0; i < 3; i++)
            {
                Vector3 ai = i == 0 ? a.ax : i == 1 ? a.ay : a.az;
                TestAxis(a, b, d, Vector3.Cross(ai, b.ax), true, ref best, ref bestN);
                TestAxis(a, b, d, Vector3.Cross(ai, b.ay), true, ref best, ref bestN);
                TestAxis(a, b, d, Vector3.Cross(ai, b.az), true, ref best, ref bestN);
            }
            n = bestN;
            depth = best;
        }

        private static void TestAxis(in Shape a, in Shape b, Vector3 d, Vector3 axis, bool edge, ref float best, ref Vector3 bestN)
        {
            float len2 = axis.sqrMagnitude;
            if (len2 < 1e-8f) return;
            Vector3 l = axis / Mathf.Sqrt(len2);
            float ra = Mathf.Abs(Vector3.Dot(a.ax, l)) * a.ext.x + Mathf.Abs(Vector3.Dot(a.ay, l)) * a.ext.y + Mathf.Abs(Vector3.Dot(a.az, l)) * a.ext.z;
            float rb = Mathf.Abs(Vector3.Dot(b.ax, l)) * b.ext.x + Mathf.Abs(Vector3.Dot(b.ay, l)) * b.ext.y + Mathf.Abs(Vector3.Dot(b.az, l)) * b.ext.z;
            float dist = Vector3.Dot(d, l);
            float overlap = ra + rb - Mathf.Abs(dist);
            // Edge axes win only when clearly shallower, which keeps resting boxes on face normals.
            float score = edge ? overlap * 1.05f + 0.002f : overlap;
            if (score < best)
            {
                best = overlap;
                bestN = dist >= 0f ? l : -l;
            }
        }

        // ------------------------------------------------------------ primitives

        private static Vector3 ToLocal(in Shape box, Vector3 p)
        {
            Vector3 rel = p - box.c;
            return new Vector3(Vector3.Dot(rel, box.ax), Vector3.Dot(rel, box.ay), Vector3.Dot(rel, box.az));
        }

        private static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        private static Vector3 Unit(int axis, float sign) =>
            axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);

        private static Vector3 ClampToBox(Vector3 p, Vector3 e) =>
            new Vector3(Mathf.Clamp(p.x, -e.x, e.x), Mathf.Clamp(p.y, -e.y, e.y), Mathf.Clamp(p.z, -e.z, e.z));

        private static float BoxDistanceSq(Vector3 p, Vector3 e) => (p - ClampToBox(p, e)).sqrMagnitude;

        /// <summary>
        /// The segment parameter nearest the box. Distance to a convex set is convex along a
        /// segment, so a ternary search finds the minimum.
        /// </summary>
        private static float MinimiseOnSegment(Vector3 l0, Vector3 l1, Vector3 e)
        {
            Vector3 seg = l1 - l0;
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 30; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (BoxDistanceSq(l0 + seg * m1, e) <= BoxDistanceSq(l0 + seg * m2, e)) hi = m2;
                else lo = m1;
            }
            return (lo + hi) * 0.5f;
        }

        public static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < Eps) return a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * t;
        }

        private static void ClosestSegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= Eps && e <= Eps)
            {
                s = t = 0f;
            }
            else if (a <= Eps)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= Eps)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    s = denom > Eps ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }
    }
}
