using UnityEngine;
using UnityEngine.SceneManagement;

namespace GALMETO.Core
{
    /// <summary>The run scene: the player, the game's managers, the endless level and its maps.</summary>
    internal static class MainScene
    {
        public static void Build(Scene scene)
        {
        }
    }
}
