using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GALMETO.Core
{
    /// <summary>
    /// The game's start. The project ships no scene or prefab files, so each build scene's content is
    /// built here in code when the scene loads: primitives stand in as placeholder art, assets come
    /// from ScriptableObject.CreateInstance, and prefab templates wait under an inactive root.
    /// Hierarchies are assembled inactive and activated last, so every Awake finds its fields set.
    /// </summary>
    public static class SceneBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            // Removed first so a second boot in the same process does not build a scene twice.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
        }

        /// <summary>
        /// Main's lighting settings have fog on, as its scene file would; MapDirector sets each map's
        /// colour and density. Lighting settings are the active scene's, and after the ride's
        /// additive load Main becomes active only after it is built.
        /// </summary>
        private static void OnActiveSceneChanged(Scene previous, Scene active)
        {
            if (active.name == "Main")
            {
                RenderSettings.fog = true;
            }
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            switch (scene.name)
            {
                case "Main":
                    MainScene.Build(scene);
                    break;
                case "Briefing":
                    BriefingScene.Build(scene);
                    break;
            }
        }

        /// <summary>
        /// An inactive root holding a scene's content while it is wired. New objects go to the
        /// active scene, which during an additive load is still the previous one, so it is moved
        /// into the scene being built.
        /// </summary>
        public static Transform Root(Scene scene, string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            SceneManager.MoveGameObjectToScene(go, scene);
            return go.transform;
        }

        /// <summary>
        /// Sets a serialized field the way a scene or prefab file would: by name, private or not.
        /// </summary>
        public static T Wire<T>(T target, string field, object value) where T : Object
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var f = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null)
                {
                    f.SetValue(target, value);
                    return target;
                }
            }
            throw new System.MissingFieldException(target.GetType().Name, field);
        }

        public static GameObject Node(string name, Transform parent, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        /// <summary>A placeholder primitive; solid ones keep their collider.</summary>
        public static GameObject Prim(PrimitiveType type, string name, Transform parent, Vector3 localPosition,
            Vector3 scale, Material material, bool solid = false)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            if (!solid)
            {
                // Removed at once, not at the end of the frame, so templates never carry it into copies.
                Object.DestroyImmediate(go.GetComponent<Collider>());
            }
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localScale = scale;
            if (material != null)
            {
                go.GetComponent<MeshRenderer>().sharedMaterial = material;
            }
            return go;
        }

        /// <summary>A blank lit material of one colour.</summary>
        public static Material Mat(Color color)
        {
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            material.SetColor("_BaseColor", color);
            return material;
        }

        /// <summary>
        /// The placeholder figure rig shared by every soldier: bones named as the procedural poses
        /// look them up, arms out in a T as their rest pose, legs hanging, a primitive on each bone.
        /// </summary>
        public static Transform Rig(string name, Transform parent, Material cloth, Material skin)
        {
            var root = Node(name, parent, Vector3.zero).transform;
            var hips = Node("Hips", root, new Vector3(0f, 0.95f, 0f)).transform;
            var spine = Node("Spine_01", hips, new Vector3(0f, 0.1f, 0f)).transform;
            Prim(PrimitiveType.Cube, "Belly", spine, new Vector3(0f, 0.12f, 0f), new Vector3(0.34f, 0.3f, 0.2f), cloth);
            var chest = Node("Spine_03", spine, new Vector3(0f, 0.28f, 0f)).transform;
            Prim(PrimitiveType.Cube, "Chest", chest, new Vector3(0f, 0.12f, 0f), new Vector3(0.42f, 0.3f, 0.24f), cloth);
            var head = Node("Head", chest, new Vector3(0f, 0.36f, 0f)).transform;
            Prim(PrimitiveType.Sphere, "Skull", head, new Vector3(0f, 0.1f, 0f), Vector3.one * 0.22f, skin);

            for (int side = -1; side <= 1; side += 2)
            {
                string s = side < 0 ? "_L" : "_R";
                var shoulder = Node("Shoulder" + s, chest, new Vector3(0.22f * side, 0.22f, 0f)).transform;
                Prim(PrimitiveType.Cube, "UpperArm", shoulder, new Vector3(0.14f * side, 0f, 0f), new Vector3(0.28f, 0.1f, 0.1f), cloth);
                var elbow = Node("Elbow" + s, shoulder, new Vector3(0.28f * side, 0f, 0f)).transform;
                Prim(PrimitiveType.Cube, "Forearm", elbow, new Vector3(0.13f * side, 0f, 0f), new Vector3(0.26f, 0.09f, 0.09f), skin);

                var thigh = Node("UpperLeg" + s, hips, new Vector3(0.1f * side, 0f, 0f)).transform;
                Prim(PrimitiveType.Cube, "Thigh", thigh, new Vector3(0f, -0.22f, 0f), new Vector3(0.14f, 0.44f, 0.14f), cloth);
                var shin = Node("LowerLeg" + s, thigh, new Vector3(0f, -0.45f, 0f)).transform;
                Prim(PrimitiveType.Cube, "Shin", shin, new Vector3(0f, -0.24f, 0.02f), new Vector3(0.12f, 0.48f, 0.14f), cloth);
            }
            return root;
        }
    }
}
