using System.Collections.Generic;

namespace FTObjects
{
    /// <summary>
    /// Common interface of all Full Text search engines
    /// </summary>
    public interface IFT
    {

        /// <summary>
        /// Engine malfunction status. Mostly used when the engine's working is suspended due to license or other issues.
        /// </summary>
        /// <returns>if Suspended, full error message, otherwise is silent</returns>
        string Status();

        void SaveChanges();

        /// <summary>
        /// Queries are tracked by id, so one id can be checked and also stopped while it runs.
        /// </summary>
        bool IsQueryRunning(string queryId);
        void StopQuery(string queryId);

        /// <summary>
        /// Returns counts only, without any documents.
        /// </summary>
        BaseResult GetTotalCount(SearchQuery query);

        SearchQuery CreateEmptyQuery();

        SearchQuery CreateEmptyQuery(SearchQuery query);

        /// <summary>
        /// At most max values are returned. parentId identifies the parent value for nested facets.
        /// </summary>
        Facet[] GetFacet(SearchQuery query, Fields field, object parentId, int max);

        SearchResult GetSimilarDocuments(string itemId);

        /// <summary>
        /// Saved searches are kept per user SID, and these calls look one up by that SID and a
        /// search id.
        /// </summary>
        SearchQuery GetSearchObject(string userSID, string searchId);

        void DeleteSearchObject(string userSID, string searchId);

        void DeleteSearch(string searchId);

        List<SearchQuery> GetSearchHistory(string userSID);

        string HighlightContent(string textcontent, string userSID, string searchId);

        void UpdateQueryHistory(SearchQuery query);

        bool DeleteAllSearch(string userSID);

        SearchSummary GetSearchSummary(string userSID, string searchId);
    }
}
