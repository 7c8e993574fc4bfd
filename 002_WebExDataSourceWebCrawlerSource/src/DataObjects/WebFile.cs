using System;
using System.Net;
using WebEx.SDK.Enums;

namespace WebEx.DataSource.WebCrawlerSource.DataObjects
{
    /// <summary>
    /// A file of a page: a script, a stylesheet, an image, a linked file, a video or a screenshot.
    /// </summary>
    public class WebFile
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string Link { get; set; }

        public string Extension { get; set; }

        public byte[] Content { get; set; }

        public FileTypes Type { get; set; }

        public ElementContentType ContentType { get; set; }

        public DateTimeOffset TimeStamp { get; set; }

        public HttpStatusCode Status { get; set; }
    }
}
