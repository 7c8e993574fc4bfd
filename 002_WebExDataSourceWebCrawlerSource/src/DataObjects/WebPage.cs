using System;
using System.Collections.Generic;

namespace WebEx.DataSource.WebCrawlerSource.DataObjects
{
    /// <summary>
    /// One crawled or saved page, as it is mapped to a visited-page event.
    /// </summary>
    public class WebPage
    {
        public string LinkPage { get; set; }

        public string Title { get; set; }

        public string Html { get; set; }

        public string ParsedText { get; set; }

        /// <summary>
        /// The page's place in the crawl tree, such as "1.2.1".
        /// </summary>
        public string Index { get; set; }

        public int DepthLevel { get; set; }

        public Uri ParentUri { get; set; }

        public List<Uri> Links { get; set; }

        public List<WebFile> Files { get; set; }
    }
}
