/*
 * Checks video download during a deep crawl. The home page links to two watch URLs, and the
 * intercept answers each with a page whose video element points to clip.mp4 at a different height.
 * The test expects exactly one video file on the home page, named from the page title.
 */
using System.IO;
using System.Linq;
using WebEx.SDK.Enums;
using Xunit;

namespace WebCrawler.Tests
{
    public class VideoTests
    {
        [Fact]
        public void WatchLinkIsDownloadedAsVideo()
        {
            using (var site = new Site("", "<a href=\"watch?v=1\">one</a><a href=\"watch?v=2\">two</a>", "clip.mp4", "mp4 bytes"))
            {
                site.Intercept = context =>
                {
                    // Every other path, including clip.mp4 itself, falls through to the site's own
                    // served content.
                    if (context.Request.Url.AbsolutePath != "/watch")
                    {
                        return false;
                    }

                    // v=1 is given height 360 and any other query gets 720.
                    var height = context.Request.Url.Query == "?v=1" ? "360" : "720";
                    Site.Answer(context, 200, $"<html><head><title>My/video</title></head><body><video height=\"{height}\"><source src=\"clip.mp4\" type=\"video/mp4\"></video></body></html>");
                    return true;
                };

                var run = Host.Extract(site.Url, "--types", "DeepCrawl,Videos", "--depth", "1");

                var video = run.Page(site.Url).Files.Single(file => file.ContentType == ElementContentType.Video);
                // The slash in the title My/video appears as an underscore in the file name.
                Assert.Equal("My_video", video.Name);
                Assert.Equal(".mp4", video.Extension);
                // The downloaded file must hold exactly the bytes the site served for clip.mp4.
                Assert.Equal("mp4 bytes", File.ReadAllText(video.AddFileResult.Path));
            }
        }
    }
}
