// Stand-in for the Abot crawler library, which no registry serves: a small working crawler with the
// members that the plug-in calls. It starts from one page, asks the page requester for each page,
// follows the links of each page's content and raises an event before and after each request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Abot.Core;
using Abot.Poco;
using HtmlAgilityPack;

namespace Abot.Poco
{
    public class CrawlConfiguration
    {
        /// <summary>
        /// A page is crawled only while its depth is below this; the start page has depth 1.
        /// </summary>
        public int MaxCrawlDepth { get; set; }

        /// <summary>
        /// This stub never reads this setting and crawls one page at a time on the caller's thread,
        /// whereas Abot runs up to this many pages in parallel.
        /// </summary>
        public int MaxConcurrentThreads { get; set; }

        public int MaxPagesToCrawl { get; set; }

        /// <summary>
        /// Comma-separated content types whose content is downloaded; "*/*" takes any.
        /// </summary>
        public string DownloadableContentTypes { get; set; }

        public bool IsForcedLinkParsingEnabled { get; set; }

        public bool IsSendingCookiesEnabled { get; set; }

        public bool IsSslCertificateValidationEnabled { get; set; }

        /// <summary>
        /// This stub never fetches robots.txt, and it reads none of these robots, anchor, nofollow,
        /// forced-parsing or SSL flags, whereas Abot acts on them.
        /// </summary>
        public bool IsRespectRobotsDotTextEnabled { get; set; }

        public bool IsExternalPageCrawlingEnabled { get; set; }

        public bool IsIgnoreRobotsDotTextIfRootDisallowedEnabled { get; set; }

        public bool IsRespectUrlNamedAnchorOrHashbangEnabled { get; set; }

        public bool IsRespectAnchorRelNoFollowEnabled { get; set; }
    }

    public class PageToCrawl
    {
        public PageToCrawl(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }

        /// <summary>
        /// The page the link was found on; the start page is its own parent.
        /// </summary>
        public Uri ParentUri { get; set; }

        public int CrawlDepth { get; set; }
    }

    public class CrawledPage : PageToCrawl
    {
        public CrawledPage(Uri uri)
            : base(uri)
        {
        }

        public HttpWebRequest HttpWebRequest { get; set; }

        public HttpWebResponseWrapper HttpWebResponse { get; set; }

        public WebException WebException { get; set; }

        public PageContent Content { get; set; }

        public DateTime RequestStarted { get; set; }

        public DateTime RequestCompleted { get; set; }

        public DateTime DownloadContentStarted { get; set; }

        public DateTime DownloadContentCompleted { get; set; }

        /// <summary>
        /// The absolute links of the page's content.
        /// </summary>
        public IEnumerable<Uri> ParsedLinks { get; set; }

        public HtmlDocument HtmlDocument { get; set; }
    }

    public class HttpWebResponseWrapper
    {
        /// <summary>
        /// This stub keeps only the content type, while Abot's wrapper also exposes the status code
        /// and headers.
        /// </summary>
        public HttpWebResponseWrapper(HttpWebResponse response)
        {
            ContentType = response.ContentType;
        }

        public string ContentType { get; }
    }

    public class PageContent
    {
        public string Text { get; set; }
    }

    public class CrawlDecision
    {
        public bool Allow { get; set; }

        public string Reason { get; set; }
    }

    public class CrawlContext
    {
    }

    public class CrawlResult
    {
        public Exception ErrorException { get; set; }

        public bool ErrorOccurred => ErrorException != null;
    }
}

namespace Abot.Core
{
    public interface IWebContentExtractor
    {
        PageContent GetContent(WebResponse response);
    }

