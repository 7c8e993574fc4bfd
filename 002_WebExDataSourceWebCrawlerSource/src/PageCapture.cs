/*
 * Takes a screenshot of a web page in an offscreen Chromium browser and wraps it as a WebFile
 * marked as a full-page screen image. CEF is initialized once with the shared cache folder. Each
 * capture then runs under a static lock: it creates a request context and browser, waits for the
 * first load through CefGlobal.LoadPageAsync, optionally grows the browser to the page's scroll
 * size and reloads, and converts the screenshot to bytes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.OffScreen;
using WebEx.DataSource.WebCrawlerSource.DataObjects;
using WebEx.SDK.Enums;

namespace WebEx.DataSource.WebCrawlerSource
{
    public class PageCapture
    {
        private readonly CefGlobal _cef;
        /// <summary>
        /// Static, so captures from all PageCapture instances run one at a time.
        /// </summary>
        private static readonly object SyncObj = new object();

        public PageCapture()
        {
            _cef = new CefGlobal();
            // CEF can be initialized only once per process, hence the check.
            if (!Cef.IsInitialized)
            {
                Cef.Initialize(new CefSettings { CachePath = CefGlobal.CachePath }, false, (IBrowserProcessHandler)null);
            }
        }

        public WebFile CaptureFullWebPage(string url, bool crawlFullPage=true)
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
            
            lock (SyncObj)
            {
                using (var requestContext = new RequestContext(requestContextSettings))
                {
                    using (var browser = new ChromiumWebBrowser(url, browserSettings, requestContext,
                        true))
                    {
                        // Waits up to 60 s for the load the constructor started. The result of
                        // Wait is ignored, so on timeout the capture goes on with whatever has
                        // rendered.
                        _cef.LoadPageAsync(browser).Wait(CefGlobal.WaitTimeoutLoadMiliSeconds);

                        Cef.CurrentlyOnThread(CefThreadIds.TID_UI);

                        if (crawlFullPage)
                        {
                            SetBrowserSize(browser);

                            // Loads the URL again at the new size and waits up to 600 s, ten times
                            // the load timeout.
                            _cef.LoadPageAsync(browser, url).Wait(CefGlobal.WaitTimeoutLoadMiliSeconds * 10); //wait for page to load

                            // Lets the page settle before the screenshot.
                            Task.Delay(CefGlobal.LoadPageAsyncDelayMiliSeconds).Wait();
                        }

                        // The result is null when the browser has no rendered frame, and the
                        // method then returns null.
                        var image = browser.ScreenshotOrNull(PopupBlending.Popup);


                        if (image != null)
                        {
                            return new WebFile
                            {
                                Link = url,
                                Content = ImageToByte(image),
                                Extension = ".png",
                                Type = FileTypes.Image,
                                ContentType = ElementContentType.Screen | ElementContentType.FullPage
                            };
                        }

                        return null;
                    }
                }

            }
            
        }

        /// <summary>
        /// Reads the body's scroll width and height by script, such as "1280,5400", and makes the
        /// offscreen view that large so the screenshot covers the whole page. Throws if the script
        /// result is not such a string.
        /// </summary>
        private void SetBrowserSize(ChromiumWebBrowser browser)
        {
            var task = browser.EvaluateScriptAsync("document.body.scrollWidth +','+ document.body.scrollHeight",
                TimeSpan.FromMilliseconds(CefGlobal.WaitTimeoutLoadMiliSeconds));
            task.Wait();
            var size = ((string)task.Result.Result).Split(',');

            browser.Size = new Size(int.Parse(size[0]),
                int.Parse(size[1]));
        }

        private byte[] ImageToByte(Image img)
        {
            ImageConverter converter = new ImageConverter();
            // The screenshot is released once it is converted.
            using (img)
            {
                return (byte[])converter.ConvertTo(img, typeof(byte[]));
            }
        }
    }
}
