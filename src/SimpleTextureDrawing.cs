using UnityEngine;

/// <summary>
/// 简易贴图 UI 调试显示（OnGUI）
/// </summary>
public class SimpleTextureDrawing : MonoBehaviour
{
    #region 变量区

    /// <summary>绘制用材质</summary>
    public Material aMaterial;

    /// <summary>待显示的 RT 数组</summary>
    public RenderTexture[] aTextures;

    #endregion

    #region 功能/方法区

    /// <summary>
    /// 在 OnGUI 中于屏幕右侧绘制两张调试贴图
    /// </summary>
    private void OnGUI()
    {
        // aTextures needs at least two elements. Each slot is 300 px square at the right edge; the
        // second starts at y 302, below the first. Only the repaint event draws.
        if (Event.current.type != EventType.Repaint) return;
        Graphics.DrawTexture(new Rect(Screen.width - 300, -2, 300, 300), aTextures[0], aMaterial);
        Graphics.DrawTexture(new Rect(Screen.width - 300, 302, 300, 300), aTextures[1], aMaterial);
    }

    #endregion
}
