using UnityEngine;

namespace GALMETO.Level
{
    /// <summary>
    /// One map: identity, set dressing theme, atmosphere and a landmark that sits dead ahead of the
    /// player forever (see <see cref="HorizonLandmark"/>).
    /// </summary>
    [CreateAssetMenu(menuName = "GALMETO/Map Definition")]
    public class MapDefinition : ScriptableObject
    {
        public MapId Id;
        public ChunkTheme Theme;
        [Tooltip("The target, always on the horizon ahead (see HorizonLandmark).")]
        public GameObject Landmark;

        [Header("Atmosphere")]
        public Color FogColor = new Color(0.47f, 0.41f, 0.35f);
        /// <summary>
        /// Default exponential fog density; each field here is read as-is by whatever applies the
        /// map's atmosphere.
        /// </summary>
        public float FogDensity = 0.013f;
        public Color SunColor = new Color(1f, 0.74f, 0.52f);
        public float SunIntensity = 1.15f;
        public Color SkyTint = new Color(0.58f, 0.44f, 0.34f);
        public Color AmbientSky = new Color(0.55f, 0.5f, 0.46f);
        public Color AmbientEquator = new Color(0.42f, 0.36f, 0.3f);
        public Color AmbientGround = new Color(0.17f, 0.14f, 0.11f);
    }
}
