using System;
using PAMPostProcessAssembly;
using Xunit;
using static FrameworkTests;

// The mail plug-ins 007, 011, 012 and 017 as the host loads and runs them, on messages in a store folder.
public class MailPluginTests
{
    private static string Items(string items)
    {
        return "'<ArrayOfConditionItem>" + items + "</ArrayOfConditionItem>'";
    }

    private static string Item(string property, string value)
    {
        return "<ConditionItem Property=\"" + property + "\" Op=\"CONTAINS\" Value=\"" + value + "\" />";
    }

    static MailPluginTests()
    {
        // 007 reads its rules once per process; the rule that does not parse is read first
        Configure();
        Sql("DELETE FROM dbo.tagconditions; DELETE FROM dbo.doctags; DELETE FROM dbo.tags; INSERT INTO dbo.tags (tag_name) VALUES ('Invoice');" +
            "INSERT INTO dbo.tagconditions VALUES (1, 1, 'Broken', 1, NULL, 'not xml'), (2, 1, 'Invoice', 1, '910, 911', " +
            Items(Item("SUBJECT", "invoice") + Item("BODY", "invoice")) + "), (3, 0, 'Fax', 1, NULL, " +
            Items(Item("SENDER", "Fax Gateway") + Item("BODY", "by fax")) + ")");
    }

    private static object Tags()
    {
        return Sql("SELECT string_agg(t.tag_name || '/' || right(d.docguid, 1) || '/' || dt.mbxid, ',' ORDER BY d.docguid, dt.mbxid) " +
            "FROM dbo.doctags dt JOIN dbo.tags t USING (tag_id) JOIN dbo.exchangepamdocuments d USING (docseqid)");
    }

