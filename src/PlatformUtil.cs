/*
 * Returns the build folder name for the running platform: OSXPlayer or OSXEditor gives
 * StandaloneOSX, and any platform not listed, Windows among them, falls to StandaloneWindows64.
 */
using UnityEngine;

public static class PlatformUtil
{
    /// <summary>
    /// 当前平台目录名（编辑器按其桌面平台算）
    /// </summary>
    public static string GetName()
    {
        switch (Application.platform)
        {
            case RuntimePlatform.Android: return "Android";
            case RuntimePlatform.IPhonePlayer: return "iOS";
            case RuntimePlatform.WebGLPlayer: return "WebGL";
            case RuntimePlatform.OSXPlayer:
            case RuntimePlatform.OSXEditor: return "StandaloneOSX";
            case RuntimePlatform.LinuxPlayer:
            case RuntimePlatform.LinuxEditor: return "StandaloneLinux64";
            default: return "StandaloneWindows64";
        }
    }
}
