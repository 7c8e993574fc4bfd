// Stand-in for the YoutubeExtractor library and the video service behind it, which no registry
// serves and this machine cannot reach: a watch page here is any page whose <video> element lists
// its streams as <source> elements.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using HtmlAgilityPack;

namespace YoutubeExtractor
{
    public enum VideoType
    {
        Unknown,
        Mp4,
        WebM
    }

    public class VideoInfo
    {
        public VideoType VideoType { get; set; }

        /// <summary>
        /// The height of the video in pixels, such as 360.
        /// </summary>
        public int Resolution { get; set; }

        public bool RequiresDecryption { get; set; }

        public string Title { get; set; }

        public string DownloadUrl { get; set; }

        public string VideoExtension { get; set; }
    }

    public static class DownloadUrlResolver
    {
        /// <summary>
        /// Fetches the watch page at the link and offers one video for each source of its video
        /// element.
        /// </summary>
        public static IEnumerable<VideoInfo> GetDownloadUrls(string videoUrl, bool decryptSignature = true)
        {
            var document = new HtmlDocument();
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                document.LoadHtml(client.DownloadString(videoUrl));
            }

            var video = document.DocumentNode.SelectSingleNode("//video");
            var title = HtmlEntity.DeEntitize(document.DocumentNode.SelectSingleNode("//title")?.InnerText ?? string.Empty).Trim();
            var sources = video?.SelectNodes(".//source[@src]") ?? Enumerable.Empty<HtmlNode>();
            return sources.Select(source =>
            {
                var type = source.GetAttributeValue("type", string.Empty);
                var videoType = type == "video/mp4" ? VideoType.Mp4 : type == "video/webm" ? VideoType.WebM : VideoType.Unknown;
                return new VideoInfo
                {
                    VideoType = videoType,
                    Resolution = video.GetAttributeValue("height", 0),
                    Title = title,
                    DownloadUrl = new Uri(new Uri(videoUrl), HtmlEntity.DeEntitize(source.GetAttributeValue("src", string.Empty))).AbsoluteUri,
                    VideoExtension = videoType == VideoType.Unknown ? string.Empty : "." + videoType.ToString().ToLowerInvariant()
                };
            }).ToList();
        }

        /// <summary>
        /// The links of this stand-in are plain, so nothing is left to decrypt.
        /// </summary>
        public static void DecryptDownloadUrl(VideoInfo videoInfo)
        {
            videoInfo.RequiresDecryption = false;
        }
    }
}
