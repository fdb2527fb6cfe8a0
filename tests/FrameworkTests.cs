using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BraroRo.Data;
using Documents;
using PAMPostProcessAssembly;
using Xunit;

// The framework (002, 003, 005) as the example host joins it, against the SQL Server stand-in.
public class FrameworkTests
{
    /// <summary>The stand-in's database, as a section's settings.</summary>
    internal static string Database
    {
        get { return "<add key=\"connectionstring\" value=\"" + SqlServerFixture.ConnectionString + "\" /><add key=\"dbschema\" value=\"dbo\" />"; }
    }

    /// <summary>The mail archive on the stand-in, with the further settings exchange; file holds the file archive's section.</summary>
    internal static DBConfiguration Configure(string appSettings = "", string file = "", string exchange = "")
    {
        DBConfigurationTests.WriteConfig(appSettings, file, Database + exchange + "<add key=\"maxdocprocattempts\" value=\"3\" /><add key=\"debugplugin\" value=\"0\" />" +
            "<add key=\"pluginspath\" value=\"" + AppDomain.CurrentDomain.BaseDirectory + "\" />", "");
        return new DBConfiguration();
    }

    internal static object Sql(string text)
    {
        using (PamDBConnection connection = SqlServerFixture.Open())
            return new PamDBCommand(text, connection).ExecuteScalar();
    }

    /// <summary>The only mailbox of the archive, with documents in the folders given, one minute apart.</summary>
    internal static void Mailbox(int mbxid, params string[] folders)
    {
        Sql("DELETE FROM dbo.exchangepamdocuments; DELETE FROM dbo.exchangepammailboxes;" +
            "INSERT INTO dbo.exchangepammailboxes VALUES (" + mbxid + ", 'rdn', 'Mailbox " + mbxid + "')");
        for (int i = 0; i < folders.Length; i++)
            Sql("INSERT INTO dbo.exchangepamdocuments (docguid, mbxid, parentfolder, creationdate) VALUES ('" + Guid(mbxid, i) + "', " + mbxid +
                ", '" + folders[i] + "', date '2024-01-01' + interval '" + i + " minutes')");
    }

    internal static string Guid(int mbxid, int index)
    {
        return mbxid.ToString("X8") + index.ToString("X24");
    }

    /// <summary>Fails the documents listed in Failing, and records what the workers saw.</summary>
    private class TestPlugin : ExchangePAMPostProcessBase
    {
        public readonly List<string> Seen = new List<string>();
        public HashSet<string> Failing = new HashSet<string>();
        public int Running, MaxRunning, MaxReported;
        public int[] ThreadRunning = new int[1];

        public TestPlugin(DBConfiguration config, int pluginId)
        {
            Config = config;
            ProgramId = 1;
            PluginId = pluginId;
            Sql("DELETE FROM dbo.ppprocessed WHERE pluginid = " + pluginId + "; DELETE FROM dbo.pperrors WHERE pluginid = " + pluginId +
                "; DELETE FROM dbo.ppbookmarks WHERE pluginid = " + pluginId);
        }

        protected override ProcessResult ProcessDocument(PostProcessDocument ppDoc, int workerId)
        {
            lock (Seen)
            {
                Seen.Add(ppDoc.DocGuid);
                MaxRunning = Math.Max(MaxRunning, ++Running);
                MaxReported = Math.Max(MaxReported, ThreadRunning[0]);
            }
            Thread.Sleep(50);
            lock (Seen) Running--;
            return Failing.Contains(ppDoc.DocGuid) ? ProcessResult.FAILED : ProcessResult.OK;
        }

        protected override ProcessResult ProcessMessage(ScriptAPI.SMessageInfo ppMsg, PostProcessDocument ppDoc)
        {
            return ProcessResult.OK;
        }

        public void Round(int threads)
        {
            ProcessElements(threads, ThreadRunning);
        }
    }

