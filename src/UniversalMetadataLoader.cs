/*
 * Reads AOT metadata images for a fixed set of assemblies from StreamingAssets/AOTMeta/<platform
 * dir>/<name>.bytes and registers each with HybridCLR in SuperSet mode. UnityWebRequest is used
 * because StreamingAssets cannot be read as plain files on every platform. A file that fails to
 * load is logged and skipped, and the loop moves on to the next one.
 */
using HybridCLR;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

public class UniversalMetadataLoader : MonoBehaviour
{
    /// <summary>
    /// Names are listed without extension; ".bytes" is appended when each file is read.
    /// </summary>
    private static List<string> AOTMetaDlls = new List<string>
    {
        "mscorlib",
        "System",
        "System.Core",
        "UnityEngine.CoreModule",
        "LiteNetLib",
    };

    // 获取当前构建裁剪目录名（自动适配所有平台）
    private static string GetStripPlatformDir()
    {
        // The returned name must match a folder under StreamingAssets/AOTMeta.
        return PlatformUtil.GetName();
    }

    public async Task StartLoadProcess()
    {
        string platformDir = GetStripPlatformDir();
        foreach (var dllName in AOTMetaDlls)
        {
            string fileName = dllName + ".bytes";
            byte[] dllBytes = null;

            string path = Path.Combine(Application.streamingAssetsPath, "AOTMeta", platformDir, fileName);
            using (UnityWebRequest request = UnityWebRequest.Get(path))
            {
                var operation = request.SendWebRequest();
                while (!operation.isDone) await Task.Yield();
                if (request.result == UnityWebRequest.Result.Success) dllBytes = request.downloadHandler.data;
                else Debug.LogError($"[Metadata] 网络读取失败 ({Application.platform}): {path} - {request.error}");
            }

            if (dllBytes != null)
            {
                // The result code is only logged, so a failed registration does not stop the
                // remaining assemblies.
                LoadImageErrorCode err = RuntimeApi.LoadMetadataForAOTAssembly(dllBytes, HomologousImageMode.SuperSet);
                Debug.Log($"[Metadata] 补充 {dllName} 结果: {err}");
            }
        }
    }

}
