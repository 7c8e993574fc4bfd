/*
 * Converts one crawled web page into an event entity and a set of file entities, submits them to
 * the server processor, and keeps a running crawl progress record. MapPage does the main work: it
 * builds the event with the page's extra data, then attaches the page HTML, the page's own files
 * and an optional full-page screenshot. Each attachment goes through MapFile, which first uploads
 * the bytes and then registers a file entity. The constructor creates the offline builder and the
 * page capturer only when their crawl-type flags are set, so both may be null. UpdateChildsLinks
 * belongs after all pages are mapped, and Stop cancels the handler's own token source.
 */
using Zalvetor.Logger;
using WebEx.DataSource.WebCrawlerSource.DataObjects;
using WebEx.SDK.DTO;
using WebEx.SDK.Enums;
using WebEx.SDK.Interfaces;
using WebEx.DataSource.WebCrawlerSource.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using WebEx.DataSource.SdkCommon.Helpers;
using WebEx.DataSource.SdkCommon.Html;
using WebEx.SDK.ProviderSdk.Enums;
using Timer = System.Timers.Timer;

namespace WebEx.DataSource.WebCrawlerSource
{
    public class WebCrawlerHandler
    {
        #region Properties

        private readonly ISdkServerProcessor _serverProcessor;
        private readonly ILogger _logger;
        private readonly Filter _filter;
        private readonly string _dataSourceId;
        private readonly CancellationTokenSource _cts;
        private readonly PageCapture _webPageCapture;
        private readonly OfflinePageBuilder _offlineBuilder;
        private readonly bool _buildOfflineSite;

        #endregion Properties

        #region Constructor

        /// <summary>
        /// The crawl-type flags on the filter decide which optional helpers exist for this
        /// handler's whole life; a fresh progress record starts every count at zero.
        /// </summary>
        public WebCrawlerHandler(ISdkServerProcessor serverProcessor, Filter filter, ILogger logger, string dataSourceId, string personId)
        {
            _dataSourceId = dataSourceId;
            _serverProcessor = serverProcessor;
            _logger = logger;
            _filter = filter;
            _cts = new CancellationTokenSource();
            Token = _cts.Token;
            // The flag is stored so that UpdateChildsLinks can tell whether the offline builder
            // was created.
            _buildOfflineSite = filter.WebCrawlerInfo.Type.HasFlag(CrawlType.OfflineSite);
            if (_buildOfflineSite)
                _offlineBuilder = new OfflinePageBuilder(serverProcessor, filter, logger, dataSourceId, personId);
            if (filter.WebCrawlerInfo.Type.HasFlag(CrawlType.ScreenshotAllPages))
                _webPageCapture = new PageCapture();
            CrawlStatus = new WebCrawlerProgress();
        }


