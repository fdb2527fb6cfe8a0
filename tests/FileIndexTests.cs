using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BraroRo.Data;
using Cryptography;
using PAMPostProcessAssembly;
using Xunit;
using static FrameworkTests;

/// <summary>
/// The archive web service stand-in in this process, set up as its App.config sets it, over a metadata folder
/// (FileStore) and a store folder (Store) of the tests'.
/// </summary>
public static class ArchiveWebFixture
{
    public static readonly string FileStore = Path.Combine(Path.GetTempPath(), "filestore-" + System.Guid.NewGuid().ToString("N"));
    public static readonly string Store = Path.Combine(Path.GetTempPath(), "webstore-" + System.Guid.NewGuid().ToString("N"));
    public static readonly int Port = SearchServerFixture.FreePort();

    static ArchiveWebFixture()
    {
        Directory.CreateDirectory(FileStore);
        new ArchiveWebStandIn.ArchiveWebServer(Port, new NameValueCollection { { "filestore", FileStore }, { "exchangestore", Store },
            { "passphrase", "PASSPHRASE_PLACEHOLDER" }, { "salt", "SALT_PLACEHOLDER" }, { "hash", "SHA1" }, { "iterations", "2" },
            { "iv", "IV_PLACEHOLDER16" }, { "keysize", "256" } }).Start();
    }
}

// The file archive's index plug-in (006) as the host runs it, on the SQL Server, search server and archive web service stand-ins.
public class FileIndexTests
{
    private static readonly string FileStore = ArchiveWebFixture.FileStore;

    /// <summary>The file archive's only plug-in, as the host loads it, with nothing processed yet; lucenefturi as given.</summary>
    private static IPAMPostProcessPlugIn Plugin(int pluginId, string lucenefturi)
    {
        Sql("DELETE FROM dbo.ppplugins; INSERT INTO dbo.ppplugins (pluginid, programid, displayname, assemblyname, classname) VALUES (" + pluginId +
            ", 0, 'Files', 'PFPostProcessLuceneIndex.dll', 'PFPostProcessLuceneIndex.PFPPLuceneIndexPlugin'); DELETE FROM dbo.fsprocessed; DELETE FROM dbo.fserrors");
        DBConfiguration config = Configure("", Database + "<add key=\"dbuser\" value=\"pam\" /><add key=\"dbpassword\" value=\"" + Crypter.encrypt("pam") + "\" />" +
            "<add key=\"dbtype\" value=\"MSSQL\" /><add key=\"maxdocprocattempts\" value=\"3\" /><add key=\"debugplugin\" value=\"0\" /><add key=\"pluginspath\" value=\"" +
            System.AppDomain.CurrentDomain.BaseDirectory + "\" /><add key=\"lucenefturi\" value=\"" + lucenefturi + "\" /><add key=\"hsmserver\" value=\"127.0.0.1\" />" +
            "<add key=\"downloadurlbase\" value=\"http://127.0.0.1:" + ArchiveWebFixture.Port + "/fsaPAM\" />");
        return PostProcessHost.Program.LoadPlugins(config, 0).Single();
    }

    /// <summary>
    /// Files 1 to 3 (the second on SharePoint and of no known size, the third's parts only among the versions', an
    /// attachment), each with its metadata part 9n. PamDBCommand reads a ':' in SQL text as a parameter's mark: the URL's
    /// comes from chr(58).
    /// </summary>
    private static void Files()
    {
        Sql("DELETE FROM dbo.pam_fs_document; DELETE FROM dbo.pam_fs_content; DELETE FROM dbo.pam_fs_document_ver; DELETE FROM dbo.pam_fs_content_ver;" +
            "INSERT INTO dbo.pam_fs_document (pam_fs_doc_id, guid, filenamea, filepath) VALUES (1, 'F1', 'a.txt', '\\\\server\\share'), " +
            "(2, 'F2', 'b.docx', 'https' || chr(58) || '//sharepoint.example/sites/x'), (3, 'F3', 'c.txt', '\\\\server\\old'); UPDATE dbo.pam_fs_document SET file_size = NULL WHERE pam_fs_doc_id = 2;" +
            "INSERT INTO dbo.pam_fs_content VALUES (1, 11, 0, NULL), (1, 91, 1, NULL), (2, 12, 0, NULL), (2, 92, 1, NULL);" +
            "INSERT INTO dbo.pam_fs_document_ver VALUES (3, 1, '\\\\server\\old', 'c.txt'); INSERT INTO dbo.pam_fs_content_ver VALUES (3, 1, 13, 0, 1), (3, 1, 93, 1, NULL)");
        // Everyone reads but the authenticated users, the administrators may do all, the users only write (well-known
        // SIDs: Mono names no others)
        File.WriteAllText(Path.Combine(FileStore, "91.meta"), "O:BAG:SYD:(D;;FR;;;AU)(A;;FR;;;WD)(A;;FA;;;BA)(A;;FW;;;BU)\n");
        File.WriteAllText(Path.Combine(FileStore, "92.meta"), "O:BAG:SYD:(A;;FA;;;BA)\nEXAMPLE\\a;EXAMPLE\\b\n");
        File.WriteAllText(Path.Combine(FileStore, "93.meta"), "O:BAG:SYD:(A;;FA;;;SY)\n");
    }

