// Stand-in for the game's hot-update code: the entry point and the two bootstraps that Main looks up,
// each logging that it ran.
using UnityEngine;

public static class GameEntry
{
    public static void LoadGame() => Debug.Log("[GameEntry] LoadGame");
}

namespace Evridex.OptiWater.Underwater
{
    public static class OptiWaterUnderwaterBootstrap
    {
        public static void Register() => Debug.Log("[OptiWaterUnderwaterBootstrap] Register");
    }
}

namespace PerObjectShadow
{
    public static class PerObjectShadowBootstrap
    {
        public static void Register() => Debug.Log("[PerObjectShadowBootstrap] Register");
    }
}
