// Stand-in for the host SDK's common helpers: file types by extension, the category of a stored
// file, and the visible text of a page.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using WebEx.SDK.DTO;
using WebEx.SDK.Enums;

namespace WebEx.DataSource.SdkCommon
{
    public static class FileTypesExtensions
    {
        private static readonly Dictionary<string, FileTypes> Types = new Dictionary<string, FileTypes>(StringComparer.OrdinalIgnoreCase)
        {
            { ".png", FileTypes.Image }, { ".jpg", FileTypes.Image }, { ".jpeg", FileTypes.Image }, { ".gif", FileTypes.Image },
            { ".bmp", FileTypes.Image }, { ".svg", FileTypes.Image }, { ".ico", FileTypes.Image }, { ".webp", FileTypes.Image },
            { ".html", FileTypes.Html }, { ".htm", FileTypes.Html },
            { ".mp4", FileTypes.Video }, { ".webm", FileTypes.Video }, { ".avi", FileTypes.Video }, { ".mov", FileTypes.Video },
            { ".js", FileTypes.Text }, { ".css", FileTypes.Text },
            { ".txt", FileTypes.Text }, { ".csv", FileTypes.Text }, { ".xml", FileTypes.Text }, { ".json", FileTypes.Text },
            { ".pdf", FileTypes.Document }, { ".doc", FileTypes.Document }, { ".docx", FileTypes.Document }, { ".xls", FileTypes.Document },
            { ".xlsx", FileTypes.Document }, { ".ppt", FileTypes.Document }, { ".pptx", FileTypes.Document }, { ".odt", FileTypes.Document },
            { ".rtf", FileTypes.Document }
        };

        /// <summary>
        /// The type of a file by its extension, such as ".png"; None when it is not known.
        /// </summary>
        public static FileTypes GetFileTypes(this string extension)
        {
            return extension != null && Types.TryGetValue(extension, out var type) ? type : FileTypes.None;
        }
    }
}

namespace WebEx.DataSource.SdkCommon.Helpers
{
    public static class ExtensionHelper
    {
        public static CategoryType GetCategoryType(AddFileResult file)
        {
            switch (file.Extention.GetFileTypes())
            {
                case FileTypes.Image:
                    return CategoryType.Images;
                case FileTypes.Video:
                    return CategoryType.Videos;
                default:
                    return CategoryType.WebGeneric;
            }
        }

        public static ElementContentType GetElementContentType(AddFileResult file)
        {
            switch (file.Extention.GetFileTypes())
            {
                case FileTypes.Image:
                    return ElementContentType.Image;
                case FileTypes.Video:
                    return ElementContentType.Video;
                default:
                    return ElementContentType.WebFile;
            }
        }
    }
}

namespace WebEx.DataSource.SdkCommon.Html
{
    public static class HtmlContentExtractor
    {
        /// <summary>
        /// The text a reader sees on the page, without scripts and styles, whatever errors the
        /// HTML has; empty for no HTML.
        /// </summary>
        public static string ExtractDespiteErrors(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return string.Empty;
            }

            var document = new HtmlDocument();
            document.LoadHtml(html);
            var texts = document.DocumentNode.DescendantsAndSelf()
                .Where(node => node.NodeType == HtmlNodeType.Text && !node.Ancestors().Any(IsHidden))
                .Select(node => HtmlEntity.DeEntitize(node.InnerText));
            return Regex.Replace(string.Join(" ", texts), @"\s+", " ").Trim();
        }

        private static bool IsHidden(HtmlNode node)
        {
            return node.Name == "head" || node.Name == "script" || node.Name == "style";
        }
    }
}