    private static string Entry(string docGuid)
    {
        XElement f = XDocument.Load(SearchServerFixture.IndexFile).Descendants("file").FirstOrDefault(e => (string)e.Attribute("docguid") == docGuid);
        return f == null ? null : string.Join("|", new[] { "filename", "filepath", "hsmid", "metahsmid", "retrievetype", "fileserver", "attachmenttype", "acl" }
            .Select(a => (string)f.Attribute(a)));
    }

    [Fact]
    public void AHostRoundIndexesEachFileWithItsReaders()
    {
        Files();
        IPAMPostProcessPlugIn plugin = Plugin(1010, SearchServerFixture.Uri);
        plugin.ProcessElements(4, new int[1]);

        Assert.Equal("a.txt|\\\\server\\share|11|91|HTTP|127.0.0.1|0|Everyone;BUILTIN\\Administrators", Entry("F1"));
        Assert.Equal("b.docx|https://sharepoint.example/sites/x|12|92|HTTP|127.0.0.1|0|EXAMPLE\\a;EXAMPLE\\b", Entry("F2"));
        Assert.Equal("c.txt|\\\\server\\old|13|93|HTTP|127.0.0.1|4|NT AUTHORITY\\SYSTEM", Entry("F3"));
        Assert.Equal(3L, Sql("SELECT count(*) FROM dbo.fsprocessed WHERE pluginid = 1010 AND success"));

        // the processed files are not fetched again
        plugin.ProcessElements(4, new int[1]);
        Assert.Equal(3L, Sql("SELECT sum(errcount) FROM dbo.fserrors WHERE pluginid = 1010"));
    }

    [Fact]
    public void AFileWithPartsInBothTablesIsNotIndexed()
    {
        Files();
        Sql("DELETE FROM dbo.pam_fs_document WHERE pam_fs_doc_id <> 1; UPDATE dbo.pam_fs_document SET guid = 'F1V';" +
            "INSERT INTO dbo.pam_fs_document_ver VALUES (1, 1, '\\\\server\\share', 'a.txt'); INSERT INTO dbo.pam_fs_content_ver VALUES (1, 1, 14, 0, NULL), (1, 1, 94, 1, NULL)");
        File.Copy(Path.Combine(FileStore, "91.meta"), Path.Combine(FileStore, "94.meta"), true);
        IPAMPostProcessPlugIn plugin = Plugin(1013, SearchServerFixture.Uri);
        plugin.ProcessElements(4, new int[1]);

        Assert.Null(Entry("F1V"));
        Assert.Equal(1, Sql("SELECT errcount FROM dbo.fserrors WHERE pluginid = 1013"));
    }

    [Fact]
    public void AFileWithoutMetadataIsCountedUntilMaxDocProcAttempts()
    {
        Files();
        Sql("DELETE FROM dbo.pam_fs_document WHERE pam_fs_doc_id <> 1");
        File.Delete(Path.Combine(FileStore, "91.meta"));
        IPAMPostProcessPlugIn plugin = Plugin(1011, SearchServerFixture.Uri);
        for (int round = 0; round < 4; round++)
            plugin.ProcessElements(4, new int[1]);

        Assert.Equal(3, Sql("SELECT errcount FROM dbo.fserrors WHERE pluginid = 1011"));
        Assert.Equal(0L, Sql("SELECT count(*) FROM dbo.fsprocessed WHERE pluginid = 1011"));
    }

    [Fact]
    public void WithTheSearchServerAwayTheRoundFetchesNothing()
    {
        Files();
        IPAMPostProcessPlugIn plugin = Plugin(1012, "tcp://127.0.0.1:" + SearchServerFixture.FreePort() + "/FTServer");
        plugin.ProcessElements(4, new int[1]);

        Assert.Equal(PluginStatus.NOTAVAILABLE, plugin.GetStatus());
        Assert.Equal(0L, Sql("SELECT count(*) FROM dbo.fserrors WHERE pluginid = 1012"));
    }
}
