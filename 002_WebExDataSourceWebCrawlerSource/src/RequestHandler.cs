using CefSharp;
using WebEx.SDK.ProviderSdk.DTO;

namespace WebEx.DataSource.WebCrawlerSource
{
    /// <summary>
    /// Answers a site's login challenge in the browser with the user name and password of the
    /// settings.
    /// </summary>
    class RequestHandler : IRequestHandler
    {
        private readonly UserCredentialsDto _credantials;

        public RequestHandler(UserCredentialsDto credantials)
        {
            _credantials = credantials;
        }

        public bool HaveCredantials => !string.IsNullOrEmpty(_credantials?.UserName);

        public bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, string originUrl, IAuthCallback callback)
        {
            callback.Continue(_credantials.UserName, _credantials.Password);
            return true;
        }
    }
}
