/*
 * Prepares a YooAsset package from a remote host, downloads any changed files, then loads the
 * hot-update assemblies and hands control to their entry point. Start rebuilds the server URL list
 * and awaits AOT metadata loading through a UniversalMetadataLoader on the same GameObject, while
 * OnEnable binds the buttons. Clicking update runs package initialization, version request,
 * manifest load and download in that order, each gated by WaitOperationAsync, which also publishes
 * the running operation in Op so Update can mirror its status. CdnRoot is assigned only in
 * UpdateClicked and is read by both InitPackageAsync and LaunchGameLogic. RemoteService gives
 * YooAsset a primary and a secondary URL for every file.
 */
using HybridCLR;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using YooAsset;

public class Main : LocalUIBase
{
    [SerializeField]
    private string _currentPackageName = "DefaultPackage";
    UniversalMetadataLoader MetaLoader;

    /// <summary>服务器基础 URL 列表（与 SystemConfig.ServerEntryList 一一对应）。</summary>
    public List<string> ServerBaseUrlList = new List<string>();
    /// <summary>
    /// Operation currently awaited by WaitOperationAsync; Update copies its status into lblStatus
    /// every frame, and it is null whenever no wait is active.
    /// </summary>
    private AsyncOperationBase Op;

    private Button btnUpdate;
    private Button btnExit;
    private Button btnStart;
    private Button btnConfig;
    private ConfigUI _configUI;
    private Label lblStatus;
    private ProgressBar pbDownload;
    private VisualElement controlPanel;
    /// <summary>
    /// LaunchGameLogic downloads and loads these in list order, and only the entry named exactly
    /// HotUpdate.dll is searched for the bootstrap types.
    /// </summary>
    private static readonly List<string> HotUpdateDllList = new List<string>
    {
        "StateTreasuryPacket.dll",
        "StateTreasuryModel.dll",
        "HotUpdate.dll",
    };
    private ResourcePackage _package;
    private string YooAssetPrefix = "YooAsset";
    /// <summary>
    /// Built in UpdateClicked as server root + "/" + YooAssetPrefix + "/" + platform name; it
    /// serves as the YooAsset primary host and as the folder the DLLs are fetched from.
    /// </summary>
    private string CdnRoot;

