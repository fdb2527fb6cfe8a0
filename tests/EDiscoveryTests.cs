using System;
using BraroRo.Data;
using JalvaTo;
using PAMPostProcessAssembly;
using Xunit;
using static FrameworkTests;

// The eDiscovery plug-in (010) as the host runs it. Its recipient cache is static, so the recipient rows stay between tests.
public class EDiscoveryTests
{
    private class Discovery : FrontlineDiscovery
    {
        public string EmailAddress(string mailboxDN, string displayName) { return GetEmailAddressFromMailboxDN(mailboxDN, displayName); }
        public ProcessResult Process(PostProcessDocument ppDoc) { return ProcessDocument(ppDoc, 0); }
    }

    private static IPAMPostProcessPlugIn Load(int pluginId)
    {
        Sql("DELETE FROM dbo.expamediscoveryrecipref; DELETE FROM dbo.expamediscoveryevent");
        return MailStore.Plugin(pluginId, "JalvaTo", "FrontlineDiscovery");
    }

    /// <summary>Each event's references as document/type/address (lower case), -1 for an address not known.</summary>
    private static object References()
    {
        return Sql("SELECT string_agg(right(e.eid, 1) || '/' || r.reciptype || '/' || coalesce(lower(d.address), '-1'), ',' ORDER BY e.eid, r.reciptype, d.address) " +
            "FROM dbo.expamediscoveryrecipref r JOIN dbo.expamediscoveryevent e USING (eventid) LEFT JOIN dbo.expamdiscoveryrecipients d USING (recipid)");
    }

    private static string Journal(string marker)
    {
        return "From: journal@example.com\r\nTo: archive@example.com\r\nSubject: Journal\r\n" + marker + "Date: Tue, 02 Mar 2021 10:00:00 +0000\r\n" +
            "MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"j\"\r\n\r\n--j\r\nContent-Type: text/plain\r\n\r\nSender: jo@example.com\r\n" +
            "To: jb@example.com\r\nCc: jc@example.com\r\nBcc: jh@example.com\r\n--j\r\nContent-Type: message/rfc822\r\n\r\nFrom: Jo <jo@example.com>\r\n" +
            "To: jb@example.com\r\nCc: jc@example.com\r\nSubject: Original\r\nDate: Tue, 02 Mar 2021 09:00:00 +0000\r\n\r\nHello\r\n--j--\r\n";
    }

