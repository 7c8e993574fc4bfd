using System.IO;
using System.Text.RegularExpressions;
using WebCrawlerExample;
using WebEx.DataSource.WebCrawlerSource;
using WebEx.SDK.DTO;
using WebEx.SDK.ProviderSdk.DTO;
using Xunit;

namespace WebCrawler.Tests
{
    public class OfflineSiteTests
    {
        [Fact]
        public void OfflineSiteSavesPagesWithRelativeLinks()
        {
            // Site arguments come as path and content pairs: "" is the home page, followed by
            // a.html, pic.png and app.js. The image's content is the text "png", which the last
            // assert reads back from disk.
            using (var site = new Site("", "<html><body><img src=\"pic.png\"><script src=\"app.js\"></script><a href=\"a.html\">A</a></body></html>",
                "a.html", "<p>A</p>", "pic.png", "png", "app.js", "var app;"))
            {
                var run = Host.Extract(site.Url, "--types", "DeepCrawl,OfflineSite,Images", "--person", "someone");

                var home = ServerProcessor.Label(run.Page(site.Url), "OfflinePage");
                var page = ServerProcessor.Label(run.Page(site.Url + "a.html"), "OfflinePage");
                Assert.StartsWith(Path.Combine(run.Folder, "someone"), home);
                Assert.True(File.Exists(page));
                var saved = File.ReadAllText(home);
                // Captures the href of the anchor whose text is A. Joining it with the saved home
                // page's directory must give the same full path as the saved a.html, which shows
                // the link was rewritten to a relative path.
                var link = Regex.Match(saved, "href=\"([^\"]+)\">A<").Groups[1].Value;
                Assert.Equal(Path.GetFullPath(page), Path.GetFullPath(Path.Combine(Path.GetDirectoryName(home), link)));
                // The first src match is the img tag, because it comes before the script tag in
                // the home page.
                var image = Regex.Match(saved, "src=\"([^\"]+)\"").Groups[1].Value;
                Assert.Equal("png", File.ReadAllText(Path.Combine(Path.GetDirectoryName(home), image)));
            }
        }

        [Fact]
        public void LinksAreRewrittenWithEitherQuote()
        {
            var builder = NewBuilder();

            // The same URL is replaced whether the attribute uses double or single quotes, and the
            // quote style is kept.
            Assert.Equal("<a href=\"../p/p.html\">", builder.ReplaceOriginalToRelativeLink("http://h/b.html", "../p/p.html", "<a href=\"http://h/b.html\">"));
            Assert.Equal("<a href='../p/p.html'>", builder.ReplaceOriginalToRelativeLink("http://h/b.html", "../p/p.html", "<a href='http://h/b.html'>"));
            Assert.Equal("<a href=\"../p/p.html\"><a href=\"http://h/a/b.html\">",
                builder.ReplaceOriginalToRelativeLink("http://h/a", "../p/p.html", "<a href=\"http://h/a\"><a href=\"http://h/a/b.html\">"));
            Assert.Equal("<a href=\"../p/p.html\"><a href=\"../p/p.html\">", builder.ReplaceOriginalToRelativeLink("http://h/b.html", "../p/p.html", "<a href=\"/b.html\"><a href=\"/b.html\">"));
            // The relative b.html#s matches the fragment URL and is rewritten, while the bare #s
            // anchor stays as it is.
            Assert.Equal("<a href=\"../p/p.html\"><a href=\"#s\">", builder.ReplaceOriginalToRelativeLink("http://h/b.html#s", "../p/p.html", "<a href=\"b.html#s\"><a href=\"#s\">"));
            Assert.Equal("<a href=\"#s\"><a href=\"../p/p.html\">", builder.ReplaceOriginalToRelativeLink("http://h/#s", "../p/p.html", "<a href=\"#s\"><a href=\"/#s\">"));
        }

        [Fact]
        public void BaseTagIsRemoved()
        {
            var builder = NewBuilder();

            Assert.Equal("<head><title>t</title></head>", builder.RemoveBaseAtHeader("<head><base href=\"http://h/\"><title>t</title></head>"));
            // Input with no base tag comes back unchanged.
            Assert.Equal("<head><title>t</title></head>", builder.RemoveBaseAtHeader("<head><title>t</title></head>"));
        }

        private static OfflinePageBuilder NewBuilder()
        {
            var filter = new Filter { WebCrawlerInfo = new WebCrawlerSettingsDto { Url = "http://h/" } };
            return new OfflinePageBuilder(new Run().Server, filter, new ConsoleLogger(), "WebCrawler", "someone");
        }
    }
}
