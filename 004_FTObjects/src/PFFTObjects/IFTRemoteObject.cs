/*
 * File counterpart of the message contract on IFT: insert an IndexingFile, delete an ArchivedFile,
 * search for results or BaseFile lists, and build HTML highlights from bytes or from a document
 * GUID.
 */
using System.Collections.Generic;

namespace PFFTObjects
{
    public interface IFTRemoteObject : FTObjects.IFT
    {
        bool InsertFile(IndexingFile file);
        bool DeleteFile(ArchivedFile file);

        SearchResult SearchFiles(FTObjects.SearchQuery query);
        List<BaseFile> SearchFileIDs(FTObjects.SearchQuery query);

        string GetHtmlHighlightsFiles(byte[] data, ResultFile file, FTObjects.SearchQuery query);
        string GetHtmlHighlightsFiles(FTObjects.SearchQuery query, string docGUID);
        bool NeedBinaryDataForHighlightFiles(ResultFile file);
    }
}
