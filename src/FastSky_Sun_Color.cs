/*
 * Sets a Light's intensity and colour, plus the scene's ambient intensity, each frame from how
 * high the light direction sits above the horizon. It also runs in edit mode.
 */
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// 阳光颜色：根据天体朝向形成日出/黄昏色差与整体明暗变化
/// </summary>
[ExecuteAlways]
public class FastSky_Sun_Color : MonoBehaviour
{
    #region 自定义变量

    /// <summary>光照引用（缓存避免每帧 GetComponent）</summary>
    private Light _light;

    /// <summary>白天颜色</summary>
    [SerializeField] private Color dayColour;

    /// <summary>黄昏颜色</summary>
    [SerializeField] private Color eveningColour;

    /// <summary>基准强度</summary>
    [SerializeField] private float sunIntensity = 5f;

    #endregion

    #region Unity 生命周期

    private void Update()
    {
        // The Light component is looked up lazily and then cached.
        if (_light == null) _light = GetComponent<Light>();

        // 光照反方向与 world-up 的点乘：太阳越高值越靠近 +1，越低值越靠近 -1
        float forwardUpDot = Vector3.Dot(-transform.forward, Vector3.up);

        // 白日权重（接近 1 为白天）
        float dayWeight = Mathf.Clamp(forwardUpDot + 0.9f, 0.0f, 1.0f);

        // 地平线附近的权重（越接近地平线越大）
        float horizonPosWeight = (1f - Mathf.Clamp01(forwardUpDot)) * Mathf.Clamp01(Mathf.Sign(forwardUpDot));
        // Worked values: at dot 0.2, pos is 0.8 and neg is 0; at dot -0.5, pos is 0 and neg is
        // 0.5.
        float horizonNegWeight = (1f - Mathf.Clamp01(-forwardUpDot)) * Mathf.Clamp01(Mathf.Sign(-forwardUpDot));

        // 对边缘做平滑增强（5 次方并与平滑步进组合）
        horizonPosWeight = Mathf.Pow(math.smoothstep(0f, 0.9f, horizonPosWeight), 5f);
        horizonNegWeight = Mathf.Pow(horizonNegWeight, 5f);

        // 以白天权重衰减方向光强度
        _light.intensity = Mathf.Lerp(0.1f, sunIntensity, Mathf.Pow(dayWeight, 5f));

        // 颜色随地平线权重在两种天色间过渡
        _light.color = Color.Lerp(dayColour, eveningColour, horizonPosWeight + horizonNegWeight);

        // 简易环境光随方向光的反向关系
        RenderSettings.ambientIntensity = Mathf.Lerp(2.5f, 1f, Mathf.Pow(dayWeight, 5f));
    }

    #endregion
}
