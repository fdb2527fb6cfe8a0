using System;
using System.IO;
using System.Linq;
using ExchangeCom;
using ScriptAPI;
using Xunit;

// The script API on the stand-ins for the archive's mail handlers, over a store folder the tests write.
public class ScriptAPITests
{
    private static readonly string Store = Path.Combine(Path.GetTempPath(), "scriptapi-" + Guid.NewGuid().ToString("N"));

    private const string Plain = "From: Alice Sender <alice@example.com>\r\nTo: Bob <bob@example.com>, dave@example.com\r\n" +
        "Cc: Carol <carol@example.com>\r\nBcc: eve@example.com\r\nSubject: Quarterly figures\r\nImportance: high\r\n" +
        "Received: from mx by archive; Tue, 02 Mar 2021 10:05:00 +0000\r\nDate: Tue, 02 Mar 2021 10:00:00 +0000\r\n" +
        "Message-ID: <plain@example.com>\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n" +
        "--b1\r\nContent-Type: multipart/alternative; boundary=\"b2\"\r\n\r\n" +
        "--b2\r\nContent-Type: text/plain\r\n\r\nThe figures.\r\n--b2\r\nContent-Type: text/html\r\n\r\n<p>The figures.</p>\r\n--b2--\r\n" +
        "--b1\r\nContent-Type: text/plain; name=\"figures.csv\"\r\nContent-Disposition: attachment; filename=\"figures.csv\"\r\n\r\na,b\r\n1,2\r\n--b1--\r\n";

    private static string Journal(string envelope)
    {
        return "From: journal@example.com\r\nTo: archive@example.com\r\nSubject: Journal\r\nX-MS-Journal-Report:\r\n" +
            "Date: Tue, 02 Mar 2021 10:00:00 +0000\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"j\"\r\n\r\n" +
            "--j\r\nContent-Type: text/plain\r\n\r\n" + envelope + "\r\n--j\r\nContent-Type: message/rfc822\r\nContent-Disposition: attachment\r\n\r\n" +
            "From: alice@example.com\r\nTo: Bob <bob@example.com>\r\nSubject: Original\r\nDate: Tue, 02 Mar 2021 09:00:00 +0000\r\n\r\nHello\r\n--j--\r\n";
    }

    static ScriptAPITests()
    {
        Directory.CreateDirectory(Path.Combine(Store, "archive"));
        File.WriteAllText(Path.Combine(Store, "archive", "plain.eml"), Plain);
        File.WriteAllText(Path.Combine(Store, "archive", "journal2003.eml"), Journal("Sender: alice@example.com\r\nTo: bob@example.com\r\nBcc: hidden@example.com, Expanded: list@example.com"));
        File.WriteAllText(Path.Combine(Store, "archive", "journal2010.eml"), Journal("Sender: alice@example.com\r\nRecipients:\r\n\"Bob\" <smtp:bob@example.com>\r\n\"Hidden\" <smtp:hidden@example.com>"));
        string mailbox = Path.Combine(Store, "mailboxes", "7");
        Directory.CreateDirectory(Path.Combine(mailbox, "Inbox"));
        Directory.CreateDirectory(Path.Combine(mailbox, "Archive"));
        File.WriteAllText(Path.Combine(mailbox, "mailbox.properties"), "EMAIL=user@example.com\nALIAS=user\nSEARCHNAME=EX1\nSERVERID=1\n");
        File.WriteAllText(Path.Combine(mailbox, "namedprops.txt"), "0 X-Custom\n3 #34049\n");
        File.WriteAllText(Path.Combine(mailbox, "Inbox", "00AB.eml"), Plain);
        Directory.CreateDirectory(Path.Combine(Store, "servers"));
        File.WriteAllText(Path.Combine(Store, "servers", "1.properties"), "VERSION=14\nEXPR_SERVER=mail.example.com\nEXPR_SSL=1\n");
        ExchangeStore.Root = Store;
    }

