// Stand-in for the Chromium browser of CefSharp.OffScreen, which no registry serves; the renderer is
// not rebuilt. The browser fetches a page's document over HTTP, asks its request handler for a login
// when the site answers 401, and gives the document as the page's source; it runs no scripts, and
// its screenshot is a blank image of its size.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace CefSharp
{
    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        public static bool Initialize(CefSettings cefSettings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler)
        {
            IsInitialized = true;
            return true;
        }

        /// <summary>
        /// This stand-in has no browser threads, so no caller is on one.
        /// </summary>
        public static bool CurrentlyOnThread(CefThreadIds threadId)
        {
            return false;
        }
    }

    public interface IBrowserProcessHandler
    {
    }

    public enum CefThreadIds
    {
        TID_UI
    }

    public enum PopupBlending
    {
        Popup
    }

    public class CefSettings
    {
        public string CachePath { get; set; }
    }

    public class BrowserSettings
    {
        public int WindowlessFrameRate { get; set; }
    }

    public class RequestContextSettings
    {
        public string CachePath { get; set; }

        public bool PersistSessionCookies { get; set; }
    }

    public class RequestContext : IDisposable
    {
        public RequestContext(RequestContextSettings settings)
        {
        }

        public void Dispose()
        {
        }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool isLoading)
        {
            IsLoading = isLoading;
        }

        public bool IsLoading { get; }
    }

    public class JavascriptResponse
    {
        public object Result { get; set; }
    }

    public interface IWebBrowser
    {
        event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        void Load(string url);
    }

    /// <summary>
    /// Gives the browser a login when a site asks for one.
    /// </summary>
    public interface IRequestHandler
    {
        /// <summary>
        /// Returns true when it answers through the callback.
        /// </summary>
        bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, string originUrl, IAuthCallback callback);
    }

    public interface IAuthCallback
    {
        void Continue(string username, string password);
    }
}

namespace CefSharp.Internals
{
    public static class TaskCompletionSourceExtensions
    {
        /// <summary>
        /// Completes the task on another thread, so its continuations do not run on the caller's.
        /// </summary>
        public static void TrySetResultAsync<T>(this TaskCompletionSource<T> taskCompletionSource, T result)
        {
            Task.Run(() => taskCompletionSource.TrySetResult(result));
        }
    }
}

namespace CefSharp.OffScreen
{
    public class ChromiumWebBrowser : IWebBrowser, IDisposable
    {
        private readonly object _sync = new object();
        private EventHandler<LoadingStateChangedEventArgs> _loadingStateChanged;
        private bool _loadedUnheard;
        private NetworkCredential _credential;
        private string _source;

        /// <summary>
        /// Starts loading the address at once.
        /// </summary>
        public ChromiumWebBrowser(string address, BrowserSettings browserSettings, RequestContext requestContext, bool automaticallyCreateBrowser)
        {
            Load(address);
        }

        public IRequestHandler RequestHandler { get; set; }

        public Size Size { get; set; } = new Size(1366, 768);

        /// <summary>
        /// Raised with IsLoading false once a load ends; a load that ends before anyone listens is
        /// told to the first handler attached.
        /// </summary>
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged
        {
            add
            {
                lock (_sync)
                {
                    _loadingStateChanged += value;
                    if (!_loadedUnheard)
                    {
                        return;
                    }

                    _loadedUnheard = false;
                }

                Task.Run(() => value(this, new LoadingStateChangedEventArgs(false)));
            }
            remove
            {
                lock (_sync)
                {
                    _loadingStateChanged -= value;
                }
            }
        }

        public void Load(string url)
        {
            Task.Run(() =>
            {
                var source = Fetch(url);
                EventHandler<LoadingStateChangedEventArgs> handlers;
                lock (_sync)
                {
                    _source = source;
                    handlers = _loadingStateChanged;
                    _loadedUnheard = handlers == null;
                }

                handlers?.Invoke(this, new LoadingStateChangedEventArgs(false));
            });
        }

        public Task<string> GetSourceAsync()
        {
            return Task.FromResult(_source ?? string.Empty);
        }

        /// <summary>
        /// No script runs here: the page is as large as the browser, so the answer is its size.
        /// </summary>
        public Task<JavascriptResponse> EvaluateScriptAsync(string script, TimeSpan? timeout)
        {
            return Task.FromResult(new JavascriptResponse { Result = Size.Width + "," + Size.Height });
        }

        /// <summary>
        /// A blank image of the browser's size, or null before a page has loaded.
        /// </summary>
        public Bitmap ScreenshotOrNull(PopupBlending blend)
        {
            return _source == null ? null : new Bitmap(Size.Width, Size.Height);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The document at the address, or the body of the error the site answers with; empty when
        /// the site cannot be reached.
        /// </summary>
        private string Fetch(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Credentials = _credential;
            try
            {
                using (var response = request.GetResponse())
                {
                    return Read(response);
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                using (response)
                {
                    var callback = new AuthCallback();
                    if (response.StatusCode == HttpStatusCode.Unauthorized && _credential == null &&
                        RequestHandler != null && RequestHandler.GetAuthCredentials(this, url, callback) && callback.Credential != null)
                    {
                        _credential = callback.Credential;
                        return Fetch(url);
                    }

                    return Read(response);
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static string Read(WebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private class AuthCallback : IAuthCallback
        {
            public NetworkCredential Credential { get; private set; }

            public void Continue(string username, string password)
            {
                Credential = new NetworkCredential(username, password);
            }
        }
    }
}
