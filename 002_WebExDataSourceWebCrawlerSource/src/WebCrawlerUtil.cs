/*
 * Crawls a site from a configured start URL with Abot's polite crawler, then turns each fetched
 * page into a WebPage holding its HTML, parsed text, links, title, a hierarchical index and
 * downloaded files. Crawler events count the pages that start and collect the completed ones in a
 * bag. After Crawl returns, StartToCrawlContent processes the collected pages one depth level at a
 * time, in parallel within a level, and reports each page through OnNewPage. File downloads add to
 * a shared byte total, and reaching the size limit cancels the internal token source, which stops
 * both further crawl decisions and further downloads. The constructor builds the configuration,
 * cookies and crawler that StartToCrawl needs, so it must succeed before a crawl starts.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

using Abot.Core;
using Abot.Crawler;
using Abot.Poco;

using Zalvetor.Logger;
using HtmlAgilityPack;
using WebEx.DataSource.SdkCommon;
using WebEx.DataSource.SdkCommon.Helpers;
using WebEx.DataSource.SdkCommon.Html;
using WebEx.DataSource.WebCrawlerSource.DataObjects;
using WebEx.SDK.DTO;
using WebEx.SDK.Enums;
using WebEx.SDK.Interfaces;
using WebEx.SDK.ProviderSdk.DTO;
using WebEx.SDK.ProviderSdk.Enums;

using WebPage = WebEx.DataSource.WebCrawlerSource.DataObjects.WebPage;

using YoutubeExtractor;
using WebEx.DataSource.WebCrawlerSource.Properties;

#endregion

namespace WebEx.DataSource.WebCrawlerSource
{
    /// <summary>
    /// Counters, bags, the index cache and the byte total are never reset, so the state of one
    /// instance builds up over a single crawl.
    /// </summary>
    public class WebCrawlerUtil
    {
        #region Constants

        /// <summary>
        /// The first matching &lt;base&gt; element becomes the base that relative file links
        /// resolve against.
        /// </summary>
        private const string XPathBase = "//base[@href]";

        private const string XPathImage = "//img[@src]";

        private const string XPathLink = "//link[@rel]";

        private const string XPathJs = "//script[@src]";

        private const string XPathA = "//a[@href]";

        /// <summary>
        /// The page title is read only from &lt;title&gt; inside &lt;head&gt;.
        /// </summary>
        private const string XPathPageTitle = "//head/title";

        private const string AttributeSrc = "src";

        private const string AttributeHref = "href";

        private const string Http = "http";

        /// <summary>
        /// Only anchors whose URL contains this text are treated as video watch pages in
        /// GetYoutubeWebFiles.
        /// </summary>
        private const string YouTubeVideoLinkPart = "watch?";

        private const string DefaultRequestHeadersRefere = "Referer";

        /// <summary>
        /// Caps how many pages of one depth level are processed at once in StartToCrawlContent.
        /// </summary>
        private const int MaxDegreeOfParallelismPageContentCrawl = 5;

        /// <summary>
        /// A stream is chosen only if it matches both this type and the resolution below; a page
        /// with no such stream throws from First, and that page is logged and skipped.
        /// </summary>
        private const VideoType DefaultYoutubeVideoType = VideoType.Mp4;

        private const int DefaultYoutubsVideoResolution = 360;

        #endregion

        #region Class members

        private readonly ILogger _logger;

        private readonly ISdkServerProcessor _serverProcessor;

        private readonly WebCrawlerSettingsDto _settings;

        private readonly WebContentExtractorJs _contentExtractor;

        private PoliteWebCrawler _crawler;

        private CrawlConfiguration _crawlConfig;

        /// <summary>
        /// The start URL, which also serves as the fallback base when a page has no usable &lt;base
        /// href&gt;.
        /// </summary>
        private Uri _uri;

        /// <summary>
        /// ThreadStatic because GetFiles runs on several Parallel.ForEach threads at once. Each
        /// thread sets its own base in GetFiles, and GetFileList then reads it on that same thread.
        /// </summary>
        [ThreadStatic]
        private static Uri _base;

        /// <summary>
        /// Internal source passed to Abot's Crawl; only Cancel trips it, which happens when the
        /// size limit is reached.
        /// </summary>
        private readonly CancellationTokenSource _crawlerCts;

        private CancellationToken _crawlerCt;

        /// <summary>
        /// External source, replaced on each StartToCrawl call; the constructor creates one so
        /// IsCanceled works before any crawl starts.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// Incremented for every page Abot starts to fetch; WaitTill and the max-pages check
        /// compare other counts against it.
        /// </summary>
        private int _pagesStarted;

        /// <summary>
        /// Incremented for each page that fails, arrives empty, or is finished in
        /// StartToCrawlContent, so it reaches _pagesStarted once every started page has been
        /// accounted for.
        /// </summary>
        private int _pagesEnded;

        /// <summary>
        /// Regex patterns; a link is dropped before download if its text matches any of them. The
        /// dots are wildcards, so "main.(.{8,8}).js" matches "main.12345678.js": "main", one
        /// character, exactly eight characters, one character, then "js".
        /// </summary>
        private readonly List<string> _harmFileLinks = new List<string>
        {
            "main.(.{8,8}).js",
            "common.(.{7,7}).js",
            "main.(.{20,20}).js",
            "jquery.json.js"
        };

        /// <summary>
        /// Used as the HttpClient timeout for each file download, built from
        /// OnePageTimeoutInSeconds.
        /// </summary>
        private readonly TimeSpan _filesDowloadTimeOut;

        /// <summary>
        /// The byte total of this crawl's downloaded files, added to from parallel page
        /// processing.
        /// </summary>
        private long _totalCrawlSize;

        public Action<HttpWebRequest> OnRequest;

        /// <summary>
        /// Invoked once per finished WebPage from the parallel worker threads, so handlers can run
        /// concurrently.
        /// </summary>
        public Action<WebPage> OnNewPage;

        /// <summary>
        /// Cookies for Abot's page requester, stored with URL-encoded names; _cookieContainer keeps
        /// the raw names for HttpClient downloads.
        /// </summary>
        private readonly CookieCollection _cookiesCollection;

        private readonly CookieContainer _cookieContainer;

        /// <summary>
        /// Final output: one WebPage per page processed in StartToCrawlContent, filled in no fixed
        /// order.
        /// </summary>
        public readonly ConcurrentBag<WebPage> CrawledPages;

        /// <summary>
        /// Pages that completed with non-empty content, waiting for StartToCrawlContent.
        /// </summary>
        private readonly ConcurrentBag<CrawledPage> _crawledPagesLBag;

        /// <summary>
        /// Maps a page's absolute URI to its index so that children can build their own index from
        /// their parent's index.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _pageIndexCacheByUri;

        private readonly object _syncToken = new object();


        #endregion

        #region Constructory

        public WebCrawlerUtil(
            ISdkServerProcessor serverProcessor,
            ILogger logger,
            WebCrawlerSettingsDto settings)
        {
            _logger = logger;

            // Exceptions are logged rather than thrown, so the object can exist with every field
            // after the failing step left unset.
            try
            {
                _cts = new CancellationTokenSource();
                _crawlerCts = new CancellationTokenSource();
                _crawlerCt = _crawlerCts.Token;
                _serverProcessor = serverProcessor;
                _settings = settings;
                _cookiesCollection = new CookieCollection();
                _cookieContainer = new CookieContainer();
                CrawledPages = new ConcurrentBag<WebPage>();
                _crawledPagesLBag = new ConcurrentBag<CrawledPage>();
                _pageIndexCacheByUri = new ConcurrentDictionary<string, string>();
                _contentExtractor = new WebContentExtractorJs(settings.UserCredentials);
                // UpdateConfigurations must run first, because InitCrawler passes _crawlConfig to
                // the page requester and to the crawler.
                UpdateConfigurations(settings);
                InitCrawler(settings);
                // TimeSpan takes days, hours, minutes and seconds, so a setting of 30 gives 30
                // seconds.
                _filesDowloadTimeOut = new TimeSpan(0, 0, 0, _settings.OnePageTimeoutInSeconds);
                _totalCrawlSize = 0;
            }
            catch (Exception ex)
            {
                _logger.WriteError(ex);
            }
        }

        #endregion

        #region Public

        /// <summary>
        /// Runs the link crawl to completion, waits for the event handlers to catch up, extracts
        /// page content, and then reports which limit, if any, ended the crawl.
        /// </summary>
        public CrawlStatus StartToCrawl(CancellationTokenSource cancellationTokenSource)
        {
            _cts = cancellationTokenSource;
            // Blocks until Abot finishes. Because the crawler holds only the internal source, the
            // external token takes effect through IsCanceled checks in the handlers and loops.
            var crawlResult = _crawler.Crawl(_uri, _crawlerCts);

            // A crawl that ended through cancellation is not treated as a failure; only errors
            // from an uncancelled crawl are rethrown.
            if (crawlResult.ErrorOccurred && !IsCanceled())
            {
                throw crawlResult.ErrorException;
            }

            // Pages that fail or arrive empty never enter the bag, so the bag count can stay below
            // _pagesStarted; in that case the wait runs all three rounds.
            WaitTill(() => _crawledPagesLBag.Count);
            StartToCrawlContent();

            WaitTill(() => _pagesEnded);

            // Counts as reached only when the started count equals the setting exactly.
            if (_pagesStarted == _settings.MaxPagesToCrawl)
            {
                return CrawlStatus.MaxPagesReached;
            }

            if (IsMaxSizeCrawlReached())
            {
                return CrawlStatus.MaxCrawlSizeReached;
            }

            return CrawlStatus.Success;
        }

        /// <summary>
        /// Waits at most three rounds, reading both counts again before each. Each round lasts
        /// 3000 ms times the gap between the two counts: with 10 started and 8 available, the gap
        /// is 2 and a round waits 6 s. Cancellation ends the wait early.
        /// </summary>
        private void WaitTill(Func<int> availablePages)
        {
            for (var i = 0; i < 3 && availablePages() != _pagesStarted && !IsCanceled(); i++)
            {
                _logger.WriteInfo($"WaitTill i = {i}, availablePages = {availablePages()}, _pagesStarted = {_pagesStarted}");
                // Waits on the crawler token's handle instead of sleeping, so Cancel wakes the
                // wait at once.
                _crawlerCt.WaitHandle.WaitOne(new TimeSpan(0, 0, 0, 0, 3000 * Math.Abs(availablePages() - _pagesStarted)));
            }
        }

        /// <summary>
        /// Builds a WebPage for each distinct collected page, level by level, and raises OnNewPage
        /// for each.
        /// </summary>
        private void StartToCrawlContent()
        {	
			_logger.WriteInfo("StartToCrawlContent");
            // Duplicates are removed by URI, ignoring case, so a page delivered twice is processed
            // only once.
            List<CrawledPage> distinctPages = _crawledPagesLBag.Distinct(new CrawledPageComparer()).ToList();

            // Levels run in order because GetPageIndex needs the parent's index already cached; a
            // depth-2 page looks up its depth-1 parent. Only depths 1 through MaxDepthToCrawl are
            // processed; other pages in the bag are skipped.
            for (int depth = 1; depth <= _settings.MaxDepthToCrawl; depth++)
            {
				_logger.WriteInfo($"On depth {depth}");
                Parallel.ForEach(distinctPages.Where(x => x.CrawlDepth == depth), new ParallelOptions { MaxDegreeOfParallelism = MaxDegreeOfParallelismPageContentCrawl }, crawledPage =>
                {
                    WebPage webPage = new WebPage();
                    _logger.WriteInfo("Crawl page content started " + crawledPage.Uri.AbsoluteUri);

                    webPage.LinkPage = crawledPage.Uri.AbsoluteUri;
                    webPage.Html = crawledPage.Content?.Text;
                    webPage.ParsedText = HtmlContentExtractor.ExtractDespiteErrors(crawledPage.Content?.Text);
                    webPage.Links = crawledPage.ParsedLinks.ToList();
                    webPage.ParentUri = crawledPage.ParentUri;
                    webPage.DepthLevel = crawledPage.CrawlDepth;
                    webPage.Title = crawledPage.HtmlDocument?.DocumentNode?.SelectSingleNode(XPathPageTitle)?.InnerText;
                    // Must run within the level loop so that pages on the next level find this
                    // page's index in the cache.
                    SetPageIndex(webPage);
                    // Downloads run synchronously inside this worker, so a slow file holds one of
                    // the five parallel slots.
                    webPage.Files = GetFiles(crawledPage.HtmlDocument, webPage.Html);

                    _logger.WriteInfo("Crawl of page succeeded " + crawledPage.Uri.AbsoluteUri);

                    CrawledPages.Add(webPage);
                    Interlocked.Increment(ref _pagesEnded);

                    // The counter is raised before the handler runs, so an exception thrown by the
                    // handler still leaves this page counted.
                    OnNewPage(webPage);
                });
            }
        }

        /// <summary>
        /// Returns null for null or empty HTML; otherwise it parses the HTML and collects files the
        /// same way crawled pages do.
        /// </summary>
        public List<WebFile> GetFiles(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return null;
            }

            var htmlDocument = new HtmlDocument();
            htmlDocument.LoadHtml(html);

            return GetFiles(htmlDocument, html);
        }

        public IEnumerable<Uri> GetVideoLinks(string html)
        {
            List<Uri> videoUris = new List<Uri>();
            MatchCollection mathes = Regex.Matches(html, "(\"url\":\"(.*?)\")");
            foreach (Match match in mathes)
            {
                try
                {
                    videoUris.Add(new Uri(match.Value.Replace("\"url\":\"", string.Empty).Replace("\"", string.Empty)));
                }
                catch (Exception ex)
                {
                    _logger.WriteDebug(ex.Message);
                }
            }

            return videoUris;
        }
        #endregion

        #region Private
        private string GenerateFileName(Uri uri)
        {
            var fileName = Path.GetFileNameWithoutExtension(uri.AbsoluteUri);

            if (!string.IsNullOrEmpty(uri.Query))
            {
                fileName = Path.GetFileNameWithoutExtension(fileName.Split('?').FirstOrDefault()) ?? "";
            }

            return fileName;
        }

        /// <summary>
        /// Creates a fresh handler and client for each call but shares _cookieContainer, so session
        /// cookies from the start URL go along with every download. The Referer is always the start
        /// URL.
        /// </summary>
        public async Task<WebFile> DownloadAsyncFile(Uri url, TimeSpan filesDowloadTimeOut)
        {
            using (var clientHandler = new HttpClientHandler
            {
                CookieContainer = _cookieContainer,
                MaxAutomaticRedirections = 50,
                UseCookies = true,
                UseProxy = false
            })
            using (var client = new HttpClient(clientHandler))
            {
                client.Timeout = filesDowloadTimeOut;
                client.DefaultRequestHeaders.Referrer = new Uri(_settings.Url);
                
                var response = await client.GetAsync(url);

                // A non-success status is reported to the server processor as a warning and gives
                // null; DownloadFiles and GetYoutubeWebFiles catch what follows and skip that
                // file.
                if (!response.IsSuccessStatusCode)
                {
                    var sdkException = new SdkException(
                        ErrorType.DATAEXTRACTION_BAD_INPUT,
                        SeverityType.Warning,
                        $"Unable to reach requested URL: \"{url}\", server response {response.StatusCode}"
                        );
                    _serverProcessor.OnError(sdkException);
                    
                    return null;
                }

                var content = await response.Content.ReadAsByteArrayAsync();
                
                return new WebFile
                {
                    Link = url.AbsoluteUri,
                    Content = content,
                    
                    Name = HttpUtility.UrlDecode(GetFileName(response, url))
                };
            }
        }

		/// <summary>
		/// Uses the file name of the Content-Disposition header, unquoted and decoded. When the
		/// header gives none, the last URL segment is used instead.
		/// </summary>
		private static string GetFileName(HttpResponseMessage httpResponse, Uri fileUrl)
		{
			var fileName = "";

			try
			{
                var contentDisposition = httpResponse.Content.Headers.ContentDisposition;

                if (contentDisposition != null)
                {
                    // The RFC 5987 filename* value is preferred over filename, and surrounding
                    // quotes are trimmed.
                    fileName = (contentDisposition.FileNameStar ?? contentDisposition.FileName)?.Trim('"');
                }
			}
			catch (Exception)
			{
                //ignored
			}

            if (string.IsNullOrWhiteSpace(fileName))
			{
				fileName = fileUrl.Segments.Last();
			}

            return fileName;
		}

        private bool IsMaxSizeCrawlReached()
        {
            // MaxCrawlSize is in megabytes.
            return _totalCrawlSize >= _settings.MaxCrawlSize * (long)CefGlobal.Mb;
        }

        private void UpdateConfigurations(WebCrawlerSettingsDto settings)
        {
            // Depth is one above the setting, so Abot fetches one level beyond MaxDepthToCrawl
            // even though StartToCrawlContent stops at the setting. External pages are followed
            // only for user-created crawls.
            _crawlConfig = new CrawlConfiguration
            {
                MaxCrawlDepth = settings.MaxDepthToCrawl + 1,
                MaxConcurrentThreads = 10,
                MaxPagesToCrawl = settings.MaxPagesToCrawl,
                DownloadableContentTypes = "text/html,application/json,text/plain,text/css,css,*/*",
                IsForcedLinkParsingEnabled = true,
                IsSendingCookiesEnabled = true,
                IsSslCertificateValidationEnabled = true,
                IsRespectRobotsDotTextEnabled = true,
                IsExternalPageCrawlingEnabled = settings.Type.HasFlag(CrawlType.UserCreated),
                IsIgnoreRobotsDotTextIfRootDisallowedEnabled = true,
                IsRespectUrlNamedAnchorOrHashbangEnabled = true,
                IsRespectAnchorRelNoFollowEnabled = true
            };
        }

        private void InitCrawler(WebCrawlerSettingsDto settings)
        {
            _uri = new Uri(settings.Url);

            // Each cookie is added inside its own try, so one cookie that fails is logged and the
            // rest are still added.
            if (settings.Cookies != null)
            {
                foreach (Cookie cookie in settings.Cookies)
                {
                    try
                    {
                        _cookiesCollection.Add(new Cookie(HttpUtility.UrlEncode(cookie.Name), cookie.Value));
                        _cookieContainer.Add(_uri, new Cookie(cookie.Name, cookie.Value));
                    }
                    catch (Exception ex)
                    {
                        _logger.WriteError(ex);
                    }
                }
            }

            var pageRequester = new PageRequesterWithCoockies(_crawlConfig, settings.Url, _logger, _contentExtractor);
            pageRequester.SetCookies(_cookiesCollection);

            // The null arguments leave the rest of Abot's components at their defaults; only the
            // cookie-aware page requester is supplied.
            _crawler = new PoliteWebCrawler(_crawlConfig, null, null, null, pageRequester, null, null, null, null);
            _crawler.ShouldCrawlPage(ShouldCrawlPage(settings));
            _crawler.PageCrawlStartingAsync += crawler_ProcessPageCrawlStarting;
            _crawler.PageCrawlCompletedAsync += crawler_ProcessPageCrawlCompleted;
            _crawler.PageCrawlDisallowedAsync += crawler_PageCrawlDisallowed;
            _crawler.PageLinksCrawlDisallowedAsync += crawler_PageLinksCrawlDisallowed;
        }

        private Func<PageToCrawl, CrawlContext, CrawlDecision> ShouldCrawlPage(WebCrawlerSettingsDto settings)
        {
            // The pattern is matched against the full URI string. Once the byte total reaches the
            // limit, this also trips cancellation, so no further pages are allowed.
            return (pageToCrawl, crawlContext) =>
            {
                if (settings.UrlPattern != null && !settings.UrlPattern.IsMatch(pageToCrawl.Uri.ToString()))
                {
                    return new CrawlDecision { Allow = false, Reason = "Don't crawl outside domain" };
                }

                if (IsMaxSizeCrawlReached())
                {
                    Cancel();
                    return new CrawlDecision { Allow = false, Reason = "Over Max size" };
                }

                return new CrawlDecision { Allow = true };
            };
        }

        /// <summary>
        /// Runs on Abot's threads. After cancellation, pages are neither counted nor collected, and
        /// WaitTill stops early through IsCanceled.
        /// </summary>
        private void crawler_ProcessPageCrawlCompleted(object sender, PageCrawlCompletedArgs e)
        {
            CrawledPage crawledPage = e.CrawledPage;

            if (IsCanceled())
            {
                return;
            }

            if (crawledPage == null)
            {
                _logger.WriteInfo("Crawl of page failed!");
                _serverProcessor.OnError(new SdkException(ErrorType.TECHNOLOGY_ERROR, SeverityType.Error, Resources.Error_CapturePageNull));

                // Failed and empty pages count as ended here because they never reach
                // StartToCrawlContent.
                Interlocked.Increment(ref _pagesEnded);

                return;
            }

            if (String.IsNullOrEmpty(crawledPage.Content?.Text))
            {
                string message = Resources.Error_PageHadNoContent + " " + crawledPage.Uri.AbsoluteUri;
                _logger.WriteInfo(message);
                _serverProcessor.OnError(new SdkException(ErrorType.TECHNOLOGY_ERROR, SeverityType.Warning, message));

                Interlocked.Increment(ref _pagesEnded);

                return;
            }

            _crawledPagesLBag.Add(crawledPage);
        }

        /// <summary>
        /// The index is computed before the page is cached, so the cache holds this page's own
        /// index for its children.
        /// </summary>
        internal void SetPageIndex(WebPage page)
        {
            page.Index = GetPageIndex(page);
            AddPageToCache(page);
        }

        /// <summary>
        /// A cached URI returns its stored index. A root page passes a null parent index. Any other
        /// page needs its parent already cached; if it is not, the dictionary indexer throws
        /// KeyNotFoundException, which is logged, and NoIndex is returned.
        /// </summary>
        private string GetPageIndex(WebPage page)
        {
            try
            {
                if (_pageIndexCacheByUri.ContainsKey(page.LinkPage))
                {
                    return _pageIndexCacheByUri[page.LinkPage];
                }

                return PageIndexHelper.GetIndex(IsRootPage(page) ? null : _pageIndexCacheByUri[page.ParentUri.AbsoluteUri], page.LinkPage);
            }
            catch (Exception ex)
            {
                _logger.WriteError($"page:{page.LinkPage}, parent: {page.ParentUri.AbsoluteUri}  Exception:{ex}");
            }

            return PageIndexHelper.NoIndex;
        }

        /// <summary>
        /// The first index stored for a URI is kept, and later duplicates are only logged.
        /// </summary>
        private void AddPageToCache(WebPage page)
        {
            if (!_pageIndexCacheByUri.ContainsKey(page.LinkPage))
            {
                _pageIndexCacheByUri.TryAdd(page.LinkPage, page.Index);
            }
            else
            {
                _logger.WriteInfo("AddPageToCache - already in cache: " + page.LinkPage);
            }
        }

        private static bool IsRootPage(WebPage page)
        {
            LoggerService.WriteDebug($"IsRootPage - page.LinkPage: {page.LinkPage}, result: {page.LinkPage.ToLower() == page.ParentUri.ToString().ToLower()}");
            bool isRootPage = page.LinkPage.ToLower() == page.ParentUri.ToString().ToLower();
            if (isRootPage)
            {
                LoggerService.WriteInfo("page is root, page.LinkPage: " + page.LinkPage.ToLower() + ", page.ParentUri: " + page.ParentUri.ToString().ToLower());
            }

            return isRootPage;
        }

        /// <summary>
        /// Gathers candidate links by type, filters them, downloads them one by one, and then adds
        /// any video files.
        /// </summary>
        private List<WebFile> GetFiles(
            HtmlDocument document,
            string html)
        {
            // Must run before any GetFileList call on this thread, because GetFileList resolves
            // relative links against _base.
            _base = GetBaseUri(document);
            var fileLinks = new List<Uri>();

            if (_settings.Type.HasFlag(CrawlType.Images))
            {
                fileLinks.AddRange(GetFileList(document, XPathImage, AttributeSrc));
            }

            if (_settings.Type.HasFlag(CrawlType.Videos))
            {
                fileLinks.AddRange(GetVideoLinks(html));
            }

            if (_settings.Type.HasFlag(CrawlType.RelatedLinks))
            {
                fileLinks.AddRange(GetFileList(document, XPathA, AttributeHref));
            }

            // Script and <link> resources are collected whatever the crawl type.
            fileLinks.AddRange(GetFileList(document, XPathJs, AttributeSrc));
            fileLinks.AddRange(GetFileList(document, XPathLink, AttributeHref));

            // StartsWith("http") keeps both http and https.
            fileLinks = fileLinks.Where(RemoveNonHttpLinks).ToList();
            fileLinks = fileLinks.Where(x => _harmFileLinks.TrueForAll(harm => !Regex.IsMatch(x.ToString(), harm))).ToList();

            // When images are not requested, image files are removed by extension, including any
            // reached through <a> or <link> elements.
            if (!_settings.Type.HasFlag(CrawlType.Images))
            {
                fileLinks = fileLinks.Where(RemoveImages).ToList();
            }

            // Distinct uses Uri equality, so the same file found through an <img> and an <a> is
            // downloaded once.
            fileLinks = fileLinks.Distinct().ToList();

            List<WebFile> webFiles = new List<WebFile>();
            webFiles.AddRange(DownloadFiles(fileLinks));

            if (_settings.Type.HasFlag(CrawlType.Videos))
            {
                webFiles.AddRange(GetYoutubeWebFiles(document, XPathA, AttributeHref));
            }

            return webFiles;
        }

        private bool RemoveImages(Uri uri)
        {
            return Path.GetExtension(uri.AbsolutePath).GetFileTypes() != FileTypes.Image;
        }

        /// <summary>
        /// Returns true to keep a link. Scheme throws for relative URIs, and the catch drops them.
        /// </summary>
        private bool RemoveNonHttpLinks(Uri x)
        {
            try
            {
                return !string.IsNullOrEmpty(x.ToString()) && x.Scheme.StartsWith(Http);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The start URL is included so that a crawl started on a watch page also downloads its
        /// video. Links are deduplicated and resolved in parallel, and each failure is logged
        /// without stopping the others.
        /// </summary>
        private IEnumerable<WebFile> GetYoutubeWebFiles(HtmlDocument crawledPageHtmlDocument, string xPath, string attributeName)
        {
            var webFilesList = new ConcurrentBag<WebFile>();
            List<Uri> uriList = new List<Uri> { new Uri(_settings.Url) };

            uriList.AddRange(GetFileList(crawledPageHtmlDocument, xPath, attributeName));

            Parallel.ForEach(uriList.Where(x => x.ToString().Contains(YouTubeVideoLinkPart)).Distinct().ToList(), link =>
            {
                try
                {

                    var svideoInfo = DownloadUrlResolver.GetDownloadUrls(link.ToString(), false).First(info => info.VideoType == DefaultYoutubeVideoType && info.Resolution == DefaultYoutubsVideoResolution);

                    if (svideoInfo.RequiresDecryption)
                    {
                        DownloadUrlResolver.DecryptDownloadUrl(svideoInfo);
                    }

                    // Characters that are invalid in file names become '_', so "A/B: C" becomes
                    // "A_B_ C".
                    var vName = Path.GetInvalidFileNameChars().Aggregate(svideoInfo.Title, (current, c) => current.Replace(c, '_'));

                    var webFile = DownloadAsyncFile(new Uri(svideoInfo.DownloadUrl), _filesDowloadTimeOut).Result;

                    webFilesList.Add(new WebFile
                    {
                        Content = webFile.Content,
                        Status = webFile.Status,
                        Name = vName,
                        Link = link.ToString(),
                        Extension = svideoInfo.VideoExtension,
                        Type = FileTypes.Video
                    });
                }
                catch (Exception ex)
                {
                    _logger.WriteError(ex);
                }
            });

            return webFilesList;
        }

        /// <summary>
        /// A relative &lt;base href&gt; such as "/app/" makes new Uri throw, and the catch falls
        /// back to the start URL, as it does when the page has no &lt;base&gt;.
        /// </summary>
        private Uri GetBaseUri(HtmlDocument crawledPageHtmlDocument)
        {
            Uri uri = null;

            try
            {
                var baseList = crawledPageHtmlDocument?.DocumentNode?.SelectNodes(XPathBase);
                if (baseList != null)
                {
                    uri = baseList.Select(path => new Uri(path.Attributes[AttributeHref].Value)).FirstOrDefault();
                }
            }
            catch (Exception)
            {
                return _uri;
            }

            return uri ?? _uri;
        }

        /// <summary>
        /// Downloads run one after another; each file's bytes are added to the shared total before
        /// the limit is checked.
        /// </summary>
        private List<WebFile> DownloadFiles(IEnumerable<Uri> uriList)
        {
            List<WebFile> webFilesList = new List<WebFile>();

            foreach (var uri in uriList)
            {
                WebFile webFile = new WebFile();

                try
                {
                    webFile.Link = uri.AbsoluteUri;

                    var downloadedFile = DownloadAsyncFile(uri, _filesDowloadTimeOut).Result;

                    // The response's file name wins; GenerateFileName is used only when the
                    // response gives none.
                    webFile.Name = string.IsNullOrEmpty(downloadedFile.Name) ? GenerateFileName(uri) : downloadedFile.Name;
                    webFile.Content = downloadedFile.Content;
                    webFile.Status = downloadedFile.Status;

                    webFile.Extension = string.IsNullOrEmpty(downloadedFile.Name)
                                            ? Path.GetExtension(uri.AbsolutePath)
                                            : Path.GetExtension(downloadedFile.Name);
                    webFile.Type = webFile.Extension.GetFileTypes();

                    Interlocked.Add(ref _totalCrawlSize, webFile.Content.Length);

                    if (IsMaxSizeCrawlReached())
                    {
                        Cancel();
                    }

                    // The file that crosses the limit is counted in the total but not returned,
                    // and the loop ends; an external cancellation also ends it here.
                    if (IsCanceled())
                    {
                        break;
                    }

                    webFilesList.Add(webFile);
                }
                catch (Exception ex)
                {
                    _logger.WriteError(ex);
                }

            }
            return webFilesList;
        }

        private IEnumerable<Uri> GetFileList(HtmlDocument crawledPageHtmlDocument, string xPath, string attributeName)
        {
            List<Uri> uriList = new List<Uri>();

            HtmlNodeCollection nodeList = crawledPageHtmlDocument?.DocumentNode?.SelectNodes(xPath);

            if (nodeList != null)
            {
                foreach (var file in nodeList)
                {
                    try
                    {
                        uriList.Add(new Uri(_base, file.Attributes[attributeName].Value));
                    }
                    catch (Exception ex)
                    {
                        _logger.WriteDebug(ex.Message);
                    }
                }
            }

            return uriList;
        }

        #endregion

        #region Crawler events

        /// <summary>
        /// Runs on Abot's threads, so the counter is raised atomically.
        /// </summary>
        private void crawler_ProcessPageCrawlStarting(object sender, PageCrawlStartingArgs e)
        {
            PageToCrawl pageToCrawl = e.PageToCrawl;
            Interlocked.Increment(ref _pagesStarted);
            _logger.WriteInfo("About to crawl link " + pageToCrawl.Uri.AbsoluteUri + " which was found on page " + pageToCrawl.ParentUri?.AbsoluteUri + ".");
        }

        private void crawler_PageLinksCrawlDisallowed(object sender, PageLinksCrawlDisallowedArgs e)
        {
            var crawledPage = e.CrawledPage;
            _logger.WriteInfo("About Disallowed to crawl links page " + crawledPage.Uri.AbsoluteUri + ", reason " + e.DisallowedReason + ".");
        }

        private void crawler_PageCrawlDisallowed(object sender, PageCrawlDisallowedArgs e)
        {
            var pageToCrawl = e.PageToCrawl;
            _logger.WriteInfo("About Disallowed to crawl link " + pageToCrawl.Uri.AbsoluteUri + ",reason " + e.DisallowedReason + ".");
        }

        #endregion

        #region Cancelation

        /// <summary>
        /// True when the internal source was tripped by the size limit or when the external source
        /// passed to StartToCrawl was cancelled.
        /// </summary>
        private bool IsCanceled()
        {
            return _crawlerCts.IsCancellationRequested || _crawlerCt.IsCancellationRequested || _cts.IsCancellationRequested;
        }

        /// <summary>
        /// The check, lock and recheck ensure _crawlerCts.Cancel runs at most once. The argument is
        /// passed on as Cancel's throwOnFirstException flag.
        /// </summary>
        private void Cancel(bool isUserCreated = false)
        {
            if (IsCanceled())
            {
                return;
            }

            lock (_syncToken)
            {
                if (!IsCanceled())
                {
                    _crawlerCts.Cancel(isUserCreated);
                }
            }
        }
        #endregion

        #region Dto comparison
        /// <summary>
        /// Treats pages as equal when their URI strings match ignoring case. The hash uses the same
        /// comparer, so values that are equal always hash alike, as Distinct requires.
        /// </summary>
        private class CrawledPageComparer : EqualityComparer<CrawledPage>
        {
            #region implementation of IEqualityComparer
            
            public override bool Equals(CrawledPage x, CrawledPage y)
            {
                return string.Equals(x.Uri.ToString(), y.Uri.ToString(), StringComparison.CurrentCultureIgnoreCase);
            }

            public override int GetHashCode(CrawledPage obj)
            {
                return StringComparer.CurrentCultureIgnoreCase.GetHashCode(obj.Uri.ToString());
            }

            #endregion
        }

        #endregion

    }
}
