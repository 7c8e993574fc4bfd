/*
 * Runs full extractions through Host.Extract against a small Site and checks the pages and files
 * handed to the host. NewSite builds a fixed tree: the root links to a.html and b.html, a.html
 * links to c.html and c.html to d.html, and the root also loads app.js, style.css and pic.png.
 * Results are read through Run, where Pages are the EventDto entities and each page's Subject is
 * its URL. Log holds what went to standard error during the run, and Output is the writer given to
 * the run's ServerProcessor.
 */
using System;
using System.Linq;
using WebEx.SDK.DTO;
using WebEx.SDK.Enums;
using WebCrawlerExample;
using Xunit;

namespace WebCrawler.Tests
{
    public class DeepCrawlTests
    {
        /// <summary>
        /// One root page covers the cases: a script and a stylesheet in head, and body text, two
        /// links and an image.
        /// </summary>
        private const string Home = "<html><head><title>Home</title><script src=\"app.js\"></script><link rel=\"stylesheet\" href=\"style.css\"></head>" +
            "<body><p>Welcome home</p><a href=\"a.html\">A</a><a href=\"b.html\">B</a><img src=\"pic.png\"></body></html>";

        /// <summary>
        /// Extra pairs come after the fixed ones and Site assigns them into a dictionary, so a
        /// repeated path replaces the earlier body; ImagesAndLinkedFilesOnlyWhenAsked replaces the
        /// root this way.
        /// </summary>
        private static Site NewSite(params string[] more)
        {
            return new Site(new[] { "", Home, "a.html", "<a href=\"c.html\">C</a>", "b.html", "<p>B</p>", "c.html", "<a href=\"d.html\">D</a>",
                "d.html", "<p>D</p>", "app.js", "var app;", "style.css", "p {}", "pic.png", "png" }.Concat(more).ToArray());
        }

        /// <summary>
        /// Assert.Equal compares these arrays in order, so the order in which the host received the
        /// files matters.
        /// </summary>
        private static string[] FileNames(EventDto page)
        {
            return page.Files.Select(file => file.Name).ToArray();
        }

        [Fact]
        public void DeepCrawlMapsEveryPageWithinTheDepth()
        {
            using (var site = NewSite())
            {
                // Depth 3 reaches the root (level 1), a.html and b.html (level 2) and c.html
                // (level 3). d.html would be level 4, so it must be missing.
                var run = Host.Extract(site.Url, "--depth", "3");

                // Both sides are sorted, so the order in which pages reach the host does not
                // matter.
                Assert.Equal(new[] { "", "a.html", "b.html", "c.html" }.Select(path => site.Url + path).OrderBy(url => url), run.Pages.Select(page => page.Subject).OrderBy(url => url));
                var home = run.Page(site.Url);
                Assert.Equal("1", ServerProcessor.Label(home, "Index"));
                // a.html and b.html may get 1.1 and 1.2 in either order. c.html must still carry
                // its parent's index plus .1, so if a.html is 1.2 then c.html is 1.2.1.
                Assert.Equal(new[] { "1.1", "1.2" }, new[] { "a.html", "b.html" }.Select(path => ServerProcessor.Label(run.Page(site.Url + path), "Index")).OrderBy(index => index));
                Assert.Equal(ServerProcessor.Label(run.Page(site.Url + "a.html"), "Index") + ".1", ServerProcessor.Label(run.Page(site.Url + "c.html"), "Index"));
                Assert.Equal("3", ServerProcessor.Label(run.Page(site.Url + "c.html"), "DepthLevel"));
                // Links are expected as absolute URLs in document order; the image and the script
                // are not among them.
                Assert.Equal(new[] { site.Url + "a.html", site.Url + "b.html" }, home.ExtraData.Where(element => element.ContentType == ContentType.Link).Select(element => element.Text));
                // The page title sits in head and is left out, so the text nodes joined with
                // single spaces give Welcome home A B.
                Assert.Contains(home.ExtraData, element => element.Text == "Welcome home A B");
                // Without the Images or RelatedLinks types, the files are the page itself (named
                // by its URL), the script and the stylesheet, but not pic.png.
                Assert.Equal(new[] { site.Url, "app.js", "style.css" }, FileNames(home));
                Assert.Contains("Crawl finished with status: Success", run.Log.ToString());
            }
        }

