/*
 * Varies a light's intensity each frame with Perlin noise, starting from a random seed so that
 * separate lights flicker out of step.
 */
using UnityEngine;

namespace GALMETO.Ambience
{
    [RequireComponent(typeof(Light))]
    public class LightFlicker : MonoBehaviour
    {
        [SerializeField] private float baseIntensity = 3f;
        [SerializeField] private float amount = 0.45f;
        [SerializeField] private float rate = 9f;

        private Light _light;
        private float _seed;

        private void Awake() { _light = GetComponent<Light>(); _seed = Random.value * 100f; }
        /// <summary>
        /// With the defaults, the noise from 0 to 1 maps to 0.55 to 1.45 of the base, so 1.65 to
        /// 4.35.
        /// </summary>
        private void Update() { _light.intensity = baseIntensity * (1f - amount + amount * 2f * Mathf.PerlinNoise(_seed, Time.time * rate)); }
    }
}