    [Fact]
    public void AHostRoundRecordsEachDocumentUnderItsExternalFolder()
    {
        DBConfiguration config = Configure();
        Sql("DELETE FROM dbo.ppplugins; INSERT INTO dbo.ppplugins (pluginid, programid, displayname, assemblyname, classname) VALUES " +
            "(901, 1, 'External hierarchy', 'PostProcessExtHierarchyAssembly.dll', 'PostProcessExtHierarchyAssembly.PostProcessPlugin')");
        Sql("DELETE FROM dbo.ppprocessed WHERE pluginid = 901; DELETE FROM dbo.pperrors WHERE pluginid = 901; DELETE FROM dbo.ppbookmarks WHERE pluginid = 901");
        Sql("DELETE FROM dbo.extdocuments; DELETE FROM dbo.extarchivefolders WHERE mbxid = 901");
        Mailbox(901, "/Inbox/", "/Inbox/Projects/", "/Inbox/");

        IPAMPostProcessPlugIn plugin = PostProcessHost.Program.LoadPlugins(config, 1).Single();
        Assert.Equal(901, plugin.PluginId);
        Assert.Equal("External hierarchy", plugin.DisplayName);
        plugin.ProcessElements(config.MaxThreadPerPlugin, new int[1]);

        Assert.Equal("/Inbox/,/Inbox/,/Inbox/Projects/", Sql("SELECT string_agg(f.folderpath, ',' ORDER BY f.folderpath) FROM dbo.extdocuments e " +
            "JOIN dbo.extarchivefolders f USING (folderid) WHERE f.mbxid = 901"));
        Assert.Equal(3L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = 901 AND success"));

        plugin.ProcessElements(config.MaxThreadPerPlugin, new int[1]);
        Assert.Equal(3L, Sql("SELECT count(*) FROM dbo.extdocuments"));
        Assert.Equal(new DateTime(2024, 1, 1, 0, 1, 59, 990), Sql("SELECT bookmarkdate FROM dbo.ppbookmarks WHERE pluginid = 901"));
    }

    [Fact]
    public void AFailingDocumentIsCountedAndFetchedAgainUntilMaxDocProcAttempts()
    {
        TestPlugin plugin = new TestPlugin(Configure(), 902);
        Mailbox(902, "/Inbox/");
        plugin.Failing.Add(Guid(902, 0));

        for (int round = 0; round < 5; round++)
            plugin.Round(4);

        Assert.Equal(3, plugin.Seen.Count);
        Assert.Equal(3, Sql("SELECT errcount FROM dbo.pperrors WHERE pluginid = 902"));
        Assert.Equal(0L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = 902"));
    }

    [Fact]
    public void EveryTenthRoundFetchesTheFailedDocuments()
    {
        TestPlugin plugin = new TestPlugin(Configure(), 903);
        Mailbox(903, "/Inbox/", "/Inbox/");
        plugin.Failing.Add(Guid(903, 0));
        plugin.Round(1);
        plugin.Failing.Clear();

        // the later document moved the bookmark past the failed one: rounds 2 to 9 only see the later one again
        for (int round = 2; round < 10; round++)
            plugin.Round(1);
        Assert.Equal(new[] { Guid(903, 0), Guid(903, 1) }, plugin.Seen);

        plugin.Round(1);
        Assert.Equal(Guid(903, 0), plugin.Seen.Last());
        Assert.Equal(2L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = 903"));
        Assert.Equal(new DateTime(1900, 1, 1), Sql("SELECT bookmarkdate FROM dbo.ppbookmarks WHERE pluginid = 903"));
    }

    [Fact]
    public void AnAlreadyProcessedRowOnlyMovesTheBookmark()
    {
        TestPlugin plugin = new TestPlugin(Configure(), 904);
        Mailbox(904, "/Inbox/");
        Sql("INSERT INTO dbo.ppprocessed SELECT 904, docseqid, 0, docguid, true, localtimestamp FROM dbo.exchangepamdocuments WHERE mbxid = 904");

        plugin.Round(4);

        Assert.Empty(plugin.Seen);
        Assert.Equal(0L, Sql("SELECT count(*) FROM dbo.pperrors WHERE pluginid = 904"));
        Assert.Equal(new DateTime(2023, 12, 31, 23, 59, 59, 990), Sql("SELECT bookmarkdate FROM dbo.ppbookmarks WHERE pluginid = 904"));
    }

    [Fact]
    public void NeverMoreWorkersThanRowsOrThreadsForThePlugin()
    {
        TestPlugin plugin = new TestPlugin(Configure(), 905);
        Mailbox(905, "/a/", "/b/", "/c/", "/d/", "/e/");
        plugin.Round(2);
        Assert.Equal(5, plugin.Seen.Count);
        Assert.Equal(2, plugin.MaxRunning);
        Assert.Equal(2, plugin.MaxReported);

        plugin = new TestPlugin(Configure(), 906);
        Mailbox(906, "/a/", "/b/");
        plugin.Round(8);
        Assert.Equal(2, plugin.MaxReported);
        Assert.Equal(0, plugin.ThreadRunning[0]);
    }

    [Fact]
    public void EncodeUtilsRoundTrips()
    {
        foreach (string text in new[] { "", "a", "ab", "abc", "Grüße, 世界!", "\uFFFF\uFFFE\u003F\u0FFF" })
            Assert.Equal(text, EncodeUtils.Decode6bit(EncodeUtils.Encode6bit(text)));
        Assert.StartsWith("0001<", EncodeUtils.Encode6bit("\uF800"));
        Assert.StartsWith("0001>", EncodeUtils.Encode6bit("\uFC00"));
    }
}