    public class WebContentExtractor : IWebContentExtractor
    {
        public virtual PageContent GetContent(WebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return new PageContent { Text = reader.ReadToEnd() };
            }
        }
    }

    public abstract class PageRequester
    {
        protected readonly CrawlConfiguration _config;

        protected IWebContentExtractor _extractor;

        protected CookieContainer _cookieContainer = new CookieContainer();

        protected PageRequester(CrawlConfiguration config)
            : this(config, new WebContentExtractor())
        {
        }

        protected PageRequester(CrawlConfiguration config, IWebContentExtractor contentExtractor)
        {
            _config = config;
            _extractor = contentExtractor;
        }

        public abstract CrawledPage MakeRequest(Uri uri, Func<CrawledPage, CrawlDecision> shouldDownloadContent);

        protected virtual HttpWebRequest BuildRequestObject(Uri uri)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            if (_config.IsSendingCookiesEnabled)
            {
                request.CookieContainer = _cookieContainer;
            }

            return request;
        }

        /// <summary>
        /// Keeps the cookies that the site sets for the next requests.
        /// </summary>
        protected virtual void ProcessResponseObject(HttpWebResponse response)
        {
            if (_config.IsSendingCookiesEnabled)
            {
                _cookieContainer.Add(response.Cookies);
            }
        }
    }
}

namespace Abot.Crawler
{
    public class PageCrawlStartingArgs : EventArgs
    {
        public PageCrawlStartingArgs(PageToCrawl pageToCrawl)
        {
            PageToCrawl = pageToCrawl;
        }

        public PageToCrawl PageToCrawl { get; }
    }

    public class PageCrawlCompletedArgs : EventArgs
    {
        public PageCrawlCompletedArgs(CrawledPage crawledPage)
        {
            CrawledPage = crawledPage;
        }

        public CrawledPage CrawledPage { get; }
    }

    public class PageCrawlDisallowedArgs : EventArgs
    {
        public PageCrawlDisallowedArgs(PageToCrawl pageToCrawl, string disallowedReason)
        {
            PageToCrawl = pageToCrawl;
            DisallowedReason = disallowedReason;
        }

        public PageToCrawl PageToCrawl { get; }

        public string DisallowedReason { get; }
    }

    public class PageLinksCrawlDisallowedArgs : EventArgs
    {
        public PageLinksCrawlDisallowedArgs(CrawledPage crawledPage, string disallowedReason)
        {
            CrawledPage = crawledPage;
            DisallowedReason = disallowedReason;
        }

        public CrawledPage CrawledPage { get; }

        public string DisallowedReason { get; }
    }

    /// <summary>
    /// Crawls one page at a time, breadth first, and raises its events on the crawling thread.
    /// </summary>
    public class PoliteWebCrawler
    {
        private readonly CrawlConfiguration _config;
        private readonly PageRequester _pageRequester;
        private readonly CrawlContext _crawlContext = new CrawlContext();
        private Func<PageToCrawl, CrawlContext, CrawlDecision> _shouldCrawlPage = (page, context) => new CrawlDecision { Allow = true };

        /// <summary>
        /// The parts that the caller passes as null have no counterpart in this stand-in.
        /// </summary>
        public PoliteWebCrawler(CrawlConfiguration crawlConfiguration, object unused2, object unused3, object unused4,
            PageRequester pageRequester, object unused6, object unused7, object unused8, object unused9)
        {
            // The other seven arguments are discarded, so no decision maker, scheduler, link
            // parser, rate limiter or robots.txt finder takes part, whereas Abot creates its
            // default for each one passed as null.
            _config = crawlConfiguration;
            _pageRequester = pageRequester;
        }

        public event EventHandler<PageCrawlStartingArgs> PageCrawlStartingAsync;

        public event EventHandler<PageCrawlCompletedArgs> PageCrawlCompletedAsync;

        public event EventHandler<PageCrawlDisallowedArgs> PageCrawlDisallowedAsync;

        public event EventHandler<PageLinksCrawlDisallowedArgs> PageLinksCrawlDisallowedAsync;

        public void ShouldCrawlPage(Func<PageToCrawl, CrawlContext, CrawlDecision> decisionMaker)
        {
            _shouldCrawlPage = decisionMaker;
        }

