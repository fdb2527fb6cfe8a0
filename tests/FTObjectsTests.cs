using System;
using MemoryStream = System.IO.MemoryStream;
using System.Runtime.Serialization.Formatters.Binary;
using FTObjects;
using PFFTObjects;
using Xunit;

public class FTObjectsTests
{
    private static T ThroughBinary<T>(T value)
    {
        using (MemoryStream stream = new MemoryStream())
        {
            BinaryFormatter formatter = new BinaryFormatter();
            formatter.Serialize(stream, value);
            stream.Position = 0;
            return (T)formatter.Deserialize(stream);
        }
    }

    [Fact]
    public void SearchQuerySurvivesItsXmlAndBinaryForms()
    {
        SearchQuery query = new SearchQuery();
        query.Id = "q1";
        query.Options.QueryString = "invoice";
        query.Options.Name = new SearchFieldString(SearchOption.like, "report");
        query.Options.ArchivedDate = new SearchFieldDate(SearchOption.interval, null, new DateTime(2020, 1, 1), new DateTime(2020, 2, 1));
        query.Tags.TagGuids = new[] { "tag-1" };
        query.FpServers = new[] { "fp1" };

        SearchQuery fromXml = SearchQuery.DeserializeQuery(SearchQuery.SerializeQuery(query));
        SearchQuery clone = query.Clone();

        foreach (SearchQuery copy in new[] { fromXml, clone })
        {
            Assert.Equal("q1", copy.Id);
            Assert.Equal("invoice", copy.Options.QueryString);
            Assert.Equal(SearchOption.like, copy.Options.Name.So);
            Assert.Equal("report", copy.Options.Name.ExactValue);
            Assert.Equal(new DateTime(2020, 2, 1), copy.Options.ArchivedDate.End());
            Assert.Equal(new[] { "tag-1" }, copy.Tags.TagGuids);
            Assert.Equal(new[] { "fp1" }, copy.FpServers);
            Assert.True(copy.SearchByArchivedProperty());
        }
    }

    [Fact]
    public void OnlyALockConditionMakesAnEmptyQueryArchiveBound()
    {
        SearchQuery query = new SearchQuery();
        query.ClearAdvancedOptions();
        Assert.False(query.SearchByArchivedProperty());
        Assert.False(query.HasOptions);

        query.Options.IsLocked = new SearchFieldBool(SearchOption.locked);
        Assert.True(query.SearchByArchivedProperty());
        Assert.True(query.HasOptions);
    }

    [Fact]
    public void IndexingMessagesAndFilesCrossTheBinaryFormatter()
    {
        IndexingMsg msg = new IndexingMsg();
        msg.DocGuid = "guid-1";
        msg.DocSeqId = 42;
        msg.RetrieveType = FileRetrieveType.FILESERVER;
        msg.FileId = "srv|path";
        msg.AccSIDs = new[] { "S-1-5-21" };
        msg.Attachments = new[] { new Attachment() };
        msg.Attachments[0].AttachmentName = "a.txt";

        IndexingMsg msgCopy = ThroughBinary(msg);
        Assert.Equal("guid-1", msgCopy.DocGuid);
        Assert.Equal(42, msgCopy.DocSeqId);
        Assert.Equal(FileRetrieveType.FILESERVER, msgCopy.RetrieveType);
        Assert.Equal("srv|path", msgCopy.FileId);
        Assert.Equal(new[] { "S-1-5-21" }, msgCopy.AccSIDs);
        Assert.Equal("a.txt", msgCopy.Attachments[0].AttachmentName);

        IndexingFile file = new IndexingFile();
        file.DocGuid = "file-1";
        file.RetrieveType = FileRetrieveType.HTTP;
        file.HsmID = 7;
        file.FilePath = @"\\srv\share\a.doc";
        file.ACL.Add("S-1-1-0");

        IndexingFile fileCopy = ThroughBinary(file);
        Assert.Equal("file-1", fileCopy.DocGuid);
        Assert.Equal(FileRetrieveType.HTTP, fileCopy.RetrieveType);
        Assert.Equal(7, fileCopy.HsmID);
        Assert.Equal(@"\\srv\share\a.doc", fileCopy.FilePath);
        Assert.Equal(new[] { "S-1-1-0" }, fileCopy.ACL);
    }
}
