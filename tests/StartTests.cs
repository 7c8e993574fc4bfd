/*
 * Tests the data-source entry points resolved from the host container: the authenticator, the
 * definition returned by Initialize, and the processor's extraction run. The snapshot tests pass
 * saved HTML and screenshot files as url=file pairs and check how they map onto pages and
 * screenshot files. Another test hands a snapshot with no address straight to Start. The last test
 * holds a script request open on the local site so Stop can be called while extraction is still
 * running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebEx.DataSource.WebCrawlerSource;
using WebEx.SDK.DTO;
using WebEx.SDK.Enums;
using WebEx.SDK.Interfaces;
using WebEx.SDK.ProviderSdk.DTO;
using WebCrawlerExample;
using Xunit;

namespace WebCrawler.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task AuthenticatorAcceptsAnyCredential()
        {
            var authenticator = Host.Container.GetExportedValue<ISdkAuthenticator>();
            // Null credentials and null extra arguments still yield Success, with an empty member
            // name.
            var result = authenticator.Authenticate(null, new DeviceInfo(), null);
            var request = ((ISdkAuthenticatorProcessor)authenticator).SendRequest("urn", null, null);
            // WhenAny against a 10-second delay bounds the wait, so a request that never completes
            // fails this assert instead of hanging the test.
            Assert.Same(request, await Task.WhenAny(request, Task.Delay(TimeSpan.FromSeconds(10))));
            var response = await request;

            Assert.Equal(ErrorType.Success, result.Result);
            Assert.Equal("", result.Member.Name);
            Assert.Equal("WebCrawler", authenticator.DataSourceName);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("", response.Content);
            Assert.Null(((ISdkAuthenticatorProcessor)authenticator).GetExtraData("any"));
        }

        [Fact]
        public void InitializeDescribesTheSource()
        {
            var definition = Host.Container.GetExportedValue<ISdkDsDefinition>().Initialize();

            Assert.Equal("WebCrawler", definition.Name);
            Assert.Equal("Web Crawler", definition.Title);
            Assert.NotNull(definition.IconImage);
            Assert.Equal(new Version(6, 0, 0, 0), definition.Version);
            Assert.Equal(DataSourceType.WebCrawler, definition.DataSourceType);
            Assert.IsType<WebCrawlerProcessor>(definition.Processor);
        }

        [Fact]
        public void SnapshotsAreMappedWithTheirScreenshots()
        {
            using (var site = new Site())
            {
                // Four temp files follow: a home page with a title, a saved page, an empty file,
                // and three bytes used as a png screenshot.
                var home = Host.TempFile(".html", Encoding.UTF8.GetBytes("<html><head><title>Home</title></head><body><p>Saved home</p></body></html>"));
                var saved = Host.TempFile(".html", Encoding.UTF8.GetBytes("<p>Saved page</p>"));
                var empty = Host.TempFile(".html", new byte[0]);
                var screenshot = Host.TempFile(".png", new byte[] { 1, 2, 3 });
                // Sets the wave-out volume to a known value before extraction; the end of the test
                // reads it back and requires the same value.
                VolumeController.waveOutSetVolume(IntPtr.Zero, 0x12345678);

                // empty.html gets only the empty file, saved.html gets both an HTML file and a
                // screenshot, and elsewhere.html gets only a screenshot.
                var run = Host.Extract(site.Url, "--types", "0",
                    "--snapshot", site.Url + "=" + home, "--snapshot", site.Url + "saved.html=" + saved,
                    "--snapshot", site.Url + "empty.html=" + empty,
                    "--snapshot", site.Url + "saved.html=" + screenshot, "--snapshot", site.Url + "elsewhere.html=" + screenshot);

                // Only the home page and saved.html become pages; the empty snapshot and the
                // screenshot-only elsewhere.html do not.
                Assert.Equal(2, run.Pages.Count);
                // The Index labels 1 and 1.1 show saved.html numbered as a child of the home page.
                Assert.Equal("1", ServerProcessor.Label(run.Page(site.Url), "Index"));
                Assert.Contains(run.Page(site.Url).ExtraData, element => element.Text == "Saved home");
                var page = run.Page(site.Url + "saved.html");
                Assert.Equal("1.1", ServerProcessor.Label(page, "Index"));
                Assert.Contains(page.ExtraData, element => element.Text == "Saved page");
                var screenshots = run.Server.Entities.OfType<FileDto>().Where(file => file.ContentType == ElementContentType.WebFileScreenShot).ToList();
                // Screenshots appear in the order of their snapshot arguments, with the snapshot
                // URL as their path, including elsewhere.html, which has no page.
                Assert.Equal(new[] { site.Url + "saved.html", site.Url + "elsewhere.html" }, screenshots.Select(file => file.Path));
                Assert.Contains(screenshots[0], page.Files);
                Assert.Contains("progress", run.Output.ToString());
                // The output must contain a progress line and end with the finished message.
                Assert.EndsWith("extraction finished" + Environment.NewLine, run.Output.ToString());
                VolumeController.waveOutGetVolume(IntPtr.Zero, out var volume);
                Assert.Equal(0x12345678u, volume);
            }
        }

        [Fact]
        public void SnapshotWithoutAddressIsMapped()
        {
            var run = new Run();
            // The bytes are UTF-16 and Url is left unset, so the snapshot has no address to match
            // against a page.
            var snapshot = new SnapshotWrapperDto { Type = ContentType.HTML, DataBytes = Encoding.Unicode.GetBytes("<p>No address</p>") };
            var settings = new WebCrawlerSettingsDto { Url = "http://localhost/", Cookies = new CookieCollection(), Snapshots = new List<SnapshotWrapperDto> { snapshot } };
            var authenticator = Host.Container.GetExportedValue<ISdkAuthenticator>();

            Host.NewProcessor().Start((ISdkAuthenticatorProcessor)authenticator, run.Server, new ConsoleLogger(), authenticator.DataSourceName, new Filter { WebCrawlerInfo = settings }, null, "person");

            // With no address, the snapshot's content still ends up on the single page the run
            // produces.
            Assert.Contains(run.Pages.Single().ExtraData, element => element.Text == "No address");
        }

        [Fact]
        public async Task StopEndsARunningExtraction()
        {
            using (var site = new Site("slow.js", "var slow;"))
            using (var requested = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                // Signals that the script request arrived, then blocks until released. It returns
                // false, the same value the video test returns for requests it leaves unanswered.
                site.Intercept = context =>
                {
                    requested.Set();
                    release.Wait();
                    return false;
                };
                var html = Host.TempFile(".html", Encoding.UTF8.GetBytes($"<script src=\"{site.Url}slow.js\"></script>"));
                var processor = Host.NewProcessor();
                // Extraction runs on a background task so this thread can call Stop while a
                // request is held.
                var extraction = Task.Run(() => Host.Extract(processor, site.Url, "--types", "0", "--snapshot", site.Url + "=" + html));
                // Waits, for at most 30 seconds, until the script request is actually blocked
                // inside the handler.
                Assert.True(requested.Wait(TimeSpan.FromSeconds(30)));

                processor.Stop(true);
                // Stop comes before release, so it lands while extraction is mid-request;
                // releasing then lets the handler return and the run finish.
                release.Set();
                var run = await extraction;

                Assert.Empty(run.Pages);
                // A stopped run produces no pages, and its output starts with a 1% progress line
                // of zeros followed by the finished message.
                Assert.StartsWith("progress 1%: 0 pages, 0 files, 0.00 MB " + Environment.NewLine + "extraction finished" + Environment.NewLine, run.Output.ToString());
            }
        }
    }
}
