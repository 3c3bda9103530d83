/*
 * Tests of the launcher scene itself: sending another first scene to Main, the metadata loader's
 * log, exiting, opening the config panel, editing and restoring the server list, picking a server
 * by hand and clearing the cache. Each test creates its own Launch and reads the UI, the captured
 * log or SystemConfig. The metadata test changes a file under streamingAssetsPath and puts its
 * bytes back in a finally block, so later tests still find it unchanged.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void AnotherFirstSceneIsSentToMainAndTheLauncherComesUp()
    {
        using var run = new Launch("Other");
        Assert.Equal("Main", SceneManager.GetActiveScene().name);
        // Print lists the visible UI, so the update button is present while the config panel is
        // still hidden.
        Assert.Contains("btnUpdate: 检查更新", run.Player.Print());
        Assert.DoesNotContain("veConfig", run.Player.Print());

        // The metadata line logged last marks the end of loading, so the URL list is checked only
        // after that.
        run.Until(() => run.Log.Contains("补充 LiteNetLib"));
        // Both default rows give the same port-less base URL, although their ports are 8080 and
        // 80.
        Assert.Equal(new[] { "http://127.0.0.1/", "http://127.0.0.1/" }, Object.FindObjectOfType<Main>().ServerBaseUrlList);
    }

    [Fact]
    public void MetadataLoaderLogsEachResultAndMissingFiles()
    {
        using (var run = new Launch())
        {
            run.Until(() => run.Log.Contains("补充 LiteNetLib"));
            // A clean run logs five successful metadata results.
            Assert.Equal(5, Regex.Matches(run.Log, "结果: OK").Count);
        }
        string file = Path.Combine(Application.streamingAssetsPath, "AOTMeta", PlatformUtil.GetName(), "System.bytes");
        byte[] original = File.ReadAllBytes(file);
        try
        {
            // Three arbitrary bytes are not a valid image, so the loader reports BAD_IMAGE for
            // this entry and still goes on to the last entry.
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            using (var run = new Launch())
            {
                run.Until(() => run.Log.Contains("补充 LiteNetLib"));
                Assert.Contains("补充 System 结果: BAD_IMAGE", run.Log);
            }
            // Once the file is deleted, the read fails and no result line for System is written;
            // the finally block writes it back.
            File.Delete(file);
            using (var run = new Launch())
            {
                run.Until(() => run.Log.Contains("补充 LiteNetLib"));
                Assert.Contains("Error: [Metadata] 网络读取失败", run.Log);
                Assert.DoesNotContain("补充 System 结果", run.Log);
            }
        }
        finally { File.WriteAllBytes(file, original); }
    }

    [Fact]
    public void ExitQuits()
    {
        using var run = new Launch();
        run.Click("btnExit");
        Assert.True(run.Player.Quit);
    }

    [Fact]
    public void ConfigPanelOpensWithThePlatformAndCloses()
    {
        using var run = new Launch();
        run.Click("btnConfig");
        Assert.Equal(DisplayStyle.Flex, run.Q<VisualElement>("veConfig").style.display);
        Assert.Equal("当前平台目录名: StandaloneLinux64", run.Q<Label>("lblPlatform").text);
        // With both indices at -1 the label shows automatic selection for both categories.
        Assert.Equal("下载服务器: 自动（内网优先 + 优先级）\n登录服务器: 自动（内网优先 + 优先级）", run.Q<Label>("lblSelected").text);

        run.Click("btnConfigClose");
        Assert.Equal(DisplayStyle.None, run.Q<VisualElement>("veConfig").style.display);
    }

    [Fact]
    public void ServerListIsEditedSavedAndRestored()
    {
        using var run = new Launch();
        run.Click("btnConfig");
        run.Click("btnAddServer");
        run.Set("tfDomain", 2, "added.test");
        run.Set("tglWebApi", 2, "false");
        // This text is not a number; after saving, row 0 keeps its earlier port 8080.
        run.Set("tfPort", 0, "not a port");
        // Row 1 is the default WebAPI row; deleting it moves the added row to index 1, and the
        // added row saves with port 80.
        run.Click("btnRowDelete", 1);
        run.Click("btnSave");

        SystemConfig.LoadServerList();
        Assert.Equal(new[] { ("127.0.0.1", 8080, false), ("added.test", 80, false) },
            SystemConfig.ServerEntryList.Select(e => (e.DomainName, e.Port, e.IsWebAPI)));

        run.Click("btnSelectCurrent", 1);
        // Restore brings back the two default rows, clears both selections, including the one just
        // made, and removes every row highlight.
        run.Click("btnRestore");
        SystemConfig.LoadServerList();
        Assert.Equal(new[] { (8080, false), (80, true) }, SystemConfig.ServerEntryList.Select(e => (e.Port, e.IsWebAPI)));
        Assert.Equal((-1, -1), (SystemConfig.SelectedUpdateServerIndex, SystemConfig.SelectedLoginServerIndex));
        Assert.DoesNotContain("row-selected", run.Player.Print());
    }

    [Fact]
    public void ServerChosenByHandIsShownAndLeavesTheOtherCategory()
    {
        using var run = new Launch();
        run.Click("btnConfig");
        // Row 1 is the WebAPI row, so only the login slot is set and the label names its domain.
        run.Click("btnSelectCurrent", 1);

        Assert.Equal((-1, 1), (SystemConfig.SelectedUpdateServerIndex, SystemConfig.SelectedLoginServerIndex));
        Assert.Equal("下载服务器: 自动（内网优先 + 优先级）\n登录服务器: 127.0.0.1", run.Q<Label>("lblSelected").text);
        Assert.DoesNotContain("row-selected", run.Q<VisualElement>("veRow", 0).classes);
        Assert.Contains("row-selected", run.Q<VisualElement>("veRow", 1).classes);
    }

    [Fact]
    public void ClearCacheDeletesTheCacheFolderOrSaysItIsMissing()
    {
        using var run = new Launch();
        string cache = Path.Combine(Application.persistentDataPath, "CacheFiles");
        // The folder is created by hand so that the first clear has something to delete, including
        // a file inside it.
        Directory.CreateDirectory(cache);
        File.WriteAllText(Path.Combine(cache, "a.bundle"), "x");
        run.Click("btnConfig");

        run.Click("btnClear");
        Assert.False(Directory.Exists(cache));
        Assert.Equal("本地物理缓存已清空", run.Q<Label>("lblHint").text);

        run.Click("btnClear");
        // A second clear finds no folder and reports that instead of failing.
        Assert.Equal("本地缓存目录不存在", run.Q<Label>("lblHint").text);
    }
}
