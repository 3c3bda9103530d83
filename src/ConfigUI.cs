/*
 * Keeps an editable copy of the server list in a UI Toolkit panel, saves it through SystemConfig,
 * and picks download and login servers either by hand or by speed test. Setup runs once: OnEnable
 * queues it on the root's scheduler, or Show calls it directly. It looks up the controls,
 * deep-copies SystemConfig.ServerEntryList into _entries and wires the buttons. Row fields write
 * straight into _entries by their captured index. Save, Restore, SelectCurrent and both speed
 * tests push _entries back with SaveServerList before any selection changes. The selected indices
 * live in SystemConfig and point into that list, so RebuildList and RefreshSelected are re-run
 * after each change to redraw the highlights and labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using YooAsset;

/// <summary>
/// Config 设置面板

/// 需求：
/// 1. 服务器列表（协议 / 域名 / 端口 / IsIntranet / IsDebugServer / IsWebAPI / 优先级）可编辑，
///    保存后写入 PlayerPrefs（SystemConfig.SaveServerList）并真实持久化。
/// 2. 两个独立测速，各管一类服务器（IsWebAPI 决定类别）：
///    - 下载服测速：针对 IsWebAPI == false，复用 URL 测速，自动/手动选定下载服务器
///    - 登录服测速：针对 IsWebAPI == true，复用 URL 测速，自动/手动选定登录服务器
/// 3. 当前平台目录名显示（PlatformUtil.GetName()）。
/// 4. 清除本地缓存（CacheFilePath/CacheFiles 目录删除）。
/// </summary>
public class ConfigUI : LocalUIBase
{
    #region UI 控件引用

    /// <summary>
    /// Template cloned once per server row. If it is null when Setup runs, no rows are built and
    /// RebuildList returns at once.
    /// </summary>
    [SerializeField] private VisualTreeAsset RowTemplate;

    /// <summary>
    /// Looked up again on each access, so it is null until OnEnable has set Root; Show and Hide
    /// then skip the display change.
    /// </summary>
    private VisualElement VeConfig => Root?.Q<VisualElement>("veConfig");
    private ScrollView _svServers;
    private VisualElement _veServerList;
    private Label _lblPlatform;
    private Label _lblSelected;
    private Label _lblHint;
    private Label _lblProgress;
    private Button _btnClose;
    private Button _btnAdd;
    private Button _btnSave;
    private Button _btnRestore;
    private Button _btnTestUpdate;
    private Button _btnTestLogin;
    private Button _btnClear;

    // 可编辑服务器编辑列表（与 SystemConfig.ServerEntryList 分离，点击"保存"才回写）
    List<ServerEntry> _entries;

    /// <summary>
    /// Filled from RowTemplate in Setup; RebuildList checks this copy, not the serialized field.
    /// </summary>
    private VisualTreeAsset _rowTemplate;

    // 本次会话的选定状态由 SystemConfig 统一管理。
    // SystemConfig.SelectedLoginServerIndex：登录服务器
    // SystemConfig.SelectedUpdateServerIndex：更新/下载服务器

    #endregion

    private bool _setup;

    #region 生命周期
    /// <summary>
    /// The base call sets Root first. Setup is queued on the root's scheduler rather than called
    /// here.
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();
        if (Root != null)
            Root.schedule.Execute(Setup);
    }

    void Setup()
    {
        // The flag lets Setup run only once. Without it, a second enable or a Show call would add
        // another handler to every button, and one click would save or test several times.
        if (_setup || Root == null) return;
        _setup = true;

        _rowTemplate = RowTemplate;
        _svServers = Root.Q<ScrollView>("svServers");
        _veServerList = Root.Q<VisualElement>("veServerList");
        _lblPlatform = Root.Q<Label>("lblPlatform");
        _lblSelected = Root.Q<Label>("lblSelected");
        _btnClose = Root.Q<Button>("btnConfigClose");
        _btnAdd = Root.Q<Button>("btnAddServer");
        _btnSave = Root.Q<Button>("btnSave");
        _btnRestore = Root.Q<Button>("btnRestore");
        _btnTestUpdate = Root.Q<Button>("btnTestUpdate");
        _btnTestLogin = Root.Q<Button>("btnTestLogin");
        _btnClear = Root.Q<Button>("btnClear");
        _lblHint = Root.Q<Label>("lblHint");
        _lblProgress = Root.Q<Label>("lblProgress");

        // 显示当前服务器列表和当前选定服务器（优先 PlayerPrefs）
        SystemConfig.LoadServerList();
        // A deep copy is needed because row callbacks assign ServerEntry fields in place. Sharing
        // the objects would change SystemConfig's list before the user saves.
        _entries = Clone(SystemConfig.ServerEntryList);

        if (_lblPlatform != null) _lblPlatform.text = "当前平台目录名: " + PlatformUtil.GetName();

        if (_veServerList != null && _rowTemplate != null)
        {
            RebuildList();
        }

        if (_btnClose != null) _btnClose.clicked += Hide;
        if (_btnAdd != null) _btnAdd.clicked += () =>
        {
            _entries.Add(new ServerEntry
            {
                Protocal = "https://",
                DomainName = "127.0.0.1",
                Port = 80,
                IsWebAPI = true,
                Priority = 0
            }); RebuildList();
        };
        if (_btnSave != null) _btnSave.clicked += () =>
        {
            SystemConfig.SaveServerList(_entries);
            Debug.Log("[ConfigUI] 服务器列表已保存到 PlayerPrefs");
        };
        if (_btnRestore != null) _btnRestore.clicked += () =>
        {
            // Replaces the copy with the defaults, saves at once and sets both selections to -1,
            // which GetSelectionLabel shows as the automatic choice.
            _entries=Clone(SystemConfig.DefaultServerEntryList);
            SystemConfig.SaveServerList(_entries);
            SystemConfig.SelectedUpdateServerIndex = -1;
            SystemConfig.SelectedLoginServerIndex = -1;
            RebuildList();
            RefreshSelected();
        };
        if (_btnTestUpdate != null) _btnTestUpdate.clicked += RunUpdateSpeedTest;
        if (_btnTestLogin != null) _btnTestLogin.clicked += RunLoginSpeedTest;
        if (_btnClear != null) _btnClear.clicked += ClearCache;

        RefreshSelected();
    }
    #endregion

    #region 列表构建

    void RebuildList()
    {
        if (_veServerList == null || _rowTemplate == null) return;
        // Every row is recreated from _entries, so indices always match list positions after an
        // add or delete.
        _veServerList.Clear();
        for (int i = 0; i < _entries.Count; i++)
        {
            // A C# for loop shares one variable across iterations. Without this copy, every
            // closure below would see the final value of i, which equals the count.
            int index = i;
            var row = _rowTemplate.CloneTree();
            var e = _entries[index];

            // SetValueWithoutNotify fills the fields without raising ChangeEvent, so building the
            // list does not write back into _entries.
            row.Q<TextField>("tfProtocal").SetValueWithoutNotify(e.Protocal);
            row.Q<TextField>("tfDomain").SetValueWithoutNotify(e.DomainName);
            row.Q<TextField>("tfPort").SetValueWithoutNotify(e.Port.ToString());
            row.Q<Toggle>("tglIntranet").SetValueWithoutNotify(e.IsIntranet);
            row.Q<Toggle>("tglDebug").SetValueWithoutNotify(e.IsDebugServer);
            row.Q<Toggle>("tglWebApi").SetValueWithoutNotify(e.IsWebAPI);
            row.Q<TextField>("tfPriority").SetValueWithoutNotify(e.Priority.ToString());

            row.Q<TextField>("tfProtocal").RegisterCallback<ChangeEvent<string>>(ev =>
            {
                // Each callback checks its captured index against the current count, so a row left
                // over from an older build cannot write past the end of the list.
                if (index < _entries.Count) _entries[index].Protocal = ev.newValue;
            });
            row.Q<TextField>("tfDomain").RegisterCallback<ChangeEvent<string>>(ev =>
            {
                if (index < _entries.Count) _entries[index].DomainName = ev.newValue;
            });
            row.Q<TextField>("tfPort").RegisterCallback<ChangeEvent<string>>(ev =>
            {
                // The port is kept only if the text parses as a ushort. Typing "70000" or clearing
                // the field leaves the old port in _entries, while the field still shows the typed
                // text.
                if (index < _entries.Count && ushort.TryParse(ev.newValue, out var p))
                    _entries[index].Port = p;
            });
            row.Q<Toggle>("tglIntranet").RegisterCallback<ChangeEvent<bool>>(ev =>
            {
                if (index < _entries.Count) _entries[index].IsIntranet = ev.newValue;
            });
            row.Q<Toggle>("tglDebug").RegisterCallback<ChangeEvent<bool>>(ev =>
            {
                if (index < _entries.Count) _entries[index].IsDebugServer = ev.newValue;
            });
            row.Q<Toggle>("tglWebApi").RegisterCallback<ChangeEvent<bool>>(ev =>
           {
               if (index < _entries.Count) _entries[index].IsWebAPI = ev.newValue;
           });
            row.Q<TextField>("tfPriority").RegisterCallback<ChangeEvent<string>>(ev =>
            {
                // Same rule for priority: text that is not an int leaves the stored value
                // unchanged.
                if (index < _entries.Count && int.TryParse(ev.newValue, out var pri))
                    _entries[index].Priority = pri;
            });

            // Deleting rebuilds the whole list, so every later row gets a new captured index.
            row.Q<Button>("btnRowDelete").clicked += () =>
            {
                if (index < _entries.Count)
                {
                    _entries.RemoveAt(index);
                    RebuildList();
                }
            };
            row.Q<Button>("btnSelectCurrent").clicked += () => SelectCurrent(index);

            // 当前已选中的服务器高亮（方便演示）
            var rowBg = row.Q<VisualElement>("veRow");
            // WebAPI rows compare against the login selection and all others against the download
            // selection. With login index 2, row 2 is highlighted only if its IsWebAPI is true.
            bool isCurrentSelected = _entries[index].IsWebAPI
                ? index == SystemConfig.SelectedLoginServerIndex
                : index == SystemConfig.SelectedUpdateServerIndex;
            rowBg?.EnableInClassList("row-selected", isCurrentSelected);

            _veServerList.Add(row);
        }
    }

    /// <summary>
    /// Out-of-range indices are ignored. Saving first means SystemConfig holds the same list that
    /// the index refers to when SetSelectedServer is called.
    /// </summary>
    void SelectCurrent(int index)
    {
        if (index < 0 || index >= _entries.Count) return;
        SystemConfig.SaveServerList(_entries);
        SystemConfig.SetSelectedServer(index);
        RebuildList();
        RefreshSelected();
    }
    #endregion

    #region 测速

    /// <summary>
    /// 构建测速基础 URL（协议 + 域名 + 可选端口，端口小于 1000 时省略；测速文件名由 ServerSpeedTester 追加）
    /// </summary>
    string BuildTestUrl(ServerEntry e, bool includePort)
    {
        string port = "";
        if (includePort && e.Port >= 1000) { port = ":" + e.Port; }
        return e.Protocal + e.DomainName + port;
    }

    /// <summary>
    /// 下载服测速：IsWebAPI == false，复用 URL 测速。
    /// 选出最快的服务器后通过 SystemConfig.SetSelectedServer 选定。
    /// </summary>
    async void RunUpdateSpeedTest()
    {
        if (_entries == null || _entries.Count == 0) return;
        // Saves before testing so the index chosen afterwards points into the same list that
        // SystemConfig holds.
        SystemConfig.SaveServerList(_entries);

        var urls = new List<string>();
        var filtered = new List<ServerEntry>();
        var fullIndices = new List<int>(); // filtered[i] 对应 _entries 里的原始索引

        // Only download entries (IsWebAPI false) are tested, with their port. Entries [api, dl,
        // dl] give fullIndices [1, 2], so a pick of 0 selects entry 1.
        for (int i = 0; i < _entries.Count; i++)
        {
            if (!_entries[i].IsWebAPI)
            {
                urls.Add(BuildTestUrl(_entries[i], true));
                filtered.Add(_entries[i]);
                fullIndices.Add(i);
            }
        }

        if (filtered.Count == 0)
        {
            if (_lblProgress != null) _lblProgress.text = "没有可用的下载服务器（IsWebAPI==false），无法测速。\n";
            return;
        }

        // Buttons and the list are disabled during the await so the list cannot change under
        // fullIndices and a second test cannot start. The finally block turns them back on, even
        // after an exception.
        SetButtonsEnabled(false);
        if (_lblProgress != null) _lblProgress.text = "下载服测速开始...\n";
        try
        {
            // URLs and entries are passed in the same order, and the returned value is used as a
            // position in filtered. The test is given the file name, 5, and the progress callback.
            int picked = await ServerSpeedTester.GetBestServerAsync(
                urls, filtered, "speedtest.bin", 5, OnSpeedProgress);

            int fullIndex = fullIndices[picked];
            SystemConfig.SetSelectedServer(fullIndex);
            RebuildList();
            RefreshSelected();
        }
        catch (Exception ex)
        {
            // This is an async void click handler, so the catch is where any failure from the test
            // ends up. The message is appended to the progress text.
            if (_lblProgress != null) _lblProgress.text += "下载服测速异常: " + ex.Message + "\n";
        }
        finally { SetButtonsEnabled(true); }
    }

    /// <summary>
    /// 登录服测速：IsWebAPI == true，复用 URL 测速。
    /// 选出最快的服务器后通过 SystemConfig.SetSelectedServer 选定。
    /// </summary>
    async void RunLoginSpeedTest()
    {
        if (_entries == null || _entries.Count == 0) return;
        SystemConfig.SaveServerList(_entries);

        var urls = new List<string>();
        var filtered = new List<ServerEntry>();
        var fullIndices = new List<int>();

        for (int i = 0; i < _entries.Count; i++)
        {
            if (_entries[i].IsWebAPI)
            {
                // Unlike the download test, login URLs never include the port.
                urls.Add(BuildTestUrl(_entries[i], false));
                filtered.Add(_entries[i]);
                fullIndices.Add(i);
            }
        }

        if (filtered.Count == 0)
        {
            if (_lblProgress != null) _lblProgress.text = "没有可用的登录服务器（IsWebAPI==true），无法测速。\n";
            return;
        }

        SetButtonsEnabled(false);
        if (_lblProgress != null) _lblProgress.text = "登录服测速开始...\n";
        try
        {
            int picked = await ServerSpeedTester.GetBestServerAsync(
                urls, filtered, "speedtest.bin", 5, OnSpeedProgress);

            // Maps the position among login entries back to the index in the full list.
            int fullIndex = fullIndices[picked];
            SystemConfig.SetSelectedServer(fullIndex);
            RebuildList();
            RefreshSelected();
        }
        catch (Exception ex)
        {
            if (_lblProgress != null) _lblProgress.text += "登录服测速异常: " + ex.Message + "\n";
        }
        finally { SetButtonsEnabled(true); }
    }

    void OnSpeedProgress(string msg)
    {
        // Appends each progress message as a new line after the start text that the test set.
        if (_lblProgress != null) _lblProgress.text += msg + "\n";
    }

    void SetButtonsEnabled(bool enabled)
    {
        if (_btnClose != null) _btnClose.SetEnabled(enabled);
        if (_btnAdd != null) _btnAdd.SetEnabled(enabled);
        if (_btnSave != null) _btnSave.SetEnabled(enabled);
        if (_btnRestore != null) _btnRestore.SetEnabled(enabled);
        if (_btnTestUpdate != null) _btnTestUpdate.SetEnabled(enabled);
        if (_btnTestLogin != null) _btnTestLogin.SetEnabled(enabled);
        if (_btnClear != null) _btnClear.SetEnabled(enabled);
        if (_svServers != null) _svServers.SetEnabled(enabled);
    }
    #endregion

    #region 选定展示
    void RefreshSelected()
    {
        // Does nothing until Setup has found the label.
        if (_lblSelected == null) return;
        _lblSelected.text = "下载服务器: " +
            GetSelectionLabel(SystemConfig.SelectedUpdateServerIndex, false) +
            "\n登录服务器: " +
            GetSelectionLabel(SystemConfig.SelectedLoginServerIndex, true);
    }

    string GetSelectionLabel(int idx, bool wantWebApi)
    {
        // Shows the automatic text when the index is -1, out of range, or points at an entry of
        // the other kind. For example, download index 0 on a WebAPI entry shows automatic.
        if (idx >= 0 && idx < _entries.Count)
        {
            var e = _entries[idx];
            if (e.IsWebAPI == wantWebApi)
            {
                var tags = (e.IsIntranet ? " 内网" : "") + (e.IsDebugServer ? " Debug" : "");
                return e.DomainName + tags;
            }
        }
        return "自动（内网优先 + 优先级）";
    }
    #endregion

    #region 清除缓存
    void ClearCache()
    {
        // Deletes persistentDataPath/CacheFiles and everything under it, recursively.
        string path = Path.Combine(Application.persistentDataPath, "CacheFiles");
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
            if (_lblHint != null) _lblHint.text = "本地物理缓存已清空";
            Debug.Log("[ConfigUI] 本地物理缓存已清空");
        }
        else
        {
            if (_lblHint != null) _lblHint.text = "本地缓存目录不存在";
        }
    }
    #endregion

    #region 显示/隐藏
    public void Show()
    {
        // Setup is called directly if Show arrives before the queued call has run. RefreshSelected
        // runs on every Show so the labels match SystemConfig's current indices.
        if (!_setup) Setup();
        RefreshSelected();
        if (VeConfig != null) SetFlexVisiable(true, VeConfig);
    }
    public void Hide()
    {
        if (VeConfig != null) SetFlexVisiable(false, VeConfig);
    }

    /// <summary>
    /// Copies each field into a new ServerEntry, so edits made to the result leave the source
    /// entries unchanged.
    /// </summary>
    static List<ServerEntry> Clone(List<ServerEntry> src)
    {
        var list = new List<ServerEntry>();
        foreach (var e in src)
            list.Add(new ServerEntry
            {
                Protocal = e.Protocal,
                DomainName = e.DomainName,
                Port = e.Port,
                IsIntranet = e.IsIntranet,
                IsDebugServer = e.IsDebugServer,
                IsWebAPI = e.IsWebAPI,
                Priority = e.Priority
            });
        return list;
    }
    #endregion
}
