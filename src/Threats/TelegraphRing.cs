using UnityEngine;
using UnityEngine.Rendering;

namespace GALMETO.Threats
{
    /// <summary>World-space threat ring drawn by a line renderer, snapped to the ground below and pulsing.</summary>
    [RequireComponent(typeof(LineRenderer))]
    public class TelegraphRing : MonoBehaviour
    {
        private const int Segments = 40;

        private LineRenderer _line;
        private float _radius;

        public void Init(Material material, float radius)
        {
            _radius = radius;
            _line = GetComponent<LineRenderer>();
            _line.sharedMaterial = material;
            _line.loop = true;
            _line.useWorldSpace = true;
            _line.positionCount = Segments;
            _line.widthMultiplier = 0.12f;
            _line.shadowCastingMode = ShadowCastingMode.Off;
            _line.receiveShadows = false;
            // The ring is drawn once right away, so it shows correctly before the first
            // LateUpdate.
            LateUpdate();
        }

        private void LateUpdate()
        {
            var center = transform.position;
            // The ray starts 1 m above and reaches 3 m, so it only finds ground within 2 m below
            // the ring. With no hit, the transform height is used.
            if (Physics.Raycast(center + Vector3.up, Vector3.down, out var hit,
                    3f, 1 << Layers.Default, QueryTriggerInteraction.Ignore))
                center.y = hit.point.y;
            // The 5 cm lift keeps the line above the ground surface so it does not flicker into
            // it.
            center.y += 0.05f;
            // The radius pulses ±6% about 2.9 times a second, since 18 rad/s is roughly that.
            float r = _radius * (1f + 0.06f * Mathf.Sin(Time.time * 18f));
            for (int i = 0; i < Segments; i++)
            {
                // The points are spaced 9° apart. loop=true closes the last segment back to the
                // first.
                float a = i * Mathf.PI * 2f / Segments;
                _line.SetPosition(i, center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r);
            }
        }
    }
}