    [Fact]
    public void AutoTaggingTagsTheOwnerAndTheAdditionalMailboxesOnce()
    {
        using (new MailStore(910, MailStore.Mime("From: a@example.com\r\nSubject: Invoice 7", "The invoice."),
            MailStore.Mime("From: Fax Gateway <fax@example.com>\r\nSubject: Status", "Sent.")))
        {
            MailStore.Plugin(920, "PostProcessAutoTagging", "AutoTagging").ProcessElements(4, new int[1]);

            Assert.Equal("Invoice/0/910,Invoice/0/911,Fax/1/910", Tags());
            Assert.Equal(DBNull.Value, Sql("SELECT owner_mbxid FROM dbo.tags WHERE tag_name = 'Fax'"));
            Assert.Equal(2L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = 920 AND success"));
        }
    }

    [Fact]
    public void AutoTaggingRules()
    {
        // AND fails on one false item; an HTML-only body is read without its tags; the broken rule never matches
        using (new MailStore(910, MailStore.Mime("From: a@example.com\r\nSubject: Invoice 8", "No bill here."),
            MailStore.Mime("From: b@example.com\r\nSubject: Note\r\nContent-Type: text/html", "<p>sent by<b>&nbsp;fax</b></p>")))
        {
            MailStore.Plugin(921, "PostProcessAutoTagging", "AutoTagging").ProcessElements(4, new int[1]);

            Assert.Equal("Fax/1/910", Tags());
            Assert.Equal(0L, Sql("SELECT count(*) FROM dbo.tags WHERE tag_name = 'Broken'"));
        }
    }

    [Fact]
    public void CrmEventTakesTheAddressesFromTheHeaders()
    {
        Sql("DELETE FROM dbo.expamcrmevent");
        using (MailStore store = new MailStore(912, MailStore.Mime("From: Carol <carol@example.com>\r\nTo: \"Bob B\" <bob@example.com>,\r\n\tDave <dave@example.com>\r\n" +
            "Cc: Copy <copy@example.com>\r\nBcc: eve@example.com\r\nReply-To: Desk <desk@example.com>\r\nSubject: Figures", "The figures.")))
        {
            IPAMPostProcessPlugIn plugin = MailStore.Plugin(922, "PostProcessBelberelCRM", "BelberelCRM");
            plugin.ProcessElements(4, new int[1]);

            Assert.Equal("carol@example.com|bob@example.com;dave@example.com|copy@example.com|eve@example.com|desk@example.com|E-" + Guid(912, 0),
                Sql("SELECT concat_ws('|', sender, recipient, cc, bcc, reply_to, entryid) FROM dbo.expamcrmevent"));
            Assert.Equal(1L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = 922"));

            // an event already stored: FAILED and counted, not written twice
            Sql("DELETE FROM dbo.ppprocessed WHERE pluginid = 922; DELETE FROM dbo.ppbookmarks WHERE pluginid = 922");
            plugin.ProcessElements(4, new int[1]);
            Assert.Equal(2, Sql("SELECT errcount FROM dbo.pperrors WHERE pluginid = 922"));
            Assert.Equal(0L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = 922"));
            Assert.Equal(1L, Sql("SELECT count(*) FROM dbo.expamcrmevent"));
        }
    }

    [Fact]
    public void FaxEventTakesTheFirstAttachmentAndTheMappedType()
    {
        Sql("DELETE FROM dbo.cwdeventstore; DELETE FROM dbo.pp_messagetype_mapping; INSERT INTO dbo.pp_messagetype_mapping VALUES ('Fax Gateway', 'FAX')");
        using (MailStore store = new MailStore(913, MailStore.Mime("From: a@example.com\r\nTo: Fax Gateway <fax@example.com>\r\nSubject: Order", "Order."),
            MailStore.Mime("From: a@example.com\r\nTo: \"/o=Test/cn=Bob\" <bob@example.com>\r\nSubject: Note", "Note.")))
        {
            Sql("UPDATE dbo.exchangepammailboxes SET mailboxdn = '/O=TEST/CN=BOB'");
            store.Content(0, -1, null, 50);
            store.Content(0, 0, "a.doc", 51);
            store.Content(0, 1, "b.doc", 52);
            MailStore.Plugin(923, "PostProcessBelberelFax", "BelberelFax").ProcessElements(4, new int[1]);

            // no mapping for the mailbox's name: an empty type, still OK
            Assert.Equal("0/51/Fax Gateway/FAX,1//Mailbox 913/", Sql("SELECT string_agg(concat(right(docguid, 1), '/', hsmid, '/', email_to, '/', messagetype), ',' " +
                "ORDER BY docguid) FROM dbo.cwdeventstore"));
            Assert.Equal(2L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = 923 AND success"));
        }
    }

    [Fact]
    public void SecondArchiveCopyTypesTheAttachmentsByExtension()
    {
        Sql("DELETE FROM dbo.pam4documents; DELETE FROM dbo.pam4contents");
        using (MailStore store = new MailStore(914, MailStore.Mime("From: a@example.com\r\nSubject: Report", "Report.")))
        {
            store.Content(0, -1, null, 60);
            store.Content(0, 0, "Report.PDF", 61);
            store.Content(0, 1, "abc", 62);
            MailStore.Plugin(924, "PostProcessObratra", "PostProcessPlugin").ProcessElements(1, new int[1]);

            Assert.Equal("E-" + Guid(914, 0) + "/2/Report", Sql("SELECT concat_ws('/', entryid, attachmentcount, subject) FROM dbo.pam4documents"));
            // a name of three characters or fewer gives type 0
            Assert.Equal("61/1885627904,62/0", Sql("SELECT string_agg(hsmid || '/' || conimporttype, ',' ORDER BY hsmid) FROM dbo.pam4contents"));
        }
    }

    [Theory]
    [InlineData("PostProcessAutoTagging", "AutoTagging")]
    [InlineData("PostProcessBelberelCRM", "BelberelCRM")]
    [InlineData("PostProcessBelberelFax", "BelberelFax")]
    [InlineData("PostProcessObratra", "PostProcessPlugin")]
    public void AMessageMissingFromTheStoreIsCountedAndNotProcessed(string assembly, string className)
    {
        using (new MailStore(915, new string[] { null }))
        {
            MailStore.Plugin(925, assembly, className).ProcessElements(4, new int[1]);

            Assert.Equal(1, Sql("SELECT errcount FROM dbo.pperrors WHERE pluginid = 925"));
            Assert.Equal(0L, Sql("SELECT count(*) FROM dbo.ppprocessed WHERE pluginid = 925"));
        }
    }
}
