using UnityEngine;
using UnityEngine.SceneManagement;

namespace GALMETO.Core
{
    /// <summary>The opening scene: the General's briefing, then the truck ride to the front.</summary>
    internal static class BriefingScene
    {
        public static void Build(Scene scene)
        {
        }
    }
}
