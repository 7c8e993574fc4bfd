/*
 * Checks page fetching and screenshots against a Site served on the loopback address. Two tests
 * call WebContentExtractorJs.GetContent directly, one of them with and without a login in the
 * UserCredentialsDto. The third runs a whole extraction through Host.Extract and reads the files
 * stored for each page. Each Site is disposed at the end of its using block, which closes its
 * listener.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using WebEx.DataSource.WebCrawlerSource;
using WebEx.SDK.Enums;
using WebEx.SDK.ProviderSdk.DTO;
using Xunit;

namespace WebCrawler.Tests
{
    public class BrowserTests
    {
        [Fact]
        public void GetContentGivesThePageHtml()
        {
            // The site serves only /page.html; any other path gets 404 with the body "not found".
            using (var site = new Site("page.html", "<html><body>Hello browser</body></html>"))
            {
                var content = new WebContentExtractorJs(new UserCredentialsDto()).GetContent(site.Url + "page.html");

                Assert.Equal("<html><body>Hello browser</body></html>", content.Text);
            }
        }

        [Fact]
        public void BasicAuthenticationUsesTheSettingsLogin()
        {
            using (var site = new Site("private.html", "secret content"))
            {
                // Intercept runs before the page lookup. Returning false lets Site serve the
                // stored body, while returning true means Intercept has already answered. Only the
                // exact Basic header for user:pass in Base64 gets through.
                site.Intercept = context =>
                {
                    if (context.Request.Headers["Authorization"] == "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:pass")))
                    {
                        return false;
                    }

                    // The header has to be added before Answer, because Answer closes the response
                    // after writing the body.
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"site\"");
                    Site.Answer(context, 401, "login required");
                    return true;
                };

                var login = new UserCredentialsDto { UserName = "user", Password = "pass" };
                // With the login from the settings the protected body comes back; with an empty
                // UserCredentialsDto, Text is expected to be the 401 body itself rather than an
                // exception.
                Assert.Equal("secret content", new WebContentExtractorJs(login).GetContent(site.Url + "private.html").Text);
                Assert.Equal("login required", new WebContentExtractorJs(new UserCredentialsDto()).GetContent(site.Url + "private.html").Text);
            }
        }

        [Fact]
        public void ScreenshotAllPagesAttachesAFullPageScreenshot()
        {
            using (var site = new Site("", "<a href=\"a.html\">a</a>", "a.html", "<p>a</p>"))
            {
                // Host.Extract puts the run's folder after the URL, so these options follow it on
                // the command line.
                var run = Host.Extract(site.Url, "--types", "DeepCrawl,ScreenshotAllPages");

                Assert.Equal(2, run.Pages.Count);
                foreach (var page in run.Pages)
                {
                    // Single fails unless each page has exactly one file whose content type is
                    // both Screen and FullPage, the flag value 2 | 4 = 6.
                    var screenshot = page.Files.Single(file => file.ContentType == (ElementContentType.Screen | ElementContentType.FullPage));
                    Assert.Equal(".png", screenshot.Extension);
                    // A PNG file starts with the byte 0x89 followed by the letters PNG, and the
                    // path in AddFileResult must be readable from this process.
                    Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(screenshot.AddFileResult.Path).Take(4));
                }
            }
        }
    }
}
