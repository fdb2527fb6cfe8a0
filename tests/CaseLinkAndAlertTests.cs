using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using BraroRo.Data;
using PAMPostProcessAssembly;
using Xunit;
using static FrameworkTests;

// Plug-in 008, copying into the second archive (the file archive's database) with case links, as the host runs it.
public class CaseLinkTests
{
    [Fact]
    public void AHostRoundCopiesEachMessageWithItsContentsAndLinksItsCase()
    {
        Sql("DELETE FROM dbo.pamunit01desc; DELETE FROM dbo.pamunit01cont; DELETE FROM dbo.pamdoctreelink_sv_vorgang; DELETE FROM dbo.unknownvorgangsnummer;" +
            "DELETE FROM dbo.ec_stamm_sv_vorgang; INSERT INTO dbo.ec_stamm_sv_vorgang VALUES (7, 'K1-SV-2024-00042-20240110090000123')");
        using (MailStore store = new MailStore(970, MailStore.Mime("From: a@example.com\r\nSubject: Re: K1-SV-2024-00042-20240110090000123", "Body"),
            MailStore.Mime("From: a@example.com\r\nSubject: About K9-SV-2023-00999-20231231235959000", "Body"), MailStore.Mime("From: a@example.com\r\nSubject: None", "Body")))
        {
            store.Content(0, -1, null, 42);
            store.Content(0, 0, "a.pdf", 43);
            store.Content(1, -1, null, 44);
            IPAMPostProcessPlugIn plugin = MailStore.Plugin(980, "PostProcessSelvono", "PostProcessPlugin", Configure("", Database));
            plugin.ProcessElements(4, new int[1]);

            // DOCID: the creation date and DOCSEQID; CONID: the creation date and HSMID
            Assert.Equal("2,1,0", Sql("SELECT string_agg(CAST(p.doccontentcount AS text), ',' ORDER BY p.docid) FROM dbo.pamunit01desc p JOIN dbo.exchangepamdocuments d " +
                "ON p.docid = to_char(d.creationdate, 'YYYYMMDDHH24MISS') || lpad(CAST(d.docseqid AS text), 14, '0')"));
            Assert.Equal("2024010100000000000000000042/42,2024010100000000000000000043/43,2024010100010000000000000044/44",
                Sql("SELECT string_agg(conid || '/' || hsm_id, ',' ORDER BY hsm_id) FROM dbo.pamunit01cont"));
            Assert.Equal(7, Sql("SELECT l.sv_vorgang_id FROM dbo.pamdoctreelink_sv_vorgang l JOIN dbo.pamunit01desc p USING (docid) WHERE p.doccontentcount = 2"));
            Assert.Equal("K9-SV-2023-00999-20231231235959000", Sql("SELECT u.vorgangsnummer FROM dbo.unknownvorgangsnummer u JOIN dbo.pamunit01desc p USING (docid) WHERE p.doccontentcount = 1"));
            Assert.Equal(3L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = 980 AND success"));

            plugin.ProcessElements(4, new int[1]);
            Assert.Equal(3L, Sql("SELECT count(*) FROM dbo.pamunit01desc"));
            Assert.Equal(3L, Sql("SELECT count(*) FROM dbo.pamunit01cont"));
        }
    }

    [Fact]
    public void WithoutTheMessageOrTheSecondArchiveTheDocumentFails()
    {
        Sql("DELETE FROM dbo.pamunit01desc");
        using (new MailStore(971, new string[] { null }))
        {
            MailStore.Plugin(981, "PostProcessSelvono", "PostProcessPlugin", Configure("", Database)).ProcessElements(4, new int[1]);
            Assert.Equal(1, Sql("SELECT errcount FROM dbo.pperrors WHERE pluginid = 981"));
        }
        using (new MailStore(972, MailStore.Mime("From: a@example.com\r\nSubject: Plain", "Body")))
        {
            MailStore.Plugin(982, "PostProcessSelvono", "PostProcessPlugin").ProcessElements(4, new int[1]);
            Assert.Equal(1, Sql("SELECT errcount FROM dbo.pperrors WHERE pluginid = 982"));
        }
        Assert.Equal(0L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid IN (981, 982)"));
        Assert.Equal(0L, Sql("SELECT count(*) FROM dbo.pamunit01desc"));
    }
}

/// <summary>
/// A mail server on this machine (Debian's python3-aiosmtpd), each mail into a Maildir. It takes SMTP's own port:
/// after 013 has rendered a mail with System.Web, Mono reads the configuration of the process's entry program, here
/// the test host's, which names no mail server.
/// </summary>
public sealed class MailServer : IDisposable
{
    private readonly Process _process;
    public const int Port = 25;
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "mail-" + System.Guid.NewGuid().ToString("N"));

    public MailServer()
    {
        _process = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + Port + " -c aiosmtpd.handlers.Mailbox " + Folder)
            { UseShellExecute = false });
        for (int i = 0; i < 100 && !Listening(); i++)
            Thread.Sleep(100);
    }

    private bool Listening()
    {
        try { using (new TcpClient("127.0.0.1", Port)) return true; }
        catch (SocketException) { return false; }
    }

    public void Dispose()
    {
        _process.Kill();
    }
}