        /// <summary>
        /// Any exception is logged and swallowed, so one bad page is dropped without stopping the
        /// crawl; cancellation is checked only once, before any entity is built.
        /// </summary>
        public void MapPage(WebPage page)
        {
            try
            {
                //start log and display in progress
                double pageSize = 0;
                _logger.WriteInfo("Start Map of page " + page.LinkPage);
                if (IsCanceled())
                    return;
                // add event 
                var eventDto = new EventDto
                {
                    SourceId = _dataSourceId,
                    Id = _serverProcessor.OnGetID(),
                    ArtifactId = _serverProcessor.OnGetID(),
                    EventType = EventType.VisitedPage,
                    Category = CategoryType.WebGeneric,
                    ContentType = ElementContentType.VisitedWeb,
                    Description = page.Title,
                    Subject = page.LinkPage,
                    AccountName = "",
                    CreateTime = DateTimeOffset.UtcNow,
                    Parent = new ParentDto(),
                    OriginalId = page.LinkPage
                };
                // ParentUri has to be set; if it is null, the exception lands in the outer catch
                // and the page is skipped.
                eventDto.Parent.ParentOriginalId = page.ParentUri.ToString();
                eventDto.ExtraData = new List<ContentElement>
                {
                    new ContentElement
                    {
                        Label = "DepthLevel", Text = page.DepthLevel.ToString(),ContentType = ContentType.String
                    },
                    new ContentElement
                    {
                        Label = "Index", Text = page.Index,ContentType = ContentType.String
                    },
                    new ContentElement
                    {
                         Text = page.ParsedText,ContentType = ContentType.String
                    }
                };
                _logger.WriteInfo("Start Build Off-line web page " + page.LinkPage);
                // With no offline builder, pageFolder stays null and the OfflinePage entry below
                // is still added, with an empty path.
                var offlinePath = string.Empty;
                var pageFolder = _offlineBuilder?.BuildOfflineHtmlPage(page, out offlinePath);
                eventDto.ExtraData.Add(new ContentElement()
                {
                    ContentType = ContentType.String,
                    Label = "OfflinePage",
                    Text = offlinePath
                });
                _logger.WriteInfo("Start Map links of page " + page.LinkPage);
                if (page.Links != null)
                    foreach (var link in page.Links)
                        eventDto.ExtraData.Add(new ContentElement() { ContentType = ContentType.Link, Text = link.AbsoluteUri });
                _logger.WriteInfo("Start Map attached files of page " + page.LinkPage);
                // The page HTML always goes in first as a UTF-8 .html file, with no check against
                // the size limit.
                eventDto.Files = new List<FileDto>
                {
                    MapFile(new WebFile {Content = Encoding.UTF8.GetBytes(page.Html), Link = page.LinkPage,
                                         Extension = ".html", Type = FileTypes.Html, Name = page.LinkPage})
                };
                _logger.WriteInfo("Start Map snapshot of page " + page.LinkPage);
                // page.Files must not be null here; null entries inside it are skipped.
                foreach (var file in page.Files)
                    if (file != null)
                    {
                        // Each file is saved to the offline folder before the size check, so a
                        // file too large to attach can still show up in the offline copy.
                        _offlineBuilder?.SaveFile(file, pageFolder);
                        // Screenshots are always attached; other files only when their type is set
                        // and their size in MB is within MaxFileSize. For example, with
                        // MaxFileSize 5 a 6 MB file is left out and a 4 MB file is attached.
                        if (file.ContentType == ElementContentType.WebFileScreenShot ||
                            (file.Type != default(FileTypes) && CefGlobal.BytesToMb(file.Content.Length) <= _filter.WebCrawlerInfo.MaxFileSize))
                        {
                            pageSize += CefGlobal.BytesToMb(file.Content.Length);
                            eventDto.Files.Add(MapFile(file));
                        }
                    }
                // The page's file list is cleared once its files are mapped, so the page no longer
                // holds their contents.
                page.Files = null;
                
                if (_webPageCapture != null)
                    pageSize += CefGlobal.BytesToMb(PageScreenShot(page, eventDto));
                // This adds the HTML string's character count, converted with the same MB helper,
                // so the reported size is a mixed estimate and not an exact byte total.
                pageSize += CefGlobal.BytesToMb(page.Html.Length);
                eventDto.ExtraData.Add(new ContentElement()
                {
                    Label = "PageSizeInMB",
                    Text = pageSize.ToString("F"),
                    ContentType = ContentType.String
                });
                var rsp = _serverProcessor.OnAddEntities(new List<IElement> { eventDto }, true);
                // A null response counts as a failure, and the error message then falls back to
                // the resource text.
                if (rsp?.Result != ErrorType.Success)
                {
                    if (rsp != null)
                        _logger.WriteWarning("FailedEntities: {0}", rsp.Error);
                    _serverProcessor.OnError(new SdkException(ErrorType.FailToAddEntities,
                    SeverityType.Error, rsp?.Error.Message ?? Resources.Error_MapPageFailed));
                }
                else
                {
                    //Finish log and update Progress
                    CrawlStatus.Currently = $"Level {page.DepthLevel}   {page.LinkPage}";
                    CrawlStatus.From = _filter.WebCrawlerInfo.Url;
                    CrawlStatus.FilesCount += eventDto.Files.Count;
                    CrawlStatus.PagesCount++;
                    CrawlStatus.TotalSize += pageSize;
                    // Progress is pages mapped as a percentage of MaxPagesToCrawl; for example, 25
                    // pages with a limit of 100 gives 25. It is only updated after a successful
                    // add.
                    _serverProcessor.OnUpdateProgress(ExtractionStatusType.ExtractionInProgress, false, 0, CrawlStatus.PagesCount / (double)_filter.WebCrawlerInfo.MaxPagesToCrawl * 100, CrawlStatus);
                }
                _logger.WriteInfo("End Map of page " + page.LinkPage);
            }
            catch (Exception ex)
            {
                _logger.WriteError(ex);
            }
        }

