/*
 * Abot page requester that fetches pages with HttpWebRequest, keeps cookies in a container of its
 * own, and can fill the result from the JavaScript-rendering extractor when no response arrives.
 * MakeRequest always returns a CrawledPage. Web errors are stored on it and other errors are
 * logged, and content is read in the finally block, from the response when there is one and
 * otherwise by rendering the URL.
 */
using System;
using System.Net;
using Abot.Core;
using Abot.Poco;
using Zalvetor.Logger;

namespace WebEx.DataSource.WebCrawlerSource
{
    public class PageRequesterWithCoockies : PageRequester
    {
        private readonly string _domain;
        private readonly ILogger _logger;

        public PageRequesterWithCoockies(CrawlConfiguration config, string domain, ILogger logger)
            : base(config)
        {
            _logger = logger;
            _domain = domain;
            // Each requester starts with an empty cookie container; SetCookies fills it.
            _cookieContainer = new CookieContainer();
            // ServicePointManager is process-wide, so this limits every HttpWebRequest in the
            // process to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public PageRequesterWithCoockies(CrawlConfiguration config, string domain, ILogger logger, IWebContentExtractor contentExtractor)
            : base(config, contentExtractor)
        {
            _logger = logger;
            _domain = domain;
            _cookieContainer = new CookieContainer();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public override CrawledPage MakeRequest(Uri uri, Func<CrawledPage, CrawlDecision> shouldDownloadContent)
        {
            if (uri == null)
                throw new ArgumentNullException("uri");

            var crawledPage = new CrawledPage(uri);
            HttpWebRequest request = null;
            HttpWebResponse response = null;

            try
            {
                request = BuildRequestObject(uri);
                crawledPage.RequestStarted = DateTime.Now;
                response = (HttpWebResponse)request.GetResponse();
                ProcessResponseObject(response);
            }
            catch (WebException e)
            {
                crawledPage.WebException = e;

                // A WebException that carries a response, such as a 404, keeps that response so
                // its status and body are still recorded below.
                if (e.Response != null)
                    response = (HttpWebResponse)e.Response;
            }
            catch (Exception e)
            {
                // Other errors are only logged. If one came before a response was obtained,
                // response stays null and the rendering fallback below runs.
                _logger.WriteError(e);
            }
            finally
            {
                try
                {
                    crawledPage.HttpWebRequest = request;
                    crawledPage.RequestCompleted = DateTime.Now;

                    if (response != null)
                    {
                        crawledPage.HttpWebResponse = new HttpWebResponseWrapper(response);
                        // The decision callback is called first, so it runs for every response;
                        // content is also downloaded for 404 and 401 responses whatever it
                        // decides.
                        if (shouldDownloadContent(crawledPage).Allow || response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            crawledPage.DownloadContentStarted = DateTime.Now;
                            crawledPage.Content = _extractor.GetContent(response);
                            crawledPage.DownloadContentCompleted = DateTime.Now;
                        }

                        response.Close();
                    }
                    else
                    {
                        // With no response at all, content is rendered from the URL only when the
                        // extractor is WebContentExtractorJs; otherwise Content is null.
                        crawledPage.Content = (_extractor as WebContentExtractorJs)?.GetContent(uri.ToString());
                    }

                }
                catch (Exception e)
                {
                    // A failure while filling the page is logged and the response is still closed.
                    _logger.WriteError(e);
                    response?.Close();
                }
            }

            return crawledPage;
        }


        public void SetCookies(CookieCollection cookies)
        {
            try
            {
                // Cookies are stored for the domain given to the constructor; an invalid domain or
                // cookie is logged and ignored.
                _cookieContainer.Add(new Uri(_domain), cookies);
            }
            catch (Exception e)
            {
                _logger.WriteError(e);
            }
        }
    }
}
