/*
 * Adds message operations to IFT: inserting and deleting IndexingMsg documents, deleting a
 * mailbox, searches that return full results or BaseMsg lists, and HTML highlights built from
 * supplied bytes or from mailbox and sequence ids.
 */
using System;
using System.Collections.Generic;

namespace FTObjects
{
    public interface IFTRemoteObject : IFT
    {
        void DeleteMailbox(int locationId, int MBXID);

        bool InsertEPamDocument(IndexingMsg msg);
        bool DeleteEPamDocument(IndexingMsg msg);

        SearchResult SearchEPamDocuments(SearchQuery query);
        List<BaseMsg> SearchEPamDocumentIDs(SearchQuery query);

        string GetHtmlHighlightsExchange(byte[] data, ResultMsg msg, SearchQuery query);

        string GetHtmlHighlightsExchange(SearchQuery query, int mbxId, Int64 docSeqId);
        bool NeedBinaryDataForHighlightExchange(ResultMsg msg);
    }
}
