/*
 * Assigns hierarchical index strings to crawled pages. The root gets "1", and each child gets its
 * parent's index plus its order among that parent's children, giving "1", "1.1", "1.2", "1.2.1". A
 * static dictionary maps every index handed out to the number of children issued under it, and
 * Init replaces it with an empty one for a new crawl. When no index can be made, the page gets the
 * parent's index plus ".*", or "*" alone, and its descendants get further ".*" suffixes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Zalvetor.Logger;

namespace WebEx.DataSource.WebCrawlerSource
{
    static class PageIndexHelper
    {
        public const string NoIndex = "*";
        private static ConcurrentDictionary<string, int> _childCountByIndex = new ConcurrentDictionary<string, int>();
        private static readonly object SyncObj = new object();

        public static void Init()
        {
            _childCountByIndex = new ConcurrentDictionary<string, int>();
        }

        internal static string GetIndex(string parentIndex, string info)
        {
            LoggerService.WriteDebug("GetIndex start, parentIndex: " + parentIndex + ", info: " + info + ", \r\ndictionary state:\r\n" +
                                     string.Join("\r\n", _childCountByIndex.Select(k => k.Key + " - " + k.Value)));

            // A page with no parent index is treated as the root.
            if (string.IsNullOrEmpty(parentIndex))
            {
                lock (SyncObj)
                {
                    // Only the first root request after Init gets "1"; any later root in the same
                    // crawl gets "*".
                    if (_childCountByIndex.TryAdd("1", 0))
                    {
                        LoggerService.WriteInfo("Index Cache Added '1' to Page Index Dictionary, info: " + info);
                        return "1";
                    }
                }

                LoggerService.WriteError("Index Cache problem, Could not Add '1' to Page Index Dictionary, info: " + info);
                return GetNoIndex(parentIndex, info);
            }

            // A parent such as "1.*" gives its child "1.*.*" without touching the dictionary.
            if (parentIndex.Contains(NoIndex))
            {
                LoggerService.WriteError("Parent index is NO_INDEX, returning NO_INDEX, parentIndex: " + parentIndex + ", info: " + info);
                return GetNoIndex(parentIndex, info);
            }

            lock (SyncObj)
            {
                // The parent must itself have been issued by GetIndex since the last Init.
                if (!_childCountByIndex.ContainsKey(parentIndex))
                {
                    LoggerService.WriteError("Index Cache problem, parentIndex: " + parentIndex + " does not exist, info: " + info);
                    return GetNoIndex(parentIndex, info);
                }
                // Incrementing the counter and adding the new key both happen under the lock, so
                // two children of one parent never share a number. For example, parent "1.2" with
                // count 1 goes to 2, and the child gets "1.2.2" with count 0.
                _childCountByIndex[parentIndex] += 1;
                var newValue = $"{parentIndex}.{_childCountByIndex[parentIndex]}";
                if (_childCountByIndex.TryAdd(newValue, 0))
                {
                    return newValue;
                }

                LoggerService.WriteError("Could not Add to Page Index Dictionary, new value: " + newValue + ", info: " + info);
                return GetNoIndex(parentIndex, info);
            }
        }

        internal static string GetNoIndex(string parentIndex, string info)
        {
            LoggerService.WriteError("Could not determine Page Index, info: " + info);

            if (!string.IsNullOrEmpty(parentIndex))
            {
                return parentIndex + "." + NoIndex;
            }

            return NoIndex;
        }
    }
}
