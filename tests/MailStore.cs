using System;
using System.IO;
using System.Linq;
using ExchangeCom;
using PAMPostProcessAssembly;

/// <summary>
/// The documents of one mailbox (FrameworkTests.Mailbox, ENTRYID "E-" + DOCGUID) with their archived
/// messages in a store folder that the mail handlers' stand-ins read while the test runs.
/// </summary>
public sealed class MailStore : IDisposable
{
    private readonly string _previous = ExchangeStore.Root;
    public readonly string Root = Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"));
    public readonly int Mbxid;

    /// <summary>A message for each document; null leaves the document without one.</summary>
    public MailStore(int mbxid, params string[] messages)
    {
        Mbxid = mbxid;
        Directory.CreateDirectory(Path.Combine(Root, "archive"));
        FrameworkTests.Mailbox(mbxid, messages.Select(m => "/Inbox/").ToArray());
        FrameworkTests.Sql("UPDATE dbo.exchangepamdocuments SET entryid = 'E-' || docguid; DELETE FROM dbo.exchangepamcontents");
        for (int i = 0; i < messages.Length; i++)
            if (messages[i] != null)
                File.WriteAllText(Path.Combine(Root, "archive", FrameworkTests.Guid(mbxid, i) + ".eml"), messages[i]);
        ExchangeStore.Root = Root;
    }

    public static string Mime(string headers, string body)
    {
        return headers + "\r\nDate: Tue, 02 Mar 2021 10:00:00 +0000\r\n\r\n" + body + "\r\n";
    }

    public string DocSeqId(int index)
    {
        return "(SELECT docseqid FROM dbo.exchangepamdocuments WHERE docguid = '" + FrameworkTests.Guid(Mbxid, index) + "')";
    }

    public void Content(int index, int attachmentIndex, string fileName, long hsmid)
    {
        FrameworkTests.Sql("INSERT INTO dbo.exchangepamcontents (docseqid, attachmentindex, attachmentfilename, hsmid) VALUES (" +
            DocSeqId(index) + ", " + attachmentIndex + ", " + (fileName == null ? "NULL" : "'" + fileName + "'") + ", " + hsmid + ")");
    }

    /// <summary>The only plug-in of the mail archive, as the host loads it, with nothing processed yet.</summary>
    public static IPAMPostProcessPlugIn Plugin(int pluginId, string assembly, string className, BraroRo.Data.DBConfiguration config = null)
    {
        FrameworkTests.Sql("DELETE FROM dbo.ppplugins; INSERT INTO dbo.ppplugins (pluginid, programid, displayname, assemblyname, classname) VALUES (" +
            pluginId + ", 1, 'plug-in', '" + assembly + ".dll', '" + assembly + "." + className + "'); DELETE FROM dbo.ppprocessed WHERE pluginid = " + pluginId +
            "; DELETE FROM dbo.pperrors WHERE pluginid = " + pluginId + "; DELETE FROM dbo.ppbookmarks WHERE pluginid = " + pluginId);
        return PostProcessHost.Program.LoadPlugins(config ?? FrameworkTests.Configure(), 1).Single();
    }

    public void Dispose()
    {
        ExchangeStore.Root = _previous;
        Directory.Delete(Root, true);
    }
}