// Plug-in 013, offensive-word alerts by mail, as the host runs it, each test in a domain of its own (IsolatedDomain).
public class AlertTests : IClassFixture<MailServer>
{
    private readonly MailServer _server;

    public AlertTests(MailServer server)
    {
        _server = server;
        Sql("DELETE FROM dbo.expamnotifier_alertword; DELETE FROM dbo.expamenotifier_alert; DELETE FROM dbo.expamnotifier_word;" +
            "INSERT INTO dbo.expamnotifier_word VALUES (1, 'idiot'), (2, 'Stupid'), (3, 'moron')");
    }

    private void Isolated(string smtpServer, int chunkSize, CrossAppDomainDelegate test)
    {
        IsolatedDomain.Run("<add key=\"smtpserver\" value=\"" + smtpServer + "\" /><add key=\"senders\" value=\"n@example.com\" />" +
            "<add key=\"recipients\" value=\"c@example.com,s@example.com\" /><add key=\"chunksize\" value=\"" + chunkSize + "\" />",
            test, "mails", Path.Combine(_server.Folder, "new"));
    }

    private static string[] Mails()
    {
        string box = IsolatedDomain.Data("mails");
        return Directory.Exists(box) ? Directory.GetFiles(box) : new string[0];
    }

    private static DBConfiguration Settings()
    {
        return Configure(IsolatedDomain.Data("appsettings"));
    }

    [Fact]
    public void AHostRoundAlertsTheOffensiveMessagesOnce()
    {
        Isolated("127.0.0.1", 5, HostRound);
    }

    private static void HostRound()
    {
        // words are split on space , . : tab and line ends only, in any case
        using (new MailStore(973, MailStore.Mime("From: a@example.com\r\nSubject: Hello", "You IDIOT, stupid."), MailStore.Mime("From: a@example.com\r\nSubject: moron!", "Hi"),
            MailStore.Mime("From: a@example.com\r\nSubject: MORON,", "Hi"), MailStore.Mime("From: a@example.com\r\nSubject: Clean", "Hi")))
        {
            string[] mails = Mails();
            IPAMPostProcessPlugIn plugin = MailStore.Plugin(983, "PostProcessNotifier", "PostProcessPlugin", Settings());
            plugin.ProcessElements(4, new int[1]);

            Assert.Equal(Guid(973, 0) + "/1/rdn," + Guid(973, 0) + "/2/rdn," + Guid(973, 2) + "/3/rdn", Sql("SELECT string_agg(a.docguid || '/' || w.word_id || '/' || a.mailbox, ',' " +
                "ORDER BY a.docguid, w.word_id) FROM dbo.expamenotifier_alert a JOIN dbo.expamnotifier_alertword w ON w.alert_id = a.id WHERE a.status = 1"));
            string sent = string.Join("", Mails().Except(mails).Select(File.ReadAllText));
            foreach (string text in new[] { Guid(973, 0), Guid(973, 2), ">idiot<", ">Stupid<", ">moron<", ">rdn<", "To: c@example.com, s@example.com" })
                Assert.Contains(text, sent);
            Assert.Equal(4L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = 983 AND success"));

            // the words alerted already are not recorded or sent again
            mails = Mails();
            Sql("DELETE FROM dbo.ppprocessed WHERE pluginid = 983; DELETE FROM dbo.ppbookmarks WHERE pluginid = 983");
            plugin.ProcessElements(4, new int[1]);
            Assert.Equal(3L, Sql("SELECT count(*) FROM dbo.expamnotifier_alertword"));
            Assert.Equal(mails.Length, Mails().Length);
        }
    }

    [Fact]
    public void AMailCarriesAtMostChunkSizeAlerts()
    {
        Isolated("127.0.0.1", 1, Chunks);
    }

    private static void Chunks()
    {
        Sql("INSERT INTO dbo.expamenotifier_alert (id, docguid, mbxid, mailbox) VALUES (9000, 'WAITING', 1, 'other'); INSERT INTO dbo.expamnotifier_alertword VALUES (9000, 1)");
        using (new MailStore(974, MailStore.Mime("From: a@example.com\r\nSubject: moron", "Hi")))
        {
            int mails = Mails().Length;
            MailStore.Plugin(984, "PostProcessNotifier", "PostProcessPlugin", Settings()).ProcessElements(4, new int[1]);

            Assert.Equal(mails + 2, Mails().Length);
        }
    }

    [Fact]
    public void WithoutTheMailServerTheDocumentFails()
    {
        // nothing listens on 127.0.0.2
        Isolated("127.0.0.2", 5, NoServer);
    }

    private static void NoServer()
    {
        using (new MailStore(975, MailStore.Mime("From: a@example.com\r\nSubject: moron", "Hi")))
        {
            MailStore.Plugin(985, "PostProcessNotifier", "PostProcessPlugin", Settings()).ProcessElements(4, new int[1]);

            Assert.Equal(1, Sql("SELECT errcount FROM dbo.pperrors WHERE pluginid = 985"));
            Assert.Equal(0L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = 985"));
        }
    }
}
