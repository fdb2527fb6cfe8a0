using System;
using System.Configuration;
using System.IO;
using PAMPostProcessAssembly;
using Xunit;
using static FrameworkTests;

// 002's base for plug-ins on the pool of mailbox items not archived yet, through a plug-in of the test's own that
// downloads each item from the archive web service stand-in (ArchiveWebFixture); a test that reads epamwsurl runs in a
// domain of its own.
public class PoolTests
{
    /// <summary>The messages P1 and P2 of mailbox 960 in the web service's store (written from the tests' domain).</summary>
    private static void Messages()
    {
        string inbox = Path.Combine(ArchiveWebFixture.Store, "mailboxes", "960", "Inbox");
        Directory.CreateDirectory(inbox);
        foreach (string entryId in new[] { "P1", "P2" })
            File.WriteAllText(Path.Combine(inbox, entryId + ".eml"),
                MailStore.Mime("From: a@example.com\r\nMessage-ID: <" + entryId + "@example.com>\r\nSubject: Pool", "Body"));
    }

    /// <summary>OK when the downloaded file holds the item's message.</summary>
    private class PoolPlugin : ExchangePamPostProcessBaseGeneral
    {
        protected override ProcessResult ProcessDocument(NotArchivedItem ppDoc, int workerId)
        {
            string file = GetFileFromWS(EPAMWSURL, ppDoc.EntryId, ppDoc.MBXID);
            if (file == null)
                return ProcessResult.FAILED;
            bool holds = File.ReadAllText(file).Contains("<" + ppDoc.EntryId + "@example.com>");
            File.Delete(file);
            return holds ? ProcessResult.OK : ProcessResult.FAILED;
        }

        public string Url { get { return EPAMWSURL; } }
        public void Delete(string entryId) { DeleteOneItem(entryId); }
        public void DeleteOlder(DateTime timeLimit) { DeleteOldItems(timeLimit); }
    }

    /// <summary>The pool holds the items given, of mailbox 960, inserted a day apart from 2024-03-01.</summary>
    private static PoolPlugin Plugin(int pluginId, params string[] entryIds)
    {
        Sql("DELETE FROM dbo.exchangepamindexpool; DELETE FROM dbo.ppprocessed WHERE pluginid = " + pluginId + "; DELETE FROM dbo.pperrors WHERE pluginid = " + pluginId);
        for (int i = 0; i < entryIds.Length; i++)
            Sql("INSERT INTO dbo.exchangepamindexpool (entryid, insertdate, mbxid, parentfolder) VALUES ('" + entryIds[i] + "', date '2024-03-01' + " + i + ", 960, '/Inbox/')");
        return new PoolPlugin { Config = Configure(IsolatedDomain.Data("appsettings") ?? ""), ProgramId = 1, PluginId = pluginId };
    }

    private static object Pool()
    {
        return Sql("SELECT string_agg(entryid || '/' || status, ',' ORDER BY entryid) FROM dbo.exchangepamindexpool");
    }

    [Fact]
    public void ARoundDownloadsEachPoolItemAndSetsItsStatus()
    {
        Messages();
        IsolatedDomain.Run("<add key=\"epamwsurl\" value=\"http://127.0.0.1:" + ArchiveWebFixture.Port + "/epam/download\" />", Round);
    }

    private static void Round()
    {
        // the web service lacks the third's message
        PoolPlugin plugin = Plugin(1020, "P1", "P2", "P3");
        plugin.ProcessElements(4, new int[1]);

        Assert.Equal("P1/1,P2/1,P3/2", Pool());
        Assert.Equal("true,true,false", Sql("SELECT string_agg(CAST(success AS text), ',' ORDER BY docseqid) FROM dbo.ppprocessed WHERE pluginid = 1020"));
        Assert.Equal(3L, Sql("SELECT count(*) FROM dbo.pperrors WHERE pluginid = 1020 AND errcount = 1"));

        plugin.ProcessElements(4, new int[1]);
        Assert.Equal(3L, Sql("SELECT count(*) FROM dbo.pperrors WHERE pluginid = 1020 AND errcount = 1"));
    }

    [Fact]
    public void WithoutEpamwsurlTheItemFails()
    {
        IsolatedDomain.Run("", NoUrl);
    }

    private static void NoUrl()
    {
        PoolPlugin plugin = Plugin(1021, "P1");
        Assert.Throws<ConfigurationErrorsException>(() => plugin.Url);
        plugin.ProcessElements(4, new int[1]);

        Assert.Equal("P1/0", Pool());
        Assert.Equal(1, Sql("SELECT errcount FROM dbo.pperrors WHERE pluginid = 1021"));
        Assert.Equal(0L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = 1021"));
    }

    [Fact]
    public void DeleteOneItemAndDeleteOldItemsRemoveTheItemsTheyName()
    {
        PoolPlugin plugin = Plugin(1022, "P1", "P2", "P3");
        plugin.Delete("P2");
        Assert.Equal("P1/0,P3/0", Pool());
        plugin.DeleteOlder(new DateTime(2024, 3, 2));
        Assert.Equal("P3/0", Pool());
    }
}
