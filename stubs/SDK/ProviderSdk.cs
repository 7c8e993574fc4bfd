// Stand-in for the host SDK's provider settings: what the user asked the web crawler to do.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using WebEx.SDK.Enums;

namespace WebEx.SDK.ProviderSdk.DTO
{
    public class UserCredentialsDto
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }

    public class WebCrawlerSettingsDto
    {
        public string Url { get; set; }

        public WebEx.SDK.ProviderSdk.Enums.CrawlType Type { get; set; }

        public int MaxDepthToCrawl { get; set; }

        public int MaxPagesToCrawl { get; set; }

        /// <summary>
        /// In megabytes.
        /// </summary>
        public int MaxFileSize { get; set; }

        /// <summary>
        /// In megabytes.
        /// </summary>
        public int MaxCrawlSize { get; set; }

        public int OnePageTimeoutInSeconds { get; set; }

        public Regex UrlPattern { get; set; }

        public CookieCollection Cookies { get; set; }

        public UserCredentialsDto UserCredentials { get; set; }

        public List<SnapshotWrapperDto> Snapshots { get; set; }
    }

    /// <summary>
    /// A page saved earlier: its HTML as UTF-16 bytes, or a screenshot of it.
    /// </summary>
    public class SnapshotWrapperDto
    {
        public string Url { get; set; }

        public ContentType Type { get; set; }

        public byte[] DataBytes { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public DateTimeOffset TimeStamp { get; set; }
    }
}

namespace WebEx.SDK.ProviderSdk.Enums
{
    [Flags]
    public enum CrawlType
    {
        DeepCrawl = 1,
        Images = 2,
        Videos = 4,
        RelatedLinks = 8,
        ScreenshotAllPages = 16,
        OfflineSite = 32,
        UserCreated = 64,
        NoInternetConnectionCheck = 128
    }

    public enum CrawlStatus
    {
        Success,
        MaxPagesReached,
        MaxCrawlSizeReached
    }
}
