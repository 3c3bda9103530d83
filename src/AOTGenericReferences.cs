using System.Collections.Generic;
using UnityEngine;
using YooAsset;

/// <summary>
/// AOT 补充元数据引用类：列出所有需要补充元数据的 AOT 程序集
/// 机制说明：HybridCLR 采用“补充元数据”方案（而不是整体替换元数据）。
/// 实现做法：
/// 1. 本类负责登记需要补充元数据的程序集文件名，如 "System.Core.dll"。
/// 2. RefMethods() 用来放置显式的泛型方法引用。
/// </summary>
public class AOTGenericReferences : MonoBehaviour
{
    /// <summary>
    /// 需要补充 AOT 元数据的程序集清单
    /// </summary>
    public static readonly IReadOnlyList<string> PatchedAOTAssemblyList = new List<string>
    {
        "Newtonsoft.Json.dll",
        "System.Core.dll",
        "Unity.RenderPipelines.Core.Runtime.dll",
        "Unity.RenderPipelines.Universal.Runtime.dll",
        "UnityEngine.CoreModule.dll",
        "UnityEngine.JSONSerializeModule.dll",
        "UnityEngine.UIElementsModule.dll",
        "YooAsset.dll",
        "mscorlib.dll",
    };

    /// <summary>
    /// 显式引用泛型方法的位置
    /// </summary>
    public void RefMethods()
    {
    }
}