        [Fact]
        public void ImagesAndLinkedFilesOnlyWhenAsked()
        {
            // The Intercept only adds a Content-Disposition header for the PDF and then returns
            // false, so Site still serves its body.
            using (var site = NewSite("", Home.Replace("</body>", "<a href=\"report.pdf\">R</a></body>"), "report.pdf", "%PDF-1.4"))
            {
                site.Intercept = context =>
                {
                    if (context.Request.Url.AbsolutePath == "/report.pdf")
                    {
                        context.Response.AddHeader("Content-Disposition", "attachment; filename=\"annual.pdf\"");
                    }

                    return false;
                };
                var run = Host.Extract(site.Url, "--types", "DeepCrawl,Images,RelatedLinks", "--depth", "1");

                // With Images and RelatedLinks, the image, the linked pages and the PDF are stored
                // as well. The PDF takes its name from the header, annual.pdf, not report.pdf.
                Assert.Equal(new[] { site.Url, "pic.png", "a.html", "b.html", "annual.pdf", "app.js", "style.css" }, FileNames(run.Page(site.Url)));
            }
        }

        [Fact]
        public void PageLimitEndsWithMaxPagesReached()
        {
            using (var site = NewSite())
            {
                // Only two pages may be mapped, and the log must show that the page limit ended
                // the crawl.
                var run = Host.Extract(site.Url, "--pages", "2");

                Assert.Equal(2, run.Pages.Count);
                Assert.Contains("Crawl finished with status: MaxPagesReached", run.Log.ToString());
            }
        }

        [Fact]
        public void SizeLimitEndsWithMaxCrawlSizeReached()
        {
            // 1 << 20 is 1,048,576 characters of x, one megabyte in UTF-8, which matches the
            // crawl-size of 1. Site paths are case-sensitive, so A.html gets a 404.
            using (var site = new Site("", "<script src=\"big.js\"></script><a href=\"a.html\">a</a><a href=\"A.html\">A</a>", "big.js", new string('x', 1 << 20), "a.html", "<p>a</p>"))
            {
                var run = Host.Extract(site.Url, "--crawl-size", "1", "--depth", "2");

                Assert.Contains("Crawl finished with status: MaxCrawlSizeReached", run.Log.ToString());
            }
        }

        [Fact]
        public void UrlOutsideThePatternIsNotCrawled()
        {
            using (var site = NewSite())
            {
                // The pattern matches the root URL, which ends in a slash, and the URL ending in
                // /a.html. b.html, c.html and d.html do not match and must not become pages.
                var run = Host.Extract(site.Url, "--pattern", "/(a\\.html)?$");

                Assert.Equal(new[] { site.Url, site.Url + "a.html" }, run.Pages.Select(page => page.Subject).OrderBy(url => url));
            }
        }

        [Fact]
        public void OtherHostOnlyWithUserCreated()
        {
            using (var site = new Site("far.html", "<p>far</p>"))
            {
                site.Intercept = context => context.Request.Url.AbsolutePath == "/" && Answer(context, $"<a href=\"http://localhost:{site.Port}/far.html\">far</a>");

                // Without UserCreated only the root is mapped; with it the localhost page is
                // crawled too.
                Assert.Single(Host.Extract(site.Url).Pages);
                Assert.Equal(2, Host.Extract(site.Url, "--types", "DeepCrawl,UserCreated").Pages.Count);
            }
        }

        [Fact]
        public void SettingsCookieReachesTheServer()
        {
            using (var site = NewSite())
            {
                // Site records each request as its path, a space and the Cookie header, so the two
                // entries show that the cookie went with both the page and the script.
                Host.Extract(site.Url, "--depth", "1", "--cookie", "session=abc");

                Assert.Contains("/ session=abc", site.Requests);
                Assert.Contains("/app.js session=abc", site.Requests);
            }
        }

        [Fact]
        public void PageWithoutContentIsReportedAndNotMapped()
        {
            // empty.html has an empty body but is still answered with 200.
            using (var site = new Site("", "<a href=\"empty.html\">empty</a>", "empty.html", ""))
            {
                var run = Host.Extract(site.Url, "--depth", "2");

                Assert.Single(run.Pages);
                // The warning is expected in Output, the writer of the run's ServerProcessor, not
                // in the Log of standard error.
                Assert.Contains("Warning TECHNOLOGY_ERROR: The page had no content: " + site.Url + "empty.html", run.Output.ToString());
            }
        }

        /// <summary>
        /// Returning true after answering stops Site from answering the same request again;
        /// Intercept uses this helper.
        /// </summary>
        private static bool Answer(System.Net.HttpListenerContext context, string body)
        {
            Site.Answer(context, 200, body);
            return true;
        }
    }
}
