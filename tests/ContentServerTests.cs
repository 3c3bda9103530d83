/*
 * Integration tests that drive the launcher scene through Launch against HTTP content servers,
 * asserting on UI elements, the captured log, the cache folder and the static server selections in
 * SystemConfig. Served is the class fixture, so xUnit creates it once for this class: the same
 * folder is served on ports 8080 and 80 for every test here and closed after the last one. Tests
 * that need an unreachable or partial server point a row at port 1001 or 1002, where nothing
 * listens except the short-lived listener one test starts. Each test starts its own Launch, which
 * gives it a new temporary data path and clears both selected indices.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>The content server on the default download and login servers' addresses.</summary>
public sealed class Served : IDisposable
{
    /// <summary>
    /// Both prefixes serve ContentServer.Folder from this one listener.
    /// </summary>
    readonly HttpListener _listener = ContentServer.Serve(ContentServer.Folder, "http://127.0.0.1:8080/", "http://127.0.0.1:80/");
    public void Dispose() => _listener.Close();
}

public class ContentServerTests : IClassFixture<Served>
{
    /// <summary>
    /// Waits for the completion status text, so this helper suits only checks that succeed; a
    /// failing check keeps Until pumping until its 30 second limit.
    /// </summary>
    static void UpdateCheck(Launch run)
    {
        run.Click("btnUpdate");
        run.Until(() => run.Q<Label>("lblStatus").text == "检查更新全部完成！");
    }

    /// <summary>
    /// Relies on the click disabling the button until the test ends; if the button stays enabled,
    /// Until returns without running a single frame.
    /// </summary>
    static void SpeedTest(Launch run, string button)
    {
        run.Click(button);
        run.Until(() => run.Q<Button>(button).enabledInHierarchy);
    }

    [Fact]
    public void UpdateCheckDownloadsWhatTheCacheLacks()
    {
        string dataPath;
        using (var run = new Launch())
        {
            UpdateCheck(run);
            Assert.True(run.Q<Button>("btnStart").enabledInHierarchy);
            Assert.Equal(100f, run.Q<ProgressBar>("pbDownload").value);
            // Captured while the run is live so the restart can reuse the same cache folder
            // instead of a new temporary one.
            dataPath = Application.persistentDataPath;
        }
        // Exactly these two files with these byte sizes must be in the cache; sorting by name
        // makes the comparison independent of the order GetFiles returns.
        Assert.Equal(new[] { ("scene.bundle", 8192L), ("ui.bundle", 4096L) },
            new DirectoryInfo(Path.Combine(dataPath, "CacheFiles")).GetFiles().Select(f => (f.Name, f.Length)).OrderBy(f => f.Name));

        using (var restarted = new Launch(dataPath: dataPath))
        {
            UpdateCheck(restarted);
            // A progress of 0 on the second check shows that nothing was downloaded, since the
            // cache already held both bundles.
            Assert.Equal(0f, restarted.Q<ProgressBar>("pbDownload").value);
        }
    }

    [Fact]
    public void UpdateCheckWithNoVersionAnswerOrAMissingBundleFailsAndCanBeRetried()
    {
        using var run = new Launch();
        run.Click("btnConfig");
        // Points the first row at port 1001, where nothing listens yet, so fetching the version
        // fails.
        run.Set("tfPort", 0, "1001");
        run.Click("btnSave");
        run.Click("btnUpdate");
        // Waits for the button to come back rather than for the completion text, which a failed
        // check never shows.
        run.Until(() => run.Q<Button>("btnUpdate").enabledInHierarchy);
        Assert.Equal("获取版本 失败", run.Q<Label>("lblStatus").text);
        Assert.False(run.Q<Button>("btnStart").enabledInHierarchy);

        // The copied folder has the version file, the manifest and ui.bundle but not scene.bundle,
        // so the retry gets past the version and manifest and then fails while downloading.
        string platform = Path.Combine("YooAsset", "StandaloneLinux64"), folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, platform));
        foreach (var file in new[] { "PackageManifest_DefaultPackage.version", "PackageManifest_DefaultPackage_1.0.0.bytes", "ui.bundle" })
            File.Copy(Path.Combine(ContentServer.Folder, platform, file), Path.Combine(folder, platform, file));
        // The listener on 1001 exists only for the retry; the using block closes it once the
        // button is enabled again.
        using (ContentServer.Serve(folder, "http://127.0.0.1:1001/"))
        {
            run.Click("btnUpdate");
            run.Until(() => run.Q<Button>("btnUpdate").enabledInHierarchy);
        }
        Assert.Equal("资源下载失败", run.Q<Label>("lblStatus").text);
        Assert.False(run.Q<Button>("btnStart").enabledInHierarchy);
    }

    [Fact]
    public void StartGameLoadsTheHotUpdateDllsAndRunsTheirEntries()
    {
        using var run = new Launch();
        UpdateCheck(run);
        run.Click("btnStart");
        run.Until(() => run.Log.Contains("[GameEntry] LoadGame"));
        // Three hot update DLLs must each be logged as loaded together with their pdb symbols.
        Assert.Equal(3, Regex.Matches(run.Log, "（含 pdb 符号）").Count);
        Assert.Contains("[OptiWaterUnderwaterBootstrap] Register", run.Log);
        Assert.Contains("[PerObjectShadowBootstrap] Register", run.Log);
    }

    [Fact]
    public void DownloadSpeedTestPicksReachableThenIntranetOverPriority()
    {
        using var run = new Launch();
        run.Click("btnConfig");
        run.Click("btnAddServer");
        // Row 2 is the added row; turning off WebAPI makes it a download server, and port 1001
        // makes it unreachable despite its top priority of 9.
        run.Set("tfProtocal", 2, "http://");
        run.Set("tglWebApi", 2, "false");
        run.Set("tfPort", 2, "1001");
        run.Set("tfPriority", 2, "9");

        SpeedTest(run, "btnTestUpdate");
        Assert.Equal(0, SystemConfig.SelectedUpdateServerIndex);
        // The unreachable row loses to row 0, which is also the only row that gets the selected
        // style.
        Assert.Contains("row-selected", run.Q<VisualElement>("veRow", 0).classes);

        // Row 2 is now reachable, has the lower priority (0 against 5) and is marked intranet, so
        // it wins: being on the intranet outranks priority.
        run.Set("tfPort", 2, "8080");
        run.Set("tfPriority", 2, "0");
        run.Set("tfPriority", 0, "5");
        run.Set("tglIntranet", 2, "true");
        SpeedTest(run, "btnTestUpdate");
        Assert.Equal(2, SystemConfig.SelectedUpdateServerIndex);
        // The download speed test leaves the login selection untouched.
        Assert.Equal(-1, SystemConfig.SelectedLoginServerIndex);
    }

    [Fact]
    public void DownloadSpeedTestWithEveryServerFailingOrNoRows()
    {
        using var run = new Launch();
        run.Click("btnConfig");
        // Both download rows are made unreachable (1001 and 1002); row 1 is the WebAPI row and is
        // not tested.
        run.Set("tfPort", 0, "1001");
        run.Click("btnAddServer");
        run.Set("tglWebApi", 2, "false");
        run.Set("tfPort", 2, "1002");
        run.Set("tfPriority", 2, "9");

        SpeedTest(run, "btnTestUpdate");
        // When every download server fails, the first row (index 0) is chosen as a fallback and
        // the label says so.
        Assert.Contains("所有服务器测速均失败，回退到第 1 个", run.Q<Label>("lblProgress").text);
        Assert.Equal(0, SystemConfig.SelectedUpdateServerIndex);

        // Row 2 is deleted before row 0 so that the earlier deletion does not shift the later
        // index; only the WebAPI row is left.
        run.Click("btnRowDelete", 2);
        run.Click("btnRowDelete", 0);
        // With no download rows the message is set during the click itself, so no frames are
        // needed before reading the label.
        run.Click("btnTestUpdate");
        Assert.Equal("没有可用的下载服务器（IsWebAPI==false），无法测速。\n", run.Q<Label>("lblProgress").text);
    }

    [Fact]
    public void LoginSpeedTestLeavesThePortOut()
    {
        using var run = new Launch();
        run.Click("btnConfig");
        // The login row gets port 8080, yet the tested URL below has no port, so the request goes
        // to the fixture's port 80 listener.
        run.Set("tfPort", 1, "8080");

        SpeedTest(run, "btnTestLogin");
        Assert.Contains("[http://127.0.0.1/speedtest.bin] 成功", run.Q<Label>("lblProgress").text);
        // Only the login slot is set, to the tested row.
        Assert.Equal((-1, 1), (SystemConfig.SelectedUpdateServerIndex, SystemConfig.SelectedLoginServerIndex));
    }
}
