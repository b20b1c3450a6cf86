using System;
using System.Collections.Generic;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Utility.Common;

namespace TrackIt.Core.Search
{
    public static class SearchFactory
    {
        public static Search GetInstance(SecurityCredentials credentials)
        {
            return new Search(credentials);
        }
    }

    public class Search : IDisposable
    {
        public Search(SecurityCredentials credentials)
        {
            ValueUtility.AssertNotNullObject("credentials", credentials);
        }

        /// <summary>
        /// For each column that the SearchIndex names for the handler's search, the keys of the rows
        /// whose column contains the terms, grouped by table.
        /// </summary>
        public void Run(DBSession session, SearchHandler searchHandler)
        {
            ValueUtility.AssertNotNullObject("session", session);
            ValueUtility.AssertNotNullObject("searchHandler", searchHandler);

            searchHandler.Results.Clear();
            var indexes = session.Read("select TableName, KeyColumn, ColumnName from SearchIndex where SearchName = @p0",
                r => (Table: r.GetString("TableName"), Key: r.GetString("KeyColumn"), Column: r.GetString("ColumnName")), searchHandler.SearchName);
            foreach (var index in indexes)
            {
                // Table and column names come from the SearchIndex table; the terms are a parameter.
                List<string> keys = session.Read("select " + index.Key + " from " + index.Table + " where " + index.Column + " like @p0",
                    r => Convert.ToString(r[0]), "%" + searchHandler.SearchTerms + "%");
                if (!searchHandler.Results.TryGetValue(index.Table, out SearchResult result))
                {
                    result = new SearchResult();
                    searchHandler.Results.Add(index.Table, result);
                }
                result.Identifiers.AddRange(keys);
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A prepared search: its name and terms, and once run, its results by table name.
    /// </summary>
    public class SearchHandler
    {
        public SearchHandler(SecurityCredentials credentials)
        {
            ValueUtility.AssertNotNullObject("credentials", credentials);
        }

        public string SearchName { get; set; }

        public string SearchTerms { get; set; }

        public Dictionary<string, SearchResult> Results { get; } = new Dictionary<string, SearchResult>();
    }

    public class SearchResult
    {
        public IdentifierCollection Identifiers { get; } = new IdentifierCollection();
    }

    public class IdentifierCollection : List<string>
    {
    }
}