        /// <summary>
        /// Captures the whole page and attaches the image to the event's file list. Returns the
        /// capture's byte length, or 0 when the capture comes back null or throws, so a failed
        /// screenshot adds nothing to the page size.
        /// </summary>
        private int PageScreenShot(WebPage page, EventDto dto)
        {
            try
            {
                var webFile = _webPageCapture.CaptureFullWebPage(page.LinkPage, true);
                if (webFile != null)
                {
                    dto.Files.Add(MapFile(webFile));
                    return webFile.Content.Length;
                }
                else
                    _logger.WriteWarning($"{Resources.Error_FailedSetCookiesOnSnapShot} : {page.LinkPage} Cookies Count: {_filter.WebCrawlerInfo.Cookies.Count}");
            }
            catch (Exception ex)
            {
                _logger.WriteWarning($"{Resources.Error_FailedSetCookiesOnSnapShot} : {ex}");
            }

            return 0;
        }

        /// <summary>
        /// Uploads the raw bytes first and derives the category, and also the content type unless
        /// the file already has one, from the upload result. It then registers the file entity and
        /// returns the DTO even when that step fails, so the caller still attaches it.
        /// </summary>
        public FileDto MapFile(WebFile file)
        {
            var fileResult = _serverProcessor.OnAddFiles(file.Name, file.Extension, file.Type, new System.IO.MemoryStream(file.Content));
            var fileDto = new FileDto
            {
                Id = _serverProcessor.OnGetID(),
                Category = ExtensionHelper.GetCategoryType(fileResult),
                ContentType = file.ContentType == ElementContentType.Unknown ?
                    ExtensionHelper.GetElementContentType(fileResult) : file.ContentType,
                SourceId = _dataSourceId,
                ArtifactId = _serverProcessor.OnGetID(),
                Extension = fileResult.Extention,
                Name = file.Name,
                Description = file.Description,
                AddFileResult = fileResult,
                Path = file.Link,
                AccountName = "",
                Size = file.Content.Length,
                CreateTime = file.TimeStamp,
                ModifiedTime = file.TimeStamp,
                PostTime = file.TimeStamp
            };
            var rsp = _serverProcessor.OnAddEntities(new List<IElement> { fileDto }, true);
            if (rsp?.Result != ErrorType.Success)
            {
                if (rsp != null)
                    _logger.WriteWarning("FailedEntities: {0}", rsp.Error);
                _serverProcessor.OnError(new SdkException(ErrorType.FailToAddEntities,
                    SeverityType.Error, rsp?.Error.Message ?? Resources.Error_MapPageFileFailed));
            }
            return fileDto;
        }

        /// <summary>
        /// Does nothing unless an offline site is being built; it runs once, after all pages are
        /// mapped, because only then are all child pages known.
        /// </summary>
        public void UpdateChildsLinks()
        {
            if (_buildOfflineSite)
                _offlineBuilder.UpdateChildsLinks();
        }

        #endregion Constructor

        #region IsCanceled and Stop

        private readonly object _syncToken = new Object();


        private CancellationToken Token { get; }

        /// <summary>
        /// This public field is shared with the processor, which adds the totals for unmatched
        /// screenshots to it after crawling.
        /// </summary>
        public WebCrawlerProgress CrawlStatus;


        /// <summary>
        /// Token is taken from _cts, so both checks read the same cancellation source.
        /// </summary>
        private bool IsCanceled()
        {
            return _cts.IsCancellationRequested || Token.IsCancellationRequested;
        }

        /// <summary>
        /// The check, then lock, then check again ensures Cancel runs at most once even when Stop
        /// is called from several threads; with throwOnFirstException false, every registered
        /// callback still runs.
        /// </summary>
        public void Stop()
        {
            if (IsCanceled())
                return;
            lock (_syncToken)
            {
                if (!IsCanceled())
                    _cts.Cancel(throwOnFirstException: false);
            }
        }

        #endregion IsCanceled and Stop
    }
}
