using System;
using System.IO;
using System.Linq;
using EXCHANGEPAMATTACHMENTLib;
using PAMPostProcessAssembly;
using ScriptAPI;
using Xunit;
using static FrameworkTests;

// The recipients plug-in (016) as the host runs it, on messages in a store folder.
public class RecipientsTests
{
    private class Recipients : PostProcessRecipients.PostProcessPlugin
    {
        public ProcessResult Process(SMessageInfo ppMsg, PostProcessDocument ppDoc) { return ProcessMessage(ppMsg, ppDoc); }
    }

    /// <summary>The document's recipients as type/address.</summary>
    private static object Stored(MailStore store, int index)
    {
        return Sql("SELECT string_agg(d.recip_type || '/' || r.address, ',' ORDER BY d.recip_type, r.address) FROM dbo.docrecipients d " +
            "JOIN dbo.recipients r ON r.id = d.recipient_id WHERE d.docseqid = " + store.DocSeqId(index));
    }

    [Fact]
    public void AHostRoundStoresTheSenderAndTheRecipientsOfEachMessage()
    {
        Sql("DELETE FROM dbo.recipients WHERE lower(address) LIKE 'r_@example.com'; INSERT INTO dbo.recipients (recip_name, address, address_type) VALUES ('Known', 'R2@example.com', 2)");
        string journal = "From: journal@example.com\r\nTo: archive@example.com\r\nSubject: Journal\r\nX-MS-Journal-Report:\r\nDate: Tue, 02 Mar 2021 10:00:00 +0000\r\n" +
            "MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"j\"\r\n\r\n--j\r\nContent-Type: text/plain\r\n\r\nSender: r1@example.com\r\nRecipient: r5@example.com\r\n" +
            "--j\r\nContent-Type: message/rfc822\r\n\r\nFrom: r1@example.com\r\nTo: r2@example.com\r\nSubject: Original\r\n\r\nHello\r\n--j--\r\n";
        using (MailStore store = new MailStore(950, MailStore.Mime("From: R1 <r1@example.com>\r\nTo: r2@example.com\r\nCc: r3@example.com\r\nBcc: r4@example.com\r\nSubject: One", "Body"),
            journal, null))
        {
            MailStore.Plugin(960, "PostProcessRecipients", "PostProcessPlugin").ProcessElements(4, new int[1]);

            Assert.Equal("0/r1@example.com,1/R2@example.com,2/r3@example.com,3/r4@example.com", Stored(store, 0));
            // the envelope's recipient that the original does not name is recorded as To
            Assert.Equal("0/r1@example.com,1/R2@example.com,1/r5@example.com", Stored(store, 1));
            Assert.Equal(1L, Sql("SELECT count(*) FROM dbo.recipients WHERE lower(address) = 'r2@example.com'"));
            Assert.Equal(2L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = 960 AND success"));
            Assert.Equal(1, Sql("SELECT errcount FROM dbo.pperrors WHERE pluginid = 960 AND docguid = '" + Guid(950, 2) + "'"));
        }
    }

    [Fact]
    public void ExchangeAddressesResolveTypesOutsideToCcBccAreDroppedAndAListWithoutDirectoryIsOneRecipient()
    {
        using (MailStore store = new MailStore(951, MailStore.Mime("From: x1@example.com\r\nSubject: EX", "Body")))
        {
            Sql("UPDATE dbo.exchangepammailboxes SET mailboxdn = '/o=Test/cn=Recipients/cn=x2', emailaddress = 'x2@example.com'");
            MsgInfo info = (MsgInfo)new MsgReaderClass().ReadMessage(Path.Combine(store.Root, "archive", Guid(951, 0) + ".eml"), 1);
            info.AddRecipient(1, "X2", "/O=TEST/CN=RECIPIENTS/CN=X2 (/O=TEST/CN=x2)", "EX", 0);
            info.AddRecipient(2, "X3", "/o=Test/cn=Recipients/cn=x3", "EX", 0);
            info.AddRecipient(7, "X4", "x4@example.com", "SMTP", 0);
            info.AddRecipient(1, "Team", "x5@example.com", "SMTP", 1);
            SMessageInfo message = new SMessageInfo(Guid(951, 0));
            message.ReadFromExtern(info);
            Recipients plugin = new Recipients { Config = Configure(), ProgramId = 1, PluginId = 961 };

            PostProcessDocument doc = new PostProcessDocument(Convert.ToInt64(Sql(store.DocSeqId(0))), Guid(951, 0), 0, 0, 951, "rdn", "", "/Inbox/", DateTime.Now, 1, -1, "");
            Assert.Equal(PostProcessBase.ProcessResult.OK, plugin.Process(message, doc));

            Assert.Equal("0/x1@example.com,1/x2@example.com,1/x5@example.com,2//o=Test/cn=Recipients/cn=x3", Stored(store, 0));
            Assert.Equal(0L, Sql("SELECT count(*) FROM dbo.recmembers"));
        }
    }

    [Fact]
    public void ToAddressesOverOnePageAreEachLinkedOnce()
    {
        string[] addresses = Enumerable.Range(0, 200).Select(i => "page-recipient-" + i.ToString("D3") + "@example.com").ToArray();
        Sql("DELETE FROM dbo.recipients WHERE address LIKE 'page-recipient-%'; INSERT INTO dbo.recipients (recip_name, address, address_type) SELECT 'Known', " +
            "'page-recipient-' || lpad(CAST(i AS text), 3, '0') || '@example.com', 2 FROM generate_series(0, 199, 3) i");
        using (MailStore store = new MailStore(952, MailStore.Mime("From: p@example.com\r\nTo: " + string.Join(", ", addresses) + "\r\nSubject: Many", "Body")))
        {
            MailStore.Plugin(962, "PostProcessRecipients", "PostProcessPlugin").ProcessElements(4, new int[1]);

            Assert.Equal(200L, Sql("SELECT count(DISTINCT r.address) FROM dbo.docrecipients d JOIN dbo.recipients r ON r.id = d.recipient_id " +
                "WHERE d.recip_type = 1 AND r.address LIKE 'page-recipient-%'"));
            Assert.Equal(200L, Sql("SELECT count(*) FROM dbo.recipients WHERE address LIKE 'page-recipient-%'"));
        }
    }
}
