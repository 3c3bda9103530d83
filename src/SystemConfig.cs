/*
 * Keeps the server list and the session's server choices in shared static fields. Only the list,
 * stored as JSON in PlayerPrefs, outlives the session. GetServerRoot reads both the list and the
 * choice to build the download base URL.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// 系统配置：服务器列表（JSON 存于 PlayerPrefs）与本次会话的服务器选定状态。
/// </summary>
public static class SystemConfig
{
    private const string ServerListKey = "ServerEntryList";

    /// <summary>默认服务器列表（每次取得一份新副本）：一个下载服务器，一个登录服务器。</summary>
    public static List<ServerEntry> DefaultServerEntryList => new List<ServerEntry>
    {
        new ServerEntry { Protocal = "http://", DomainName = "127.0.0.1", Port = 8080, IsWebAPI = false },
        new ServerEntry { Protocal = "http://", DomainName = "127.0.0.1", Port = 80, IsWebAPI = true },
    };

    /// <summary>
    /// Starts as the defaults, so GetServerRoot works before LoadServerList runs.
    /// </summary>
    public static List<ServerEntry> ServerEntryList = DefaultServerEntryList;

    // -1 为自动选定，仅本次会话有效
    public static int SelectedUpdateServerIndex = -1;
    public static int SelectedLoginServerIndex = -1;

    /// <summary>读取 PlayerPrefs 中保存的列表，没有则用默认列表。</summary>
    public static void LoadServerList()
    {
        string json = PlayerPrefs.GetString(ServerListKey, null);
        ServerEntryList = json != null ? JsonConvert.DeserializeObject<List<ServerEntry>>(json) : DefaultServerEntryList;
    }

    /// <summary>保存一份自己的副本，并写入 PlayerPrefs。</summary>
    public static void SaveServerList(List<ServerEntry> list)
    {
        string json = JsonConvert.SerializeObject(list);
        // The JSON round trip gives the active list its own entries, so later edits to the
        // caller's list don't reach it.
        ServerEntryList = JsonConvert.DeserializeObject<List<ServerEntry>>(json);
        PlayerPrefs.SetString(ServerListKey, json);
        PlayerPrefs.Save();
    }

    /// <summary>按条目的 IsWebAPI 选定登录服务器或下载服务器。</summary>
    public static void SetSelectedServer(int index)
    {
        // index must be within ServerEntryList; that entry's IsWebAPI alone decides which of the
        // two choices changes.
        if (ServerEntryList[index].IsWebAPI) SelectedLoginServerIndex = index;
        else SelectedUpdateServerIndex = index;
    }

    /// <summary>
    /// 下载服务器根地址（协议 + 域名 + 端口，端口小于 1000 时省略，无结尾斜杠）。
    /// 未选定时自动选择：内网优先 + 优先级。
    /// </summary>
    public static string GetServerRoot()
    {
        int i = SelectedUpdateServerIndex;
        // A choice counts only if it is in range and points at a download entry. Otherwise
        // intranet entries beat the others, then higher Priority wins, so {intranet, Priority 1}
        // beats {public, Priority 5}. With no download entry at all, the default port-8080 entry
        // is used.
        var entry = i >= 0 && i < ServerEntryList.Count && !ServerEntryList[i].IsWebAPI
            ? ServerEntryList[i]
            : ServerEntryList.Where(e => !e.IsWebAPI).OrderByDescending(e => e.IsIntranet).ThenByDescending(e => e.Priority)
                .FirstOrDefault() ?? DefaultServerEntryList[0];
        return entry.Protocal + entry.DomainName + (entry.Port >= 1000 ? ":" + entry.Port : "");
    }

    public static string GetPlatformName()
    {
        return PlatformUtil.GetName();
    }
}
