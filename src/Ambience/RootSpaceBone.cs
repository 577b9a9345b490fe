using UnityEngine;

namespace GALMETO.Ambience
{
    /// <summary>
    /// A bone captured relative to its root, posed by root-relative angles
    /// applied in root space, so the same numbers mean the same pose in any
    /// orientation of the figure.
    /// </summary>
    public struct RootSpaceBone
    {
        public Transform T;

        public Quaternion Rest;

        public bool Valid => T != null;

        public static RootSpaceBone Capture(Transform root, string name)
        {
            Transform t = FindDeep(root, name);
            return new RootSpaceBone
            {
                T = t,
                Rest = t != null ? Quaternion.Inverse(root.rotation) * t.rotation : Quaternion.identity
            };
        }

        public void Set(Transform root, float pitch, float roll, float yaw = 0f)
        {
            if (T == null) return;
            // Order of application: roll about root forward first, then pitch about root right,
            // then yaw about root up, all on top of the rest pose.
            Quaternion local = Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(pitch, Vector3.right)
                               * Quaternion.AngleAxis(roll, Vector3.forward) * Rest;
            // Sets a world rotation, which overrides whatever the parent bones did this frame.
            T.rotation = root.rotation * local;
        }

        /// <summary>Depth-first search of the hierarchy below root.</summary>
        public static Transform FindDeep(Transform root, string name)
        {
            // Returns the first match in depth-first order, so a duplicate name deeper in the
            // hierarchy is never found.
            if (root.name == name) return root;
            foreach (Transform child in root)
            {
                Transform found = FindDeep(child, name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