    [Fact]
    public void AHostRoundRecordsEachMessageWithItsRecipients()
    {
        using (MailStore store = new MailStore(930, MailStore.Mime("From: Ann <ANN@example.com>\r\nTo: ab@example.com\r\nCc: ac@example.com\r\n" +
            "Bcc: ad@example.com\r\nReply-To: ae@example.com\r\nSubject: One\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b\"",
            "--b\r\nContent-Type: text/plain\r\n\r\nBody\r\n--b\r\nContent-Disposition: attachment; filename=\"a.txt\"\r\n\r\nA\r\n" +
            "--b\r\nContent-Disposition: attachment; filename=\"b.txt\"\r\n\r\nB\r\n--b--"),
            MailStore.Mime("From: ann@example.com\r\nTo: Ab <ab@example.com>\r\nSubject: Two", "Body")))
        {
            Sql("UPDATE dbo.exchangepamdocuments SET message_size = 777");
            store.Content(0, -1, null, 1);
            store.Content(0, 0, "a.txt", 2);
            IPAMPostProcessPlugIn plugin = Load(940);
            plugin.ProcessElements(4, new int[1]);

            Assert.Equal(Guid(930, 0) + "/One/rdn/Inbox/930/777/2," + Guid(930, 1) + "/Two/rdn/Inbox/930/777/0", Sql("SELECT string_agg(concat_ws('/', eid, " +
                "subject, mailbox, trim('/' FROM parentfolder), mbxid, messagesize, attachment_count), ',' ORDER BY eid) FROM dbo.expamediscoveryevent"));
            object conid = Sql("SELECT contentid FROM dbo.exchangepamcontents WHERE attachmentindex = 0");
            Assert.Contains("name=\"a.txt\" index=\"0\" size=\"1\" conid=\"" + conid + "\"", (string)Sql("SELECT attachments FROM dbo.expamediscoveryevent WHERE subject = 'One'"));
            Assert.Contains("name=\"b.txt\" index=\"1\" size=\"1\" conid=\"-1\"", (string)Sql("SELECT attachments FROM dbo.expamediscoveryevent WHERE subject = 'One'"));
            Assert.Equal("0/0/ann@example.com,0/1/ab@example.com,0/2/ac@example.com,0/3/ad@example.com,0/4/ae@example.com,1/0/ann@example.com,1/1/ab@example.com",
                References());
            Assert.Equal(1L, Sql("SELECT count(*) FROM dbo.expamdiscoveryrecipients WHERE lower(address) = 'ann@example.com'"));
            Assert.Equal(2L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = 940 AND success"));

            plugin.ProcessElements(4, new int[1]);
            Assert.Equal(7L, Sql("SELECT count(*) FROM dbo.expamediscoveryrecipref"));

            // an event already recorded is skipped, and the document is done
            Sql("DELETE FROM dbo.ppprocessed WHERE pluginid = 940; DELETE FROM dbo.ppbookmarks WHERE pluginid = 940");
            plugin.ProcessElements(4, new int[1]);
            Assert.Equal(2L, Sql("SELECT count(*) FROM dbo.expamediscoveryevent"));
            Assert.Equal(2L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = 940 AND success"));
        }
    }

    [Fact]
    public void AJournalReportGivesTheOriginalsAddressesAndTheEnvelopesBcc()
    {
        using (new MailStore(931, Journal("X-MS-Journal-Report:\r\n"), Journal("Content-Identifier: ExJournalReport\r\n")))
        {
            Load(941).ProcessElements(4, new int[1]);

            Assert.Equal("Original,Original", Sql("SELECT string_agg(subject, ',') FROM dbo.expamediscoveryevent"));
            Assert.Equal("0/0/jo@example.com,0/1/jb@example.com,0/2/jc@example.com,0/3/jh@example.com," +
                "1/0/jo@example.com,1/1/jb@example.com,1/2/jc@example.com,1/3/jh@example.com", References());
        }
    }

    [Fact]
    public void HeaderAddressesAreUnfoldedDecodedAndSplitOutsideQuotes()
    {
        // a Bcc also in To is dropped; an entry without an address stands alone; a broken encoded word is kept as text
        using (new MailStore(932, MailStore.Mime("From: =?ISO-8859-1?Q?Andr=E9?= <hf@example.com>\r\nTo: \"Doe, John\" <hj@example.com>,\r\n Hb <hb@example.com>\r\n" +
            "Bcc: hb@example.com, he@example.com\r\nReply-To: hr@example.com\r\nSubject: Folded", "Body"),
            MailStore.Mime("From: hg@example.com\r\nTo: <>, hy@example.com\r\nCc: =?broken?= <hx@example.com>\r\nSubject: Odd", "Body")))
        {
            Load(942).ProcessElements(4, new int[1]);

            Assert.Equal("0/0/hf@example.com,0/1/hb@example.com,0/1/hj@example.com,0/3/he@example.com,0/4/hr@example.com," +
                "1/0/hg@example.com,1/1/hy@example.com,1/1/undefined,1/2/hx@example.com", References());
            Assert.Equal("André|Doe, John", Sql("SELECT string_agg(recipname, '|' ORDER BY address) FROM dbo.expamdiscoveryrecipients " +
                "WHERE address IN ('hf@example.com', 'hj@example.com')"));
        }
    }

    [Fact]
    public void GetRecipientFromAddressForms()
    {
        Func<string, string> parse = text => { Recipient r = new Recipient().GetRecipientFromAddress(text); return r.RecipName + "|" + r.Address; };
        Assert.Equal("First Last|fl@example.com", parse("First Last <fl@example.com>"));
        Assert.Equal("First Last|fl@example.com", parse("First Last (fl@example.com)"));
        Assert.Equal("undefined|undefined", parse("<>"));
        Assert.Equal("undisclosed-recipients|undisclosed-recipients", parse("=?iso-8859-1?q?Destinataires_non_r=E9v=E9l=E9s:?="));
        Assert.Equal("undisclosed-recipients|undisclosed-recipients", parse("undisclosed-recipients:"));
        Assert.Equal("IMCEAEX-abc@example.com|EX-abc@example.com", parse("IMCEAEX-abc@example.com"));
    }

    [Fact]
    public void MailboxDNsResolveToTheMailboxAddressAndOracleIsRefused()
    {
        Configure();
        Mailbox(933, "/Inbox/");
        Sql("UPDATE dbo.exchangepammailboxes SET mailboxdn = '/o=Test/cn=Recipients/cn=zed', emailaddress = 'zed@example.com'");
        Discovery plugin = new Discovery { Config = Configure(), ProgramId = 1, PluginId = 943 };

        Assert.Equal("zed@example.com", plugin.EmailAddress("/O=TEST/CN=RECIPIENTS/CN=ZED (/O=TEST/CN=zed)", "Zed"));
        Assert.Equal("Nobody", plugin.EmailAddress("/o=Test/cn=Recipients/cn=nobody", "Nobody"));

        DBConfigurationTests.WriteConfig("", "", "<add key=\"dbtype\" value=\"oracle\" /><add key=\"connectionstring\" value=\"Data Source=ora\" />", "");
        plugin.Config = new DBConfiguration();
        Assert.Equal(PostProcessBase.ProcessResult.FAILED, plugin.Process(new PostProcessDocument(1, Guid(933, 0), 0, 0, 933, "rdn", "", "/Inbox/", DateTime.Now, 1, -1, "")));
    }

    [Fact]
    public void AMissingOrUndatedMessageFailsAndKeepsOnlyTheNewRecipients()
    {
        using (new MailStore(934, null, "From: nd@example.com\r\nTo: ab@example.com\r\nSubject: No date\r\n\r\nBody\r\n"))
        {
            Load(944).ProcessElements(4, new int[1]);

            Assert.Equal(2L, Sql("SELECT count(*) FROM dbo.pperrors WHERE pluginid = 944 AND errcount = 1"));
            Assert.Equal(0L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = 944"));
            Assert.Equal(0L, Sql("SELECT count(*) FROM dbo.expamediscoveryevent"));
            Assert.Equal(0L, Sql("SELECT count(*) FROM dbo.expamediscoveryrecipref"));
            Assert.Equal(1L, Sql("SELECT count(*) FROM dbo.expamdiscoveryrecipients WHERE address = 'nd@example.com'"));
        }
    }
}