    /// <summary>
    /// Runs before the first scene loads; when the app starts in any scene other than Main, it
    /// loads Main so the launcher is entered from there.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void InitializeGameEntryPoint()
    {
        string targetScene = "Main";
        if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != targetScene)
        {
            Debug.Log($"[EntryPoint] 检测到非初始场景，正在强制跳转至 {targetScene}...");
            UnityEngine.SceneManagement.SceneManager.LoadScene(targetScene);
        }
    }

    private async void Start()
    {
       
        // The server list has to be loaded before ServerEntryList is read below.
        SystemConfig.LoadServerList();
        // 重建 ServerBaseUrlList（与 SystemConfig.ServerEntryList 一一对应）
        ServerBaseUrlList.Clear();
        foreach (var entry in SystemConfig.ServerEntryList)
        {
            ServerBaseUrlList.Add(entry.Protocal + entry.DomainName + "/");
        }

        MetaLoader = GetComponent<UniversalMetadataLoader>();
        // Without the component, metadata loading is skipped silently.
        if (MetaLoader != null)
        {
            await MetaLoader.StartLoadProcess();
        }


    }

    private void Update()
    {
        if (Op != null)
        {
            lblStatus.text = Op.Status.ToString();
        }
    }

    public override void OnEnable()
    {
        base.OnEnable();

        btnUpdate = Root.Q<Button>("btnUpdate");
        btnExit = Root.Q<Button>("btnExit");
        btnStart = Root.Q<Button>("btnStart");
        btnStart.clicked += StartGame;

        btnConfig = Root.Q<Button>("btnConfig");
        // The ConfigUI is searched for once and then cached across later enables.
        if (_configUI == null) _configUI = FindObjectOfType<ConfigUI>();
        // With no ConfigUI in the scene, the button does nothing rather than throwing.
        if (btnConfig != null) btnConfig.clicked += () => _configUI?.Show();

        lblStatus = Root.Q<Label>("lblStatus");
        pbDownload = Root.Q<ProgressBar>("pbDownload");

        controlPanel = Root.Q<VisualElement>("controlPanel");
        btnUpdate.clicked += UpdateClicked;

        btnExit.clicked += () => Application.Quit();
    }

    /// <summary>
    /// Polls every 50 ms and counts only the delays, so the default 15000 ms allows 300 polls.
    /// Returns false on timeout, on any status other than Succeed, or on an exception. A timed-out
    /// operation is not cancelled; it is just no longer awaited.
    /// </summary>
    async Task<bool> WaitOperationAsync(AsyncOperationBase op, string actionName, int timeoutMs = 15000)
    {
        Op = op;
        Debug.Log($"[Process] 开始执行: {actionName}...");
        try
        {
            int waited = 0;
            while (!op.IsDone)
            {
                if (waited >= timeoutMs)
                {
                    Debug.LogError($"[Timeout] {actionName} 超时！");
                    lblStatus.text = $"{actionName} 超时";
                    return false;
                }
                await Task.Delay(50);
                waited += 50;
            }

            if (op.Status != EOperationStatus.Succeed)
            {
                Debug.LogError($"[Failed] {actionName} 失败: {op.Error}");
                lblStatus.text = $"{actionName} 失败";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[Exception] {actionName} 异常: {ex.Message}");
            return false;
        }
        finally
        {
            // Clears Op only if it still holds this operation, so a newer wait that has already
            // replaced Op keeps showing its own status.
            if (Op == op) Op = null;
        }
    }

    // ---------- 检查更新 ----------
    async void UpdateClicked()
    {
        // Update and config stay disabled for the whole sequence. Every failure path re-enables
        // both so the user can retry, and success enables start instead of update.
        btnUpdate.SetEnabled(false);
        btnConfig?.SetEnabled(false);

        // 按服务器 URL 拼 CdnRoot（YooAsset + Platform 后缀）
        CdnRoot = SystemConfig.GetServerRoot() + "/" + YooAssetPrefix + "/" + SystemConfig.GetPlatformName();

        lblStatus.text = "正在初始化资源系统...";

        // On a retry, TryGetPackage reuses the package created by the earlier click.
        YooAssets.Initialize();
        if (!YooAssets.TryGetPackage(_currentPackageName, out _package))
        {
            _package = YooAssets.CreatePackage(_currentPackageName);
        }

        // Initialization must finish before the version request, and the manifest load needs the
        // version that op2 returns.
        var op1 = InitPackageAsync();
        if (!await WaitOperationAsync(op1, "资源初始化"))
        {
            btnUpdate.SetEnabled(true);
            btnConfig?.SetEnabled(true);
            return;
        }
        if (op1.Status != EOperationStatus.Succeed)
        {
            lblStatus.text = "初始化失败: " + op1.Error;
            btnUpdate.SetEnabled(true);
            btnConfig?.SetEnabled(true);
            return;
        }

        var op2 = _package.RequestPackageVersionAsync();
        if (!await WaitOperationAsync(op2, "获取版本"))
        {
            btnUpdate.SetEnabled(true);
            btnConfig?.SetEnabled(true);
            return;
        }
        if (op2.Status != EOperationStatus.Succeed)
        {
            lblStatus.text = "获取版本失败";
            btnUpdate.SetEnabled(true);
            btnConfig?.SetEnabled(true);
            return;
        }

        var packVersion = op2.PackageVersion;
        var manifestOption = new LoadPackageManifestOptions(packVersion, 60);

        var op3 = _package.LoadPackageManifestAsync(manifestOption);
        if (!await WaitOperationAsync(op3, "更新清单"))
        {
            btnUpdate.SetEnabled(true);
            btnConfig?.SetEnabled(true);
            return;
        }
        if (op3.Status != EOperationStatus.Succeed)
        {
            lblStatus.text = "获取资源清单失败";
            btnUpdate.SetEnabled(true);
            btnConfig?.SetEnabled(true);
            return;
        }

        // Download reports success at once when the manifest needs no new files.
        if (!await Download())
        {
            lblStatus.text = "资源下载失败";
            btnUpdate.SetEnabled(true);
            btnConfig?.SetEnabled(true);
            return;
        }

        lblStatus.text = "检查更新全部完成！";
        btnStart.SetEnabled(true);
        btnConfig?.SetEnabled(true);
    }
    #region 更新资源

    /// <summary>
    /// Uses host-play mode with no built-in file system, so every file comes from the remote hosts
    /// and is cached under persistentDataPath/CacheFiles. Files are tried at CdnRoot first and then
    /// at a fixed fallback host that has the same platform suffix. _package and CdnRoot must
    /// already be set.
    /// </summary>
    InitializePackageOperation InitPackageAsync()
    {
        string fallbackHostServer = "https://assets.example/YooAsset/" + SystemConfig.GetPlatformName();
        IRemoteService deliveryRemote = new RemoteService(CdnRoot, fallbackHostServer);
        string sandboxRoot = Application.persistentDataPath;
        var fileSystemParameters = FileSystemParameters.CreateDefaultSandboxFileSystemParameters(deliveryRemote, Path.Combine(sandboxRoot, "CacheFiles"));
        fileSystemParameters.AddParameter(EFileSystemParameter.FILE_VERIFY_LEVEL, EFileVerifyLevel.Low);
        var initParameters = new HostPlayModeOptions();
        initParameters.BuiltinFileSystemParameters = null;
        initParameters.CacheFileSystemParameters = fileSystemParameters;

        return _package.InitializePackageAsync(initParameters);
    }

    async Task<bool> Download()
    {
        // Up to 10 files download at once, and each failed file is retried up to 3 times.
        int downloadingMaxNum = 10;
        int failedTryAgain = 3;
        var downloaderOptions = new ResourceDownloaderOptions(downloadingMaxNum, failedTryAgain);
        ResourceDownloaderOperation downloader = _package.CreateResourceDownloader(downloaderOptions);
        if (downloader.TotalDownloadCount == 0)
            return true;
       
        downloader.DownloadCompleted += OnDownloadFinishFunction;
        downloader.DownloadError += OnDownloadErrorFunction;
        downloader.DownloadProgressChanged += OnDownloadUpdateFunction;
        downloader.DownloadFileStarted += OnDownloadFileBeginFunction;
        downloader.StartDownload();

        await downloader;
        // Completion is awaited first; the result then depends only on the operation's final
        // status.
        return downloader.Status == EOperationStatus.Succeed;
    }

    private void OnDownloadFinishFunction(DownloadCompletedEventArgs data)
    {
        // Only success writes the label; the failure text is set by UpdateClicked.
        if (data.Succeeded == true)
        {

            lblStatus.text = "下载完成";
        }
    }

    private void OnDownloadErrorFunction(DownloadErrorEventArgs data)
    {

    }

    private void OnDownloadFileBeginFunction(DownloadFileStartedEventArgs data)
    {

    }

    private void OnDownloadUpdateFunction(DownloadProgressChangedEventArgs data)
    {
        // Sizes are shown in MB via FormatBytes.
        lblStatus.text = "更新下载中，一共" + FormatBytes(data.TotalDownloadBytes) + "，已下载" + FormatBytes(data.CurrentDownloadBytes);

        // Progress is a 0–1 fraction scaled to 0–100, so 0.25 fills a quarter of a bar with the
        // default range.
        pbDownload.value = data.Progress * 100;
    }

    #endregion

    #region 开始游戏

    private void StartGame()
    {
        // The button stays disabled after launch; LaunchGameLogic re-enables it only when a DLL
        // download fails.
        btnStart.SetEnabled(false);
        LaunchGameLogic();
    }

    /// <summary>
    /// Fetches each assembly directly from CdnRoot over HTTP rather than through YooAsset, loads it
    /// with its pdb when one exists, then calls static Register on two bootstrap types and static
    /// LoadGame on GameEntry. It stops at the first DLL that fails to download, and assemblies
    /// loaded before that point stay loaded.
    /// </summary>
    async void LaunchGameLogic()
    {
        lblStatus.text = "正在加载热更组件...";
        string dllRoot = $"{CdnRoot}/";
        Assembly hotUpdateAssembly = null;
        foreach (var dllName in HotUpdateDllList)
        {
            byte[] dllBytes = await DownloadDllBytes(dllRoot + dllName);
            if (dllBytes == null)
            {
                lblStatus.text = $"热更组件下载失败：{dllName}";
                btnStart.SetEnabled(true);
                return;
            }

            // 加载 pdb（vendor DLL 无 pdb 时跳过，不影响加载；仅丢失源码行号）
            string pdbName = Path.ChangeExtension(dllName, ".pdb");
            // A missing pdb comes back as null, so loading continues without symbols;
            // DownloadDllBytes still logs an error for it.
            byte[] pdbBytes = await DownloadDllBytes(dllRoot + pdbName);
            Assembly loaded;
            if (pdbBytes != null)
            {
                loaded = Assembly.Load(dllBytes, pdbBytes);
                Debug.Log($"[HotUpdate] 已加载 {dllName}（含 pdb 符号）");
            }
            else
            {
                loaded = Assembly.Load(dllBytes);
                Debug.LogWarning($"[HotUpdate] {dllName} 未找到 {pdbName}，堆栈将无行号");
            }

            if (dllName == "HotUpdate.dll")
            {
                // Kept so the bootstrap types below are looked up only in this assembly.
                hotUpdateAssembly = loaded;
            }
        }

        // 在 HotUpdate.dll 加载完成后挂载水下后处理组件（反射调用 Register 静态方法）
        if (hotUpdateAssembly != null)
        {
            var bootstrapType = hotUpdateAssembly.GetType("Evridex.OptiWater.Underwater.OptiWaterUnderwaterBootstrap");
            if (bootstrapType != null)
            {
                // GetMethod finds only a public method with this name. A missing method is skipped
                // quietly, and Invoke(null, null) requires it to be static and take no parameters.
                var registerMethod = bootstrapType.GetMethod("Register");
                registerMethod?.Invoke(null, null);

            }
            else
            {
                Debug.LogError("[HotUpdate] 找不到 OptiWaterUnderwaterBootstrap 类型，水下后处理未挂载");
            }

            var posType = hotUpdateAssembly.GetType("PerObjectShadow.PerObjectShadowBootstrap");
            if (posType != null)
            {
                var posRegister = posType.GetMethod("Register");
                posRegister?.Invoke(null, null);

            }
            else
            {
                Debug.LogError("[HotUpdate] 找不到 PerObjectShadowBootstrap 类型，单物体阴影未挂载");
            }
        }

        // The assembly-qualified name resolves against the loaded assembly whose simple name is
        // HotUpdate.
        Type type = Type.GetType("GameEntry, HotUpdate");
        if (type != null)
        {
            MethodInfo method = type.GetMethod("LoadGame");
            method?.Invoke(null, null);
        }
        else
        {
            Debug.LogError("[HotUpdate] 加载完 DLL 后仍找不到 GameEntry 类型");
        }
    }

    /// <summary>
    /// Yields until the request completes, with no timeout set. It returns null for any result
    /// other than Success, so callers treat null as a failed fetch.
    /// </summary>
    async Task<byte[]> DownloadDllBytes(string file)
    {
        Debug.Log($"[HotUpdate] 正在下载 DLL: {file}");
        using (UnityWebRequest request = UnityWebRequest.Get(file))
        {
            var operation = request.SendWebRequest();
            while (!operation.isDone)
            {
                await Task.Yield();
            }

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[HotUpdate] DLL 下载失败: {request.error}");
                return null;
            }

            return request.downloadHandler.data;
        }
    }

    #endregion

    /// <summary>
    /// Divides by 1024 twice, so 5,242,880 bytes gives "5.00 MB".
    /// </summary>
    private string FormatBytes(long bytes)
    {
        double mb = bytes / 1024d / 1024d;
        return string.Format("{0:F2} MB", mb);
    }
}

/// <summary>提供 YooAsset 远端资源地址（主地址 + 备用地址）。</summary>
public class RemoteService : IRemoteService
{
    private readonly string _defaultHostServer;
    private readonly string _fallbackHostServer;
    public RemoteService(string defaultHostServer, string fallbackHostServer)
    {
        _defaultHostServer = defaultHostServer;
        _fallbackHostServer = fallbackHostServer;

    }
    /// <summary>
    /// Returns two candidates for each file, primary first and fallback second, each built as host
    /// + "/" + fileName.
    /// </summary>
    IReadOnlyList<string> IRemoteService.GetRemoteUrls(string fileName)
    {
        List<string> urls = new List<string>();
        urls.Add($"{_defaultHostServer}/{fileName}");
        urls.Add($"{_fallbackHostServer}/{fileName}");
        return urls;
    }
}
