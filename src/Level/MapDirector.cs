/*
 * Dresses a level scene for the map in SceneHandoff.CurrentMap. In Awake it finds the matching
 * definition, gives its theme to the chunk spawner, applies fog, ambient light, sun and sky tint,
 * and places a landmark object under itself. Render settings belong to the active scene, so if
 * this scene is not active yet, the atmosphere waits for an activeSceneChanged handler that
 * removes itself after one use. The early execution order lets other components read Instance and
 * Current in their Start.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

using GALMETO.Game;

namespace GALMETO.Level
{
    /// <summary>
    /// Dresses a level scene for the map the player arrived on: the chunk
    /// theme, the atmosphere and a landmark on the horizon.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class MapDirector : MonoBehaviour
    {
        /// <summary>
        /// Searched in order by Id. The first non-null entry with a matching Id wins, and any later
        /// duplicates are never used.
        /// </summary>
        [SerializeField] private MapDefinition[] maps;
        [SerializeField] private ChunkSpawner spawner;
        [SerializeField] private Light sun;
        [SerializeField] private Transform player;

        [Tooltip("Beyond the streamed chunks (5 × 40 m) and inside the camera far clip (400 m).")]
        [SerializeField] private float landmarkDistance = 320f;

        public static MapDirector Instance { get; private set; }
        public MapId Current { get; private set; }
        /// <summary>
        /// Null when no entry matches. Current is still set in that case, but theme, atmosphere and
        /// landmark all stay as the scene already has them.
        /// </summary>
        public MapDefinition Definition { get; private set; }

        private void Awake()
        {
            Instance = this;

            Current = SceneHandoff.CurrentMap;
            Definition = Find(Current);

            if (Definition == null)
            {
                Debug.LogWarning($"[GALMETO] No map definition for {Current}: keeping the default dressing.");
                return;
            }

            if (spawner != null && Definition.Theme != null)
            {
                spawner.SetTheme(Definition.Theme);
            }

            // The fog, sun, ambient and skybox settings are scene settings. If
            // this scene is not the active one yet, apply them when it becomes
            // the active scene.
            if (SceneManager.GetActiveScene() == gameObject.scene)
            {
                ApplyAtmosphere(Definition);
            }
            else
            {
                // Removed again either in the handler, once this scene becomes active, or in
                // OnDestroy, whichever comes first.
                SceneManager.activeSceneChanged += OnActiveSceneChanged;
            }

            if (Definition.Landmark != null && player != null)
            {
                var asset = Instantiate(Definition.Landmark, transform);
                asset.name = "Landmark";
                // A landmark prefab may carry its own HorizonLandmark, and one is added only when
                // it has none, so Configure always has a component to call.
                if (!asset.TryGetComponent(out HorizonLandmark landmark))
                {
                    landmark = asset.AddComponent<HorizonLandmark>();
                }

                landmark.Configure(player, landmarkDistance);
            }
        }

        private void OnDestroy()
        {
            // Removing a handler that was never added does nothing, so this also holds when the
            // atmosphere was applied in Awake.
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;

            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void OnActiveSceneChanged(Scene previous, Scene next)
        {
            // Activations of other scenes are ignored, and the subscription stays until this
            // scene's turn comes.
            if (next != gameObject.scene)
            {
                return;
            }

            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            ApplyAtmosphere(Definition);
        }

        private MapDefinition Find(MapId id)
        {
            if (maps == null)
            {
                return null;
            }

            foreach (var map in maps)
            {
                if (map != null && map.Id == id)
                {
                    return map;
                }
            }

            return null;
        }

        private void ApplyAtmosphere(MapDefinition map)
        {
            RenderSettings.fogColor = map.FogColor;
            RenderSettings.fogDensity = map.FogDensity;
            RenderSettings.ambientSkyColor = map.AmbientSky;
            RenderSettings.ambientEquatorColor = map.AmbientEquator;
            RenderSettings.ambientGroundColor = map.AmbientGround;

            if (sun != null)
            {
                sun.color = map.SunColor;
                sun.intensity = map.SunIntensity;
            }

            // A private copy of the skybox material, so the shared asset is not
            // recoloured and the change only touches this scene's render setting.
            if (RenderSettings.skybox != null && RenderSettings.skybox.HasProperty("_SkyTint"))
            {
                var sky = new Material(RenderSettings.skybox);
                sky.SetColor("_SkyTint", map.SkyTint);
                RenderSettings.skybox = sky;
            }
        }
    }
}
