/*
 * Page-content extractor for the Abot crawler that does not read the HTTP body. It loads the
 * response's URL in an offscreen Chromium browser and returns the rendered page source. Each call
 * builds a new request context and browser on the shared cache folder, attaches the RequestHandler
 * built from the credentials when it has any, waits for loading through CefGlobal.LoadPageAsync
 * and reads the source.
 */
using System.Net;
using Abot.Core;
using Abot.Poco;
using CefSharp;
using CefSharp.OffScreen;
using WebEx.SDK.ProviderSdk.DTO;

namespace WebEx.DataSource.WebCrawlerSource
{
    class WebContentExtractorJs : WebContentExtractor
    {
        private readonly CefGlobal _cef;
        private readonly RequestHandler _requestHandler;

        public WebContentExtractorJs(UserCredentialsDto credantials)
        {
            _cef = new CefGlobal();
            _requestHandler= new RequestHandler(credantials);
        }

        /// <summary>
        /// Only the URI that answered the request is used; the response body is left unread.
        /// </summary>
        public override PageContent GetContent(WebResponse response)
        {
            return GetContent(response.ResponseUri.ToString());
        }

        internal PageContent GetContent(string absoluteUri)
        {
            var browserSettings = new BrowserSettings
            {
                WindowlessFrameRate = 1,
            };

            var requestContextSettings = new RequestContextSettings
            {
                CachePath = CefGlobal.CachePath,
                PersistSessionCookies = true
            };


            using (var requestContext = new RequestContext(requestContextSettings))
            {
                using (var browser = new ChromiumWebBrowser(absoluteUri, browserSettings, requestContext,
                    true))
                {
                    if (_requestHandler.HaveCredantials)
                    {
                        browser.RequestHandler = _requestHandler;
                    }
                   
                    // Waits up to 60 s for the load the constructor started; on timeout the source
                    // is read anyway.
                    _cef.LoadPageAsync(browser).Wait(CefGlobal.WaitTimeoutLoadMiliSeconds);
                    
                    var taskHtml = browser.GetSourceAsync();
                    // Allows another 60 s for the source; on timeout the text is empty rather than
                    // null.
                    if (taskHtml.Wait(CefGlobal.WaitTimeoutLoadMiliSeconds))
                    {
                        return new PageContent { Text = taskHtml.Result };
                    }

                    return new PageContent { Text = string.Empty };
                }
            }
        }
    }
}
