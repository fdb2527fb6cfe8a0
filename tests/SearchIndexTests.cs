using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Xml.Linq;
using BraroRo.Data;
using FTObjects;
using PAMPostProcessAssembly;
using Xunit;
using static FrameworkTests;

/// <summary>
/// The search server stand-in in this process, and the client channels the plug-ins look for by name,
/// as the host's .config declares them.
/// </summary>
public static class SearchServerFixture
{
    public static readonly string IndexFile = Path.Combine(Path.GetTempPath(), "index-" + System.Guid.NewGuid().ToString("N") + ".xml");
    public static readonly string Uri;

    static SearchServerFixture()
    {
        int port = FreePort();
        SearchServerStandIn.SearchServer.Start(port, IndexFile);
        ChannelServices.RegisterChannel(new TcpClientChannel("PostProcessPAMSearchChannel", new BinaryClientFormatterSinkProvider()), false);
        ChannelServices.RegisterChannel(new TcpClientChannel("PFPostProcessLuceneIndexChannel", new BinaryClientFormatterSinkProvider()), false);
        Uri = "tcp://127.0.0.1:" + port + "/FTServer";
    }

    public static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static DBConfiguration Configure(string uri = null)
    {
        return FrameworkTests.Configure("", "", "<add key=\"lucenefturi\" value=\"" + (uri ?? Uri) + "\" /><add key=\"hsmserver\" value=\"127.0.0.1\" />");
    }

    /// <summary>The saved index's entry of the message, as docguid/fileid/filename/retrievetype/folder[/attachment name:fileid...]; null when none.</summary>
    public static string Entry(long docSeqId)
    {
        XElement m = File.Exists(IndexFile) ? XDocument.Load(IndexFile).Descendants("message").FirstOrDefault(e => (long)e.Attribute("docseqid") == docSeqId) : null;
        return m == null ? null : string.Join("/", new[] { "docguid", "fileid", "filename", "retrievetype", "folder" }.Select(a => (string)m.Attribute(a))
            .Concat(m.Elements("attachment").Select(a => a.Attribute("name").Value + ":" + a.Attribute("fileid").Value)));
    }
}

// The search index plug-ins 014 and 015 as the host runs them, on the search server stand-in.
public class SearchIndexTests
{
    /// <summary>A stored part of the live, or with table "DEL", of the deleted document docSeqId.</summary>
    private static void Part(string table, object docSeqId, int index, int type, string hsmid, string externalId, string fileName)
    {
        Sql("INSERT INTO dbo.exchangepam" + table + "contents (contentid, docseqid, attachmentindex, attachmenttype, hsmid, externalid, attachmentfilename) " +
            "VALUES (nextval('dbo.exchangepamcontents_contentid_seq'), " + docSeqId + ", " + index + ", " + type + ", " + hsmid + ", " + (externalId == null ? "NULL" : "'" + externalId + "'") +
            ", " + (fileName == null ? "NULL" : "'" + fileName + "'") + ")");
    }

    private static IFTRemoteObject Server
    {
        get { return (IFTRemoteObject)Activator.GetObject(typeof(IFTRemoteObject), SearchServerFixture.Uri); }
    }

    private static string DocSeqId(int mbxid, int index)
    {
        return "(SELECT docseqid FROM dbo.exchangepamdocuments WHERE docguid = '" + Guid(mbxid, index) + "')";
    }

    /// <summary>Deleted documents 9901 and 9902 (in GUID storage), each with its message part, and not in the index.</summary>
    private static void Deleted()
    {
        foreach (long docSeqId in new long[] { 9901, 9902 })
            Server.DeleteEPamDocument(new IndexingMsg { DocSeqId = docSeqId, Version = 1 });
        Sql("DELETE FROM dbo.exchangepamdeldocuments; DELETE FROM dbo.exchangepamdelcontents; DELETE FROM dbo.exchangepampurgeddocuments;" +
            "INSERT INTO dbo.exchangepamdeldocuments (docseqid, docversion, docguid, message_size, archive_size, mbxid, parentfolder, creationdate) VALUES " +
            "(9901, 1, 'DEL9901', 0, 0, 1, '/Deleted Items/', '2024-02-01'), (9902, 1, 'DEL9902', 0, 0, 1, '/Deleted Items/', '2024-02-02')");
        Part("del", 9901, -1, -1, "31", null, null);
        Part("del", 9902, -1, -1, "NULL", "G9902", null);
    }

