/*
 * Packs document paths into as few OR-joined property queries as fit a maximum length. It consumes
 * the paths in order from a queue and starts a new query whenever the next clause would exceed the
 * limit.
 */
using System.Collections.Generic;
using RallaRen.PreviewCacheUpdater.Logging;

namespace RallaRen.PreviewCacheUpdater
{
    public static class QueryBuilder
    {
        public static List<string> BuildQueries(
            int maxQueryLength,
            List<string> documentPaths,
            string pathPropertyName)
        {
            ExceptionManager.LogInfo($"Starting to build queries with maximum query length: {maxQueryLength}");

            var queries = new List<string>();
            var documentPathsQueue = new Queue<string>(documentPaths);

            // documentPaths must hold at least one path, since Dequeue on an empty queue throws
            // InvalidOperationException.
            var currentQuery = $@"{pathPropertyName}:""{documentPathsQueue.Dequeue()}""";

            while (documentPathsQueue.Count > 0)
            {
                var currentDocumentPath = documentPathsQueue.Peek();

                var newQueryString = $@"{currentQuery} OR {pathPropertyName}:""{currentDocumentPath}""";
                // A path is dequeued only when it fits; otherwise the current query is closed and
                // the path starts the next one, so a single clause longer than maxQueryLength
                // still becomes its own query.
                if (newQueryString.Length <= maxQueryLength)
                {
                    currentQuery = newQueryString;
                    documentPathsQueue.Dequeue();
                }
                else
                {
                    queries.Add(currentQuery);
                    currentQuery = $@"{pathPropertyName}=""{documentPathsQueue.Dequeue()}""";
                }
            }

            queries.Add(currentQuery);

            for (int i = 0; i < queries.Count; i++)
            {
                ExceptionManager.LogInfo($@"Query {i + 1} has length {queries[i].Length} and query text: {queries[i]}");
            }

            return queries;
        }
    }
}