        public CrawlResult Crawl(Uri uri, CancellationTokenSource cancellationTokenSource)
        {
            var result = new CrawlResult();
            var pages = new Queue<PageToCrawl>();
            var found = new HashSet<Uri> { uri };
            var crawled = 0;
            pages.Enqueue(new PageToCrawl(uri) { ParentUri = uri, CrawlDepth = 1 });
            try
            {
                // In this stub a MaxPagesToCrawl of zero crawls nothing, whereas Abot treats zero
                // as no limit.
                while (pages.Count > 0 && crawled < _config.MaxPagesToCrawl && !cancellationTokenSource.IsCancellationRequested)
                {
                    var page = pages.Dequeue();
                    var decision = ShouldCrawl(page);
                    if (!decision.Allow)
                    {
                        PageCrawlDisallowedAsync?.Invoke(this, new PageCrawlDisallowedArgs(page, decision.Reason));
                        continue;
                    }

                    crawled++;
                    // Here each handler runs to completion before the request starts, whereas Abot
                    // raises these Async events without waiting for their handlers.
                    PageCrawlStartingAsync?.Invoke(this, new PageCrawlStartingArgs(page));
                    var crawledPage = _pageRequester.MakeRequest(page.Uri, ShouldDownloadContent);
                    crawledPage.ParentUri = page.ParentUri;
                    crawledPage.CrawlDepth = page.CrawlDepth;
                    ParseLinks(crawledPage);
                    PageCrawlCompletedAsync?.Invoke(this, new PageCrawlCompletedArgs(crawledPage));

                    if (page.CrawlDepth + 1 >= _config.MaxCrawlDepth)
                    {
                        PageLinksCrawlDisallowedAsync?.Invoke(this, new PageLinksCrawlDisallowedArgs(crawledPage, "MaxCrawlDepth limit reached"));
                        continue;
                    }

                    foreach (var link in crawledPage.ParsedLinks.Where(found.Add))
                    {
                        pages.Enqueue(new PageToCrawl(link) { ParentUri = page.Uri, CrawlDepth = page.CrawlDepth + 1 });
                    }
                }
            }
            catch (Exception ex)
            {
                result.ErrorException = ex;
            }

            return result;
        }

        private CrawlDecision ShouldCrawl(PageToCrawl page)
        {
            if (!_config.IsExternalPageCrawlingEnabled && page.Uri.Authority != page.ParentUri.Authority)
            {
                return new CrawlDecision { Allow = false, Reason = "Link is external" };
            }

            return _shouldCrawlPage(page, _crawlContext);
        }

        private CrawlDecision ShouldDownloadContent(CrawledPage page)
        {
            var contentType = page.HttpWebResponse.ContentType ?? string.Empty;
            var allow = _config.DownloadableContentTypes.Split(',')
                .Any(type => type == "*/*" || contentType.StartsWith(type.Trim(), StringComparison.OrdinalIgnoreCase));
            return new CrawlDecision { Allow = allow, Reason = allow ? null : "Content type is not downloadable" };
        }

        /// <summary>
        /// Parses the page's content and its absolute http and https links.
        /// </summary>
        private static void ParseLinks(CrawledPage page)
        {
            page.HtmlDocument = new HtmlDocument();
            page.HtmlDocument.LoadHtml(page.Content?.Text ?? string.Empty);
            var links = new List<Uri>();
            foreach (var anchor in page.HtmlDocument.DocumentNode.SelectNodes("//a[@href]") ?? Enumerable.Empty<HtmlNode>())
            {
                if (Uri.TryCreate(page.Uri, HtmlEntity.DeEntitize(anchor.GetAttributeValue("href", string.Empty)), out var link) && link.Scheme.StartsWith("http"))
                {
                    links.Add(link);
                }
            }

            page.ParsedLinks = links.Distinct().ToList();
        }
    }
}
