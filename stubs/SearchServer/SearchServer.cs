// Stand-in for the archive's full-text search server, which cannot be had here. It publishes one
// object at tcp://127.0.0.1:PORT/FTServer over .NET Remoting, for the mail archive (FTObjects) and the
// file archive (PFFTObjects), that keeps what the plug-ins index or delete (a message by DocSeqId and
// Version, a file by DocGuid and Version) and writes it to the index file as XML on SaveChanges.
// Status answers "" (running); the search members, which no plug-in calls, throw NotSupportedException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Xml.Linq;
using FTObjects;

namespace SearchServerStandIn
{
    public class SearchServer : MarshalByRefObject, IFTRemoteObject, PFFTObjects.IFTRemoteObject
    {
        private readonly string _indexFile;
        private readonly Dictionary<string, IndexingMsg> _messages = new Dictionary<string, IndexingMsg>();
        private readonly Dictionary<string, PFFTObjects.IndexingFile> _files = new Dictionary<string, PFFTObjects.IndexingFile>();

        public SearchServer(string indexFile)
        {
            _indexFile = indexFile;
        }

        /// <summary>Listens on 127.0.0.1:port and publishes a new server as FTServer.</summary>
        public static TcpServerChannel Start(int port, string indexFile)
        {
            Hashtable properties = new Hashtable { { "name", "SearchServerStandIn" + port }, { "port", port }, { "bindTo", "127.0.0.1" } };
            TcpServerChannel channel = new TcpServerChannel(properties, new BinaryServerFormatterSinkProvider());
            ChannelServices.RegisterChannel(channel, false);
            RemotingServices.Marshal(new SearchServer(indexFile), "FTServer");
            return channel;
        }

        /// <summary>No lease: the server lives as long as the process.</summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        private static string Key(IndexingMsg msg)
        {
            return msg.DocSeqId + "_" + msg.Version;
        }

        public string Status()
        {
            return "";
        }

        public bool InsertEPamDocument(IndexingMsg msg)
        {
            lock (_messages) _messages[Key(msg)] = msg;
            return true;
        }

        public bool DeleteEPamDocument(IndexingMsg msg)
        {
            lock (_messages) _messages.Remove(Key(msg));
            return true;
        }

        public bool InsertFile(PFFTObjects.IndexingFile file)
        {
            lock (_messages) _files[file.DocGuid + "_" + file.Version] = file;
            return true;
        }

        public void SaveChanges()
        {
            lock (_messages)
            {
                new XElement("index", _files.Values.OrderBy(f => f.DocGuid).ThenBy(f => f.Version).Select(f => new XElement("file",
                    new XAttribute("docguid", f.DocGuid ?? ""), new XAttribute("version", f.Version), new XAttribute("filepath", f.FilePath ?? ""),
                    new XAttribute("filename", f.FileName ?? ""), new XAttribute("hsmid", f.HsmID), new XAttribute("metahsmid", f.MetaHsmID),
                    new XAttribute("retrievetype", f.RetrieveType), new XAttribute("fileserver", f.FileServer ?? ""),
                    new XAttribute("attachmenttype", f.AttachmentType), new XAttribute("acl", string.Join(";", f.ACL ?? new List<string>())))),
                    _messages.Values.OrderBy(m => m.DocSeqId).ThenBy(m => m.Version).Select(m => new XElement("message",
                    new XAttribute("docseqid", m.DocSeqId), new XAttribute("version", m.Version), new XAttribute("docguid", m.DocGuid ?? ""),
                    new XAttribute("mbxid", m.MbxId), new XAttribute("folder", m.Folder ?? ""), new XAttribute("fileid", m.FileId ?? ""),
                    new XAttribute("filename", m.FileName ?? ""), new XAttribute("retrievetype", m.RetrieveType), new XAttribute("fileserver", m.FileServer ?? ""),
                    (m.Attachments ?? new Attachment[0]).Select(a => new XElement("attachment", new XAttribute("name", a.AttachmentName ?? ""),
                        new XAttribute("fileid", a.FileId ?? ""), new XAttribute("type", a.AttachmentType)))))).Save(_indexFile);
            }
        }

        public void DeleteMailbox(int locationId, int MBXID) { throw new NotSupportedException(); }
        public SearchResult SearchEPamDocuments(SearchQuery query) { throw new NotSupportedException(); }
        public List<BaseMsg> SearchEPamDocumentIDs(SearchQuery query) { throw new NotSupportedException(); }
        public string GetHtmlHighlightsExchange(byte[] data, ResultMsg msg, SearchQuery query) { throw new NotSupportedException(); }
        public string GetHtmlHighlightsExchange(SearchQuery query, int mbxId, long docSeqId) { throw new NotSupportedException(); }
        public bool NeedBinaryDataForHighlightExchange(ResultMsg msg) { throw new NotSupportedException(); }
        public bool IsQueryRunning(string queryId) { throw new NotSupportedException(); }
        public void StopQuery(string queryId) { throw new NotSupportedException(); }
        public BaseResult GetTotalCount(SearchQuery query) { throw new NotSupportedException(); }
        public SearchQuery CreateEmptyQuery() { throw new NotSupportedException(); }
        public SearchQuery CreateEmptyQuery(SearchQuery query) { throw new NotSupportedException(); }
        public Facet[] GetFacet(SearchQuery query, Fields field, object parentId, int max) { throw new NotSupportedException(); }
        public SearchResult GetSimilarDocuments(string itemId) { throw new NotSupportedException(); }
        public SearchQuery GetSearchObject(string userSID, string searchId) { throw new NotSupportedException(); }
        public void DeleteSearchObject(string userSID, string searchId) { throw new NotSupportedException(); }
        public void DeleteSearch(string searchId) { throw new NotSupportedException(); }
        public List<SearchQuery> GetSearchHistory(string userSID) { throw new NotSupportedException(); }
        public string HighlightContent(string textcontent, string userSID, string searchId) { throw new NotSupportedException(); }
        public void UpdateQueryHistory(SearchQuery query) { throw new NotSupportedException(); }
        public bool DeleteAllSearch(string userSID) { throw new NotSupportedException(); }
        public SearchSummary GetSearchSummary(string userSID, string searchId) { throw new NotSupportedException(); }
        public bool DeleteFile(PFFTObjects.ArchivedFile file) { throw new NotSupportedException(); }
        public PFFTObjects.SearchResult SearchFiles(SearchQuery query) { throw new NotSupportedException(); }
        public List<PFFTObjects.BaseFile> SearchFileIDs(SearchQuery query) { throw new NotSupportedException(); }
        public string GetHtmlHighlightsFiles(byte[] data, PFFTObjects.ResultFile file, SearchQuery query) { throw new NotSupportedException(); }
        public string GetHtmlHighlightsFiles(SearchQuery query, string docGUID) { throw new NotSupportedException(); }
        public bool NeedBinaryDataForHighlightFiles(PFFTObjects.ResultFile file) { throw new NotSupportedException(); }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : int.Parse(ConfigurationManager.AppSettings["port"]);
            string indexFile = args.Length > 1 ? args[1] : ConfigurationManager.AppSettings["indexfile"];
            Start(port, indexFile);
            Console.WriteLine("Search server stand-in listening on tcp://127.0.0.1:" + port + "/FTServer, index " + indexFile);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