    [Fact]
    public void AnalyseReadsAnArchivedMessage()
    {
        SMessageInfo info = new MessageInfo().Analyse("plain", 0);

        Assert.Equal("plain", info.DOCGUID);
        Assert.Equal("Quarterly figures", info.Subject);
        Assert.Equal("alice@example.com", info.SenderEmailAddress);
        Assert.Equal("Bob; dave@example.com", info.DisplayTo);
        Assert.Equal(new[] { "bob@example.com:1", "dave@example.com:1", "carol@example.com:2", "eve@example.com:3" },
            info.ContactsList.Select(c => c.Email + ":" + c.Type));
        Assert.Equal("The figures.", info.TEXT.Trim());
        Assert.Contains("<p>The figures.</p>", info.HTML);
        Assert.Equal(2, info.Importance);
        Assert.Equal("figures.csv", info.AttachmentsList.Single().LongFileName);
        Assert.Contains("Message-ID: <plain@example.com>", info.InternetHeader);
        Assert.Equal(new DateTime(2021, 3, 2, 10, 0, 0), info.SentDate.ToUniversalTime());
        Assert.Equal(new DateTime(2021, 3, 2, 10, 5, 0), info.ReceivedDate.ToUniversalTime());
        Assert.False(info.IsJournalMessage);
        Assert.True(File.Exists(Path.Combine(Store, "archive", "plain.eml")));
    }

    [Fact]
    public void AJournalReportMergesTheEnvelopeRecipients()
    {
        SMessageInfo old = new MessageInfo().Analyse("journal2003", 0);
        Assert.True(old.IsJournalMessage);
        Assert.Equal("Original", old.Subject);
        Assert.Equal(new[] { "Bob|bob@example.com|1", "hidden@example.com|hidden@example.com|3" },
            old.ContactsList.Select(c => c.DisplayName + "|" + c.Email + "|" + c.Type));

        SMessageInfo current = new MessageInfo().Analyse("journal2010", 0);
        Assert.True(current.IsJournalMessage);
        Assert.Equal(new[] { "Bob|bob@example.com|1", "Hidden|hidden@example.com|3" },
            current.ContactsList.Select(c => c.DisplayName + "|" + c.Email + "|" + c.Type));
        Assert.Contains("Recipients:", current.EnvelopeBody);
    }

    [Fact]
    public void AnalyseOfAFileSavesItsAttachmentsBesideIt()
    {
        string folder = Path.Combine(Store, "render");
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "message.eml");
        File.WriteAllText(file, Plain);

        SMessageInfo info = new MessageInfo().Analyse(file);

        Assert.Equal("Quarterly figures", info.Subject);
        SAttachmentInfo attachment = info.AttachmentsList.Single();
        Assert.Equal("figures.csv", attachment.FileName);
        Assert.Equal(Path.Combine(folder, "figures.csv"), attachment.LongFileName);
        Assert.Equal("a,b\r\n1,2", File.ReadAllText(attachment.LongFileName));
        Assert.Equal(4, info.ContactsList.Count);
    }

    [Fact]
    public void MoveMessageMovesBetweenTheMailboxFolders()
    {
        ScriptMailbox mailbox = new ScriptMailbox();
        Assert.True(mailbox.MoveMessage(7, "00AB", "Archive"), mailbox.LastError);
        Assert.True(File.Exists(Path.Combine(Store, "mailboxes", "7", "Archive", "00AB.eml")));
        Assert.False(File.Exists(Path.Combine(Store, "mailboxes", "7", "Inbox", "00AB.eml")));
        Assert.True(mailbox.MoveMessage(7, "00AB", "\\Inbox", false));

        Assert.False(mailbox.MoveMessage(8, "00AB", "Archive"));
        Assert.Contains("not found", mailbox.LastError);
        Assert.False(mailbox.MoveMessage(7, "00AB", "Missing"));
        Assert.Contains("Folder Missing", mailbox.LastError);
    }

    [Fact]
    public void FindNamedPropertyLooksUpByNameAndById()
    {
        ScriptMailbox mailbox = new ScriptMailbox();
        ExchangeInfo server = new ExchangeInfo();
        Assert.Equal(unchecked((int)0x8000001F), mailbox.FindNamedProperty(server, false, "user@example.com", "", "00AB", "x-custom", 0, 0x1F));
        Assert.Equal(unchecked((int)0x80010003), mailbox.FindNamedProperty(server, false, "user@example.com", "", "00AB", 34049, 3, 3));

        Assert.Equal(0, mailbox.FindNamedProperty(server, false, "user@example.com", "", "FFFF", "x-custom", 0, 0x1F));
        Assert.Contains("Message FFFF", mailbox.LastError);
    }

    [Fact]
    public void AnalyseOfAMissingDocumentGivesNull()
    {
        Assert.Null(new MessageInfo().Analyse("missing", 0));
        Assert.Null(new MessageInfo().Analyse(Path.Combine(Store, "missing.eml")));
    }
}
