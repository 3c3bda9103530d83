using LiteNetLib;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// AOT 引用占位（用于在 iOS/IL2CPP 环境主动保留泛型实例化，避免裁剪导致 MissingMethodException）
/// </summary>
public class AOTRef : MonoBehaviour
{
    /// <summary>
    /// Start and Update do nothing. The class exists for the type references in iOSRef.
    /// </summary>
    void Start()
    {
    }

    void Update()
    {
    }

    /// <summary>
    /// AOT 引用触发器：显式引用类型和泛型方法，确保 IL2CPP 生成对应 AOT 实例化
    /// </summary>
    private void iOSRef()
    {
        // List<int> 强制 AOT 泛型实例化
        System.GC.KeepAlive(new List<int>());

        // Dictionary<int, object> 强制 AOT 泛型实例化
        System.GC.KeepAlive(new Dictionary<int, object>());

        // LiteNetLib 主类型引用
        System.GC.KeepAlive(typeof(NetManager));
    }
}
