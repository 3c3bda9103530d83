/*
 * While enabled, turns off tree and foliage drawing on every terrain, inactive ones included, and
 * turns it back on when disabled. It also switches fog density between two fixed values.
 */
using UnityEngine;

/// <summary>
/// 地形树木/植被绘制开关控制
/// 在启用/停用时切换所有 Terrain 的树木与植被，并调整雾密度。
/// </summary>
public class TerrainTreeToggle : MonoBehaviour
{
    /// <summary>
    /// 启用时：所有地形停止绘制树木/植被，降低雾密度
    /// </summary>
    private void OnEnable()
    {
        Terrain[] terrains = FindObjectsByType<Terrain>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var t in terrains) t.drawTreesAndFoliage = false;

        // Fog is set to a fixed value rather than saved and restored, so disabling sets 0.0005
        // whatever the value was before.
        RenderSettings.fogDensity = 0.0001f;
    }

    /// <summary>
    /// 停用时：恢复树木/植被绘制。
    /// </summary>
    private void OnDisable()
    {
        Terrain[] terrains = FindObjectsByType<Terrain>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var t in terrains) t.drawTreesAndFoliage = true;

        RenderSettings.fogDensity = 0.0005f;
    }
}
