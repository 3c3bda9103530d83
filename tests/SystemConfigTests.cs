/*
 * Tests the static server list in SystemConfig directly. xUnit creates a new instance for each
 * test, so the constructor gives each test its own data folder and clears both selected indices
 * before it saves a list. Entry builds http entries whose webApi flag decides the category: login
 * when true, download when false.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

public class SystemConfigTests
{
    public SystemConfigTests()
    {
        Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
        SystemConfig.SelectedUpdateServerIndex = SystemConfig.SelectedLoginServerIndex = -1;
    }

    static ServerEntry Entry(string domain, int port, bool webApi, bool intranet = false, int priority = 0) =>
        new ServerEntry { Protocal = "http://", DomainName = domain, Port = port, IsWebAPI = webApi, IsIntranet = intranet, Priority = priority };

    [Fact]
    public void SetSelectedServerSetsTheSlotOfTheEntrysCategory()
    {
        SystemConfig.SaveServerList(new List<ServerEntry> { Entry("a", 80, false), Entry("b", 80, true), Entry("c", 80, false) });

        // Entry 1 is WebAPI, so only the login slot changes; entry 2 then sets the download slot
        // and leaves login at 1.
        SystemConfig.SetSelectedServer(1);
        Assert.Equal((-1, 1), (SystemConfig.SelectedUpdateServerIndex, SystemConfig.SelectedLoginServerIndex));

        SystemConfig.SetSelectedServer(2);
        Assert.Equal((2, 1), (SystemConfig.SelectedUpdateServerIndex, SystemConfig.SelectedLoginServerIndex));
    }

    [Fact]
    public void ServerRootIsTheSelectedOrElseIntranetThenPriorityWithPortFrom1000()
    {
        SystemConfig.SaveServerList(new List<ServerEntry>
        {
            Entry("low", 8080, false, priority: 1),
            Entry("high", 999, false, priority: 5),
            Entry("login", 80, true, intranet: true, priority: 9),
        });
        // With no selection, the WebAPI entry is skipped despite its intranet flag and priority 9;
        // "high" wins on priority, and port 999 is left out of the root because it is below 1000.
        Assert.Equal("http://high", SystemConfig.GetServerRoot());

        SystemConfig.ServerEntryList[0].IsIntranet = true;
        // Intranet now outweighs priority, so "low" wins with priority 1, and 8080 is kept in the
        // root.
        Assert.Equal("http://low:8080", SystemConfig.GetServerRoot());

        SystemConfig.SetSelectedServer(1);
        // A selection made by hand overrides both rules.
        Assert.Equal("http://high", SystemConfig.GetServerRoot());
    }
}