    [Fact]
    public void AHostRoundIndexesEachMessageWithItsParts()
    {
        Mailbox(990, "/a/", "/b/", "/c/", "/d/");
        Sql("DELETE FROM dbo.exchangepamcontents");
        // the envelope on the file server, an attachment, a vCard and a stream
        Part("", DocSeqId(990, 0), -1, -2, "11", null, "env.eml");
        Part("", DocSeqId(990, 0), 0, 0, "12", null, "a.pdf");
        Part("", DocSeqId(990, 0), 1, 11, "13", null, "card.vcf");
        Part("", DocSeqId(990, 0), 2, 10, "14", null, "stream");
        Part("", DocSeqId(990, 1), -1, -1, "NULL", "G1", null);
        // of two envelope or original rows the last by ATTACHMENTINDEX wins; the fourth document has no parts
        Part("", DocSeqId(990, 2), -1, -2, "21", null, "env.eml");
        Part("", DocSeqId(990, 2), 0, -1, "22", null, "orig.msg");
        MailStore.Plugin(1000, "PostProcessPAMSearchIndex", "SearchIndexPlugin", SearchServerFixture.Configure()).ProcessElements(4, new int[1]);

        Func<int, string> entry = i => SearchServerFixture.Entry(Convert.ToInt64(Sql(DocSeqId(990, i))));
        Assert.Equal(Guid(990, 0) + "/11/env.eml/FILESERVER//a//a.pdf:12", entry(0));
        Assert.Equal(Guid(990, 1) + "/G1//GUIDSTORAGE//b/", entry(1));
        Assert.Equal(Guid(990, 2) + "/22/orig.msg/FILESERVER//c/", entry(2));
        Assert.Null(entry(3));
        Assert.Equal(3L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = 1000 AND success"));
        Assert.Equal(1, Sql("SELECT errcount FROM dbo.pperrors WHERE pluginid = 1000 AND docguid = '" + Guid(990, 3) + "'"));
    }

    [Theory]
    [InlineData(1001, "PostProcessPAMSearchIndex")]
    [InlineData(1002, "PostProcessPAMSearchIndexDel")]
    public void ADeletedMessageReplacesItsEntry(int pluginId, string assembly)
    {
        Deleted();
        Server.InsertEPamDocument(new IndexingMsg { DocSeqId = 9901, Version = 1, DocGuid = "DEL9901", Folder = "/Inbox/", FileId = "30" });

        MailStore.Plugin(pluginId, assembly, "SearchIndexPluginDel", SearchServerFixture.Configure()).ProcessElements(4, new int[1]);

        Assert.Equal("DEL9901/31//FILESERVER//Deleted Items/", SearchServerFixture.Entry(9901));
        Assert.Equal("DEL9902/G9902//GUIDSTORAGE//Deleted Items/", SearchServerFixture.Entry(9902));
        Assert.Equal(2L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = " + pluginId + " AND success"));
    }

    [Fact]
    public void APurgedMessageIsRemovedFromTheIndex()
    {
        Deleted();
        Sql("INSERT INTO dbo.exchangepampurgeddocuments SELECT * FROM dbo.exchangepamdeldocuments WHERE docseqid = 9902");
        Server.InsertEPamDocument(new IndexingMsg { DocSeqId = 9902, Version = 1, DocGuid = "DEL9902" });

        MailStore.Plugin(1003, "PostProcessPAMSearchIndex", "SearchIndexPluginPurged", SearchServerFixture.Configure()).ProcessElements(4, new int[1]);

        Assert.Null(SearchServerFixture.Entry(9902));
        Assert.Equal(1L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = 1003 AND success"));
    }

    [Fact]
    public void WithTheServerAwayTheLivePluginSkipsTheRoundAndTheDeletedOneCountsEachMessage()
    {
        string away = "tcp://127.0.0.1:" + SearchServerFixture.FreePort() + "/FTServer";
        Mailbox(993, "/a/");
        Sql("DELETE FROM dbo.exchangepamcontents");
        Part("", DocSeqId(993, 0), -1, -1, "41", null, null);
        IPAMPostProcessPlugIn plugin = MailStore.Plugin(1004, "PostProcessPAMSearchIndex", "SearchIndexPlugin", SearchServerFixture.Configure(away));
        plugin.ProcessElements(4, new int[1]);
        Assert.Equal(0L, Sql("SELECT count(*) FROM dbo.pperrors WHERE pluginid = 1004"));

        plugin.Config = SearchServerFixture.Configure();
        plugin.ProcessElements(4, new int[1]);
        Assert.Equal(Guid(993, 0) + "/41//FILESERVER//a/", SearchServerFixture.Entry(Convert.ToInt64(Sql(DocSeqId(993, 0)))));

        Deleted();
        MailStore.Plugin(1005, "PostProcessPAMSearchIndexDel", "SearchIndexPluginDel", SearchServerFixture.Configure(away)).ProcessElements(4, new int[1]);
        Assert.Equal(2L, Sql("SELECT count(*) FROM dbo.pperrors WHERE pluginid = 1005 AND errcount = 1"));
        Assert.Equal(0L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = 1005"));
    }

    [Theory]
    [InlineData(1006, "PostProcessPAMSearchIndex")]
    [InlineData(1007, "PostProcessPAMSearchIndexDel")]
    public void AFailedDeletedMessageIsIndexedByTheTenthRoundsErrorFetch(int pluginId, string assembly)
    {
        Deleted();
        Sql("DELETE FROM dbo.exchangepamdelcontents WHERE docseqid = 9901; DELETE FROM dbo.exchangepamdeldocuments WHERE docseqid = 9902");
        IPAMPostProcessPlugIn plugin = MailStore.Plugin(pluginId, assembly, "SearchIndexPluginDel", SearchServerFixture.Configure());
        plugin.ProcessElements(4, new int[1]);
        Assert.Equal(1, Sql("SELECT errcount FROM dbo.pperrors WHERE pluginid = " + pluginId));

        Part("del", 9901, -1, -1, "51", null, null);
        for (int round = 2; round < 10; round++)
            plugin.ProcessElements(4, new int[1]);
        Assert.Null(SearchServerFixture.Entry(9901));

        plugin.ProcessElements(4, new int[1]);
        Assert.Equal("DEL9901/51//FILESERVER//Deleted Items/", SearchServerFixture.Entry(9901));
        Assert.Equal(1L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = " + pluginId + " AND success"));
    }
}
