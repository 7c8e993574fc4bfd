/*
 * Drives one web-crawl extraction from start to finish and reports to the server processor. Start
 * stores its collaborators, creates the page handler and crawl utility, and runs the whole job on
 * the calling thread. The job mutes audio, maps the HTML snapshots supplied in the filter as
 * depth-0 pages, runs an optional deep crawl whose utility hands pages back through a callback,
 * and then maps the bitmap snapshots still left as standalone files. The filter's snapshot list is
 * shared state: mapping a page removes the bitmap snapshots whose URL matches it, so the last pass
 * sees only unmatched ones. A finally block always unmutes, rewrites offline links and finishes
 * the extraction.
 */
using Zalvetor.Logger;
using WebEx.DataSource.WebCrawlerSource.DataObjects;
using WebEx.SDK.DTO;
using WebEx.SDK.Enums;
using WebEx.SDK.Interfaces;
using WebEx.SDK.ProviderSdk.DTO;
using WebEx.SDK.ProviderSdk.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebEx.DataSource.SdkCommon.Html;

namespace WebEx.DataSource.WebCrawlerSource
{
    /// <summary>
    /// Shared creation means the composition container hands out a single instance, so each Start
    /// replaces the fields from the previous run.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class WebCrawlerProcessor : ISdkDsProcessor
    {
        #region Priperities

        private ISdkServerProcessor _serverProcessor;
        private ILogger _logger;
        private Filter _filter;
        private WebCrawlerUtil _util;
        private WebCrawlerHandler _handler;
        private readonly object _syncToken = new Object();
        private CancellationTokenSource _cts;
        private CancellationToken _token;

        #endregion Priperities

        public void Start(ISdkAuthenticatorProcessor authenticator, ISdkServerProcessor serverProcessor, ILogger logger,
            string dataSourceId, Filter filter, AuthResultDto authResult, string personId)
        {
            _serverProcessor = serverProcessor;
            // The network-online check stays on unless the NoInternetConnectionCheck flag is set.
            _serverProcessor.SetCheckIsNetworkOnline(!filter.WebCrawlerInfo.Type.HasFlag(CrawlType.NoInternetConnectionCheck));
            _logger = logger;
            _cts = new CancellationTokenSource();
            _token = _cts.Token;
            _filter = filter;

            _handler = new WebCrawlerHandler(serverProcessor, filter, _logger, dataSourceId, personId);
            _util = new WebCrawlerUtil(_serverProcessor, _logger,_filter.WebCrawlerInfo);
            // Start returns only after the whole extraction, including the finally steps, has
            // finished.
            StartInternal();
        }

        private void StartInternal()
        {
            try
            {
                // Muting is undone in the finally block, so audio comes back even if the crawl
                // throws.
                VolumeController.Mute();
                PageIndexHelper.Init();
                //現在のステータスを取得しプログレスを更新
                var crawlStatus = new WebCrawlerProgress();
                var pages = new List<WebPage>();
                UpdateCrawlStatus(crawlStatus);
                // HTML snapshots are mapped before the deep crawl so that their pages can be used
                // to skip crawled duplicates.
                AddHtmlSnapshots(pages);
                if (_filter.WebCrawlerInfo.Type.HasFlag(CrawlType.DeepCrawl))
                {
                    var status = DeepCrawl(pages);
                    _logger.WriteInfo("Crawl finished with status: " + status.ToString());
                }

                //add all page screenshots which cannot be linked to a webpage as webfiles
                MapScreenShotsWithoutRelatedPage();
            }
            catch (Exception ex)
            {
                _logger.WriteError(ex);
                // Any error that escapes is reported as fatal, and the finally block still
                // completes the extraction.
                _serverProcessor.OnError(
                    new SdkException(ErrorType.WebCrawlerSourceGeneralFailure, SeverityType.Fatal, ex));
            }
            finally
            {
                VolumeController.UnMute();
                _handler.UpdateChildsLinks();
                _serverProcessor.OnUpdateProgress(ExtractionStatusType.ExtractionInProgress, true, 100, 10, null);
                _serverProcessor.OnFinishExtraction();
            }
        }

        /// <summary>
        /// Registers every remaining bitmap snapshot as a screenshot file with no page, then adds
        /// their count and size to the handler's shared progress and reports 100 percent.
        /// </summary>
        private void MapScreenShotsWithoutRelatedPage()
        {
            foreach (var screenshot in _filter.WebCrawlerInfo.Snapshots.Where(x => x.Type == ContentType.Bitmap))
            {
                _handler.MapFile(new WebFile
                {
                    Content = screenshot.DataBytes,
                    Name = screenshot.Name,
                    Description = screenshot.Description,
                    Link = screenshot.Url,
                    Extension = ".png",
                    Type = FileTypes.Image,
                    ContentType = ElementContentType.WebFileScreenShot,
                    TimeStamp = screenshot.TimeStamp
                });
            }

            var crawlStatus = _handler.CrawlStatus;
            var list = _filter.WebCrawlerInfo.Snapshots.Where(x => x.Type == ContentType.Bitmap).ToList();
            crawlStatus.FilesCount += list.Count;
            crawlStatus.TotalSize += (CefGlobal.BytesToMb(list.Sum(x => x.DataBytes.Length)));
            _serverProcessor.OnUpdateProgress(ExtractionStatusType.ExtractionInProgress, false, 0, 100, crawlStatus);
        }

        /// <summary>
        /// Hooks the utility's new-page callback, runs the crawl, then polls every three seconds
        /// until no callback is still mapping a page, so the caller never returns while pages are
        /// mid-upload.
        /// </summary>
        private CrawlStatus DeepCrawl(List<WebPage> pages)
        {
            var mapping = 0;
            _util.OnNewPage = page =>
            {
                // The callback's argument is replaced by a page taken from CrawledPages, and it
                // returns at once when none is left.
                if (!_util.CrawledPages.TryTake(out page))
                    return;
                // Pages with the same link as an HTML snapshot page are skipped because they were
                // already mapped.
                if (pages.Any(x => x.LinkPage == page.LinkPage))
                    return;
                // Counts the callbacks in progress; pages are mapped from several threads at once.
                Interlocked.Increment(ref mapping);
                MapPage(page);
                Interlocked.Decrement(ref mapping);
            };
            var status = _util.StartToCrawl(_cts);
            while (mapping !=  0)
            {
                Task.Delay(TimeSpan.FromSeconds(3)).Wait();
            }
            return status;
        }

        /// <summary>
        /// Moves the bitmap snapshots for this page's URL into its file list, so they are attached
        /// as screenshots, then hands the page to the handler.
        /// </summary>
        private void MapPage(WebPage page)
        {
            _logger.WriteInfo("Page have been added to Map list" + page.LinkPage);
            // Copies the list with ToList before the loop because matching snapshots are removed
            // from the source list inside it; the lock keeps pages mapped on other threads out of
            // the list meanwhile.
            lock (_filter.WebCrawlerInfo.Snapshots)
            {
                foreach (var file in _filter.WebCrawlerInfo.Snapshots.Where(x => (x.Url == page.LinkPage && x.Type == ContentType.Bitmap)).ToList())
                {
                    page.Files.Add(new WebFile
                    {
                        Content = file.DataBytes,
                        Name = file.Name,
                        Description = file.Description,
                        Link = file.Url,
                        Extension = ".png",
                        Type = FileTypes.Image,
                        ContentType = ElementContentType.WebFileScreenShot
                    });
                    _filter.WebCrawlerInfo.Snapshots.Remove(file);
                }
            }

            _handler.MapPage(page);
        }

        /// <summary>
        /// Two snapshots are treated as the same when URL and type match; a null URL hashes to 0,
        /// so those snapshots group together.
        /// </summary>
        class SnapshotComparer : EqualityComparer<SnapshotWrapperDto>
        {
            public override bool Equals(SnapshotWrapperDto x, SnapshotWrapperDto y)
            {
                return x.Url == y.Url && x.Type == y.Type;
            }

            public override int GetHashCode(SnapshotWrapperDto obj)
            {
                return (obj.Url?.GetHashCode() ?? 0) ^ obj.Type.GetHashCode();
            }
        }

        /// <summary>
        /// Reports a fixed 1 percent progress, with an empty current page when none is given.
        /// </summary>
        private void UpdateCrawlStatus(WebCrawlerProgress crawlStatus, WebPage page = null)
        {
            crawlStatus.Currently = page == null ? string.Empty : $"Level {page.DepthLevel}   {page.LinkPage}";
            crawlStatus.From = _filter.WebCrawlerInfo.Url;
            _serverProcessor.OnUpdateProgress(ExtractionStatusType.ExtractionInProgress, false, 0, 1, crawlStatus);
        }

        /// <summary>
        /// Builds one depth-0 page per distinct HTML snapshot URL and maps each one; their parent
        /// is the crawl start URL.
        /// </summary>
        private void AddHtmlSnapshots(List<WebPage> pages)
        {
            var htmlsnapshots = _filter.WebCrawlerInfo.Snapshots.Where(x => x.Type == ContentType.HTML).Distinct(new SnapshotComparer());

            foreach (var item in htmlsnapshots.ToList())
            {
                // Empty snapshots are skipped, so they never become pages.
                if (item.DataBytes.Length == 0)
                    continue;

                // Snapshot bytes are decoded as UTF-16 (Encoding.Unicode), not UTF-8.
                var html = Encoding.Unicode.GetString(item.DataBytes);
                var page = new WebPage
                {
                    DepthLevel = 0,
                    Html = html,
                    LinkPage = item.Url ?? string.Empty,
                    ParsedText = HtmlContentExtractor.ExtractDespiteErrors(html),
                    Links = null,
                    ParentUri = new Uri(_filter.WebCrawlerInfo.Url),
                };
                _util?.SetPageIndex(page);
                page.Files = _util?.GetFiles(html);
                pages.Add(page);
            }

            foreach (var page in pages)
            {
                MapPage(page);
            }
        }

        private bool IsCanceled()
        {
            return _cts.IsCancellationRequested || _token.IsCancellationRequested;
        }

        /// <summary>
        /// Cancels the processor's token once, stops the handler, and then finishes the extraction
        /// right away rather than waiting for work in progress.
        /// </summary>
        public void Stop(bool isUserCreated)
        {
            if (IsCanceled())
                return;
            lock (_syncToken)
            {
                if (!IsCanceled())
                    _cts.Cancel(throwOnFirstException: false);
            }
            if (_handler != null)
                _handler.Stop();
            _serverProcessor.OnFinishExtraction();
        }

        public ExtractionStatusType ExtractionStatus { get; }
    }
}
