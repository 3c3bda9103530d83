/*
 * Chooses a server by fetching the same test file from every candidate in parallel and ranking
 * only the ones that answer successfully. Results stay aligned with the input lists by index, and
 * the return value is an index into them. Intranet entries that respond beat every public entry.
 * Within a group, higher Priority wins and elapsed time breaks ties. When nothing responds, index
 * 0 is returned.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

public static class ServerSpeedTester
{
    public static async Task<int> GetBestServerAsync(
        List<string> serverBaseUrls,
        List<ServerEntry> entries,
        string testFilePath,
        int timeoutSeconds = 5,
        Action<string> onProgress = null)
    {
        // The two lists pair up by index, so null, empty or unequal lists are reported through
        // onProgress and then throw.
        if (serverBaseUrls == null || entries == null
            || serverBaseUrls.Count == 0
            || serverBaseUrls.Count != entries.Count)
        {
            onProgress?.Invoke("测速失败：地址与条目列表不匹配");
            throw new ArgumentException("serverBaseUrls 与 entries 必须一一对应且非空");
        }

        Task<SpeedTestResult>[] tasks = new Task<SpeedTestResult>[serverBaseUrls.Count];
        for (int i = 0; i < serverBaseUrls.Count; i++)
        {
            // Slashes are normalized at the join, so "base/" plus "/probe.bin" gives
            // "base/probe.bin".
            string url = serverBaseUrls[i].TrimEnd('/') + "/" + testFilePath.TrimStart('/');
            onProgress?.Invoke($"[{i}] 开始测速 {url}");
            // All requests start before any is awaited, so the total wait is roughly that of the
            // slowest server or its timeout.
            tasks[i] = TestServerSpeedAsync(url, timeoutSeconds, onProgress);
        }

        SpeedTestResult[] results = await Task.WhenAll(tasks);

        // 在 Success=true 的子集里按 (Priority 降序, ElapsedTime 升序) 取最优；
        // Intranet 条目优先命中。
        int intranetBest = -1;
        float intranetBestTime = float.MaxValue;
        int normalBest = -1;
        float normalBestTime = float.MaxValue;

        // For example, an intranet entry with priority 1 at 300 ms is chosen over a public entry
        // with priority 5 at 20 ms. Between equal priority and equal time, the earlier index is
        // kept because the comparison is strict.
        for (int i = 0; i < results.Length; i++)
        {
            if (!results[i].Success) continue;
            float t = results[i].ElapsedTime;

            if (entries[i].IsIntranet)
            {
                if (intranetBest < 0
                    || entries[i].Priority > entries[intranetBest].Priority
                    || (entries[i].Priority == entries[intranetBest].Priority && t < intranetBestTime))
                {
                    intranetBest = i;
                    intranetBestTime = t;
                }
            }
            else
            {
                if (normalBest < 0
                    || entries[i].Priority > entries[normalBest].Priority
                    || (entries[i].Priority == entries[normalBest].Priority && t < normalBestTime))
                {
                    normalBest = i;
                    normalBestTime = t;
                }
            }
        }

        // A successful intranet entry is used whenever one exists; otherwise the best public entry
        // is used.
        int chosen = intranetBest >= 0 ? intranetBest : normalBest;
        if (chosen < 0)
        {
            chosen = 0;
            onProgress?.Invoke($"所有服务器测速均失败，回退到第 1 个");
        }
        else
        {
            onProgress?.Invoke($"测速完成：选中第 {chosen} 个（{(entries[chosen].IsIntranet ? "内网" : "外网")}, 优先级 {entries[chosen].Priority}）");
        }

        return chosen;
    }

    /// <summary>
    /// ElapsedTime is in milliseconds and is set only when Success is true.
    /// </summary>
    private struct SpeedTestResult
    {
        public bool Success;
        public float ElapsedTime;
    }

    private static async Task<SpeedTestResult> TestServerSpeedAsync(string url, int timeoutSeconds,
        Action<string> onProgress)
    {
        SpeedTestResult result = new SpeedTestResult();
        // realtimeSinceStartup is unaffected by timeScale, and the measured span covers the whole
        // download of the test file.
        float startTime = Time.realtimeSinceStartup;

        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            // UnityWebRequest.timeout is given in seconds.
            request.timeout = timeoutSeconds;

            var operation = request.SendWebRequest();
            while (!operation.isDone)
            {
                await Task.Yield();
            }

            if (request.result == UnityWebRequest.Result.Success)
            {
                result.Success = true;
                result.ElapsedTime = (Time.realtimeSinceStartup - startTime) * 1000;
                onProgress?.Invoke($"[{url}] 成功，耗时 {result.ElapsedTime:F2}ms");
            }
            else
            {
                result.Success = false;
                onProgress?.Invoke($"[{url}] 失败：{request.error}");
            }
        }

        return result;
    }
}
