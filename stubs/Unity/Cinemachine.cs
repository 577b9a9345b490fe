// Stand-in for the Unity engine: the Cinemachine 3 package (Unity.Cinemachine): virtual cameras, the orbital follow,
// the brain and the impulse source. The brain really drives its Camera: each frame it picks the
// live virtual camera (enabled, highest priority, most recently enabled on a tie) and copies its
// pose to the Camera's transform, at once, since blends have no effect here. Impulses are only
// recorded, as there is no shake to render.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cinemachine
{
    /// <summary>The lens a virtual camera gives the Camera it drives.</summary>
    public struct LensSettings
    {
        public float FieldOfView;
        public float NearClipPlane;
        public float FarClipPlane;

        /// <summary>Roll about the view axis, in degrees.</summary>
        public float Dutch;

        public static LensSettings Default => new LensSettings
        {
            FieldOfView = 60f,
            NearClipPlane = 0.1f,
            FarClipPlane = 5000f,
            Dutch = 0f,
        };
    }

    /// <summary>A virtual camera: a pose and a lens that the brain copies to the Camera while this one is live.</summary>
    public class CinemachineCamera : Behaviour
    {
        // Every virtual camera that exists, in the order they were made.
        internal static readonly List<CinemachineCamera> All = new List<CinemachineCamera>();

        public LensSettings Lens = LensSettings.Default;
        public int Priority;

        public Transform Follow { get; set; }
        public Transform LookAt { get; set; }

        // Whether the brain saw this camera enabled on an active object last frame, and when it
        // last became so: the tie-break between equal priorities. Runtime state, never cloned.
        [System.NonSerialized] internal bool wasLive;
        [System.NonSerialized] internal long liveSince;

        internal bool IsLiveCandidate => Object.IsAlive(this) && go != null && isActiveAndEnabled;

        internal override void OnAttached() => All.Add(this);

        internal override void OnDetached() => All.Remove(this);
    }

    /// <summary>One axis of user-driven camera motion.</summary>
    public struct InputAxis
    {
        public float Value;
        public Vector2 Range;
        public float Center;
        public bool Wrap;
    }

    /// <summary>
    /// Places its CinemachineCamera on a sphere around the Follow target (plus TargetOffset, in
    /// world axes): yaw HorizontalAxis.Value and pitch VerticalAxis.Value in degrees, at Radius
    /// scaled by RadialAxis.Value, looking at the LookAt target or, without one, at that centre.
    /// </summary>
    public class CinemachineOrbitalFollow : Behaviour
    {
        // Cinemachine's defaults for a new orbital follow.
        public InputAxis HorizontalAxis = new InputAxis { Value = 0f, Range = new Vector2(-180f, 180f), Center = 0f, Wrap = true };
        public InputAxis VerticalAxis = new InputAxis { Value = 17.5f, Range = new Vector2(-10f, 45f), Center = 17.5f };
        public InputAxis RadialAxis = new InputAxis { Value = 1f, Range = new Vector2(1f, 1f), Center = 1f };
        public float Radius = 10f;
        public Vector3 TargetOffset;
    }

    public struct CinemachineBlendDefinition
    {
        public enum Styles { Cut, EaseInOut, EaseIn, EaseOut, HardIn, HardOut, Linear, Custom }

        public Styles Style;
        public float Time;

        public CinemachineBlendDefinition(Styles style, float time)
        {
            Style = style;
            Time = time;
        }
    }

    /// <summary>Sits on the Camera's object and moves it to the live virtual camera's pose each frame.</summary>
    public class CinemachineBrain : Behaviour
    {
        private static readonly List<CinemachineBrain> Brains = new List<CinemachineBrain>();

        // Orders cameras by when they went live; only ever grows.
        private static long _liveCounter;

        // Held only: switches cut at once whatever the blend.
        public CinemachineBlendDefinition DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, 2f);

        [System.NonSerialized] private CinemachineCamera _active;

        /// <summary>The virtual camera this brain showed on its last update, or null.</summary>

        internal override void OnAttached() => Brains.Add(this);

        internal override void OnDetached() => Brains.Remove(this);

        /// <summary>Called by the player loop after LateUpdate: picks the live camera and poses each brain's Camera.</summary>
        internal static void UpdateAll()
        {
            CinemachineCamera best = null;
            foreach (var cam in CinemachineCamera.All.ToArray())
            {
                bool live = cam.IsLiveCandidate;
                // A camera that went live since the last update counts as the most recently enabled.
                if (live && !cam.wasLive) cam.liveSince = ++_liveCounter;
                cam.wasLive = live;
                if (!live) continue;
                if (best == null || cam.Priority > best.Priority
                    || cam.Priority == best.Priority && cam.liveSince > best.liveSince)
                {
                    best = cam;
                }
            }

            bool posed = false;
            Vector3 position = default;
            Quaternion rotation = Quaternion.identity;
            foreach (var brain in Brains.ToArray())
            {
                if (!Object.IsAlive(brain) || brain.gameObject == null || !brain.isActiveAndEnabled) continue;
                brain._active = best;
                if (best == null) continue;
                if (!posed)
                {
                    Pose(best, out position, out rotation);
                    posed = true;
                }
                brain.transform.SetPositionAndRotation(position, rotation);
                var camera = brain.GetComponent<Camera>();
                if (camera != null)
                {
                    camera.fieldOfView = best.Lens.FieldOfView;
                    camera.nearClipPlane = best.Lens.NearClipPlane;
                    camera.farClipPlane = best.Lens.FarClipPlane;
                }
            }
        }

        /// <summary>The camera's pose this frame, Dutch roll included; an orbit or a look-at target also moves the virtual camera.</summary>
        private static void Pose(CinemachineCamera cam, out Vector3 position, out Quaternion rotation)
        {
            var orbit = cam.GetComponent<CinemachineOrbitalFollow>();
            if (orbit != null && orbit.enabled && cam.Follow != null)
            {
                Vector3 centre = cam.Follow.position + orbit.TargetOffset;
                Quaternion orientation = Quaternion.Euler(orbit.VerticalAxis.Value, orbit.HorizontalAxis.Value, 0f);
                float distance = orbit.Radius * orbit.RadialAxis.Value;
                position = centre - orientation * Vector3.forward * distance;
                Vector3 aim = (cam.LookAt != null ? cam.LookAt.position : centre) - position;
                rotation = aim.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(aim) : orientation;
                cam.transform.SetPositionAndRotation(position, rotation);
            }
            else
            {
                position = cam.transform.position;
                rotation = cam.transform.rotation;
                if (cam.LookAt != null)
                {
                    Vector3 aim = cam.LookAt.position - position;
                    if (aim.sqrMagnitude > 1e-8f)
                    {
                        rotation = Quaternion.LookRotation(aim);
                        cam.transform.rotation = rotation;
                    }
                }
            }
            rotation = rotation * Quaternion.AngleAxis(cam.Lens.Dutch, Vector3.forward);
        }
    }

    /// <summary>Records impulses; with no rendered view there is nothing to shake.</summary>
    public class CinemachineImpulseSource : Behaviour
    {
        [field: System.NonSerialized] public Vector3 LastImpulsePosition { get; private set; }
        [field: System.NonSerialized] public Vector3 LastImpulseVelocity { get; private set; }

        /// <summary>Time.time of the last impulse; negative infinity before the first.</summary>
        [field: System.NonSerialized] public float LastImpulseTime { get; private set; } = float.NegativeInfinity;

        public void GenerateImpulseAtPositionWithVelocity(Vector3 position, Vector3 velocity)
        {
            LastImpulsePosition = position;
            LastImpulseVelocity = velocity;
            LastImpulseTime = Time.time;
        }
    }
}
