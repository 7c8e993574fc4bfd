/*
 * Saves crawled pages and files under one folder per site and rewrites the links in the saved HTML
 * so the copy can be browsed offline. The constructor builds that folder from the server's
 * big-file path, the person id and a hash of the start URL. BuildOfflineHtmlPage and SaveFile
 * write each file into a hash-named subfolder and record original link → saved path in
 * WebPageFolders. Afterwards UpdateChildsLinks rereads each saved .html file, drops its <base>
 * tags and swaps every recorded link for a path to its saved copy. Building, saving and updating
 * log failures and rethrow; the link helpers log and carry on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Zalvetor.Logger;
using WebEx.DataSource.WebCrawlerSource.DataObjects;
using WebEx.SDK.DTO;
using WebEx.SDK.Enums;
using WebEx.SDK.Interfaces;

namespace WebEx.DataSource.WebCrawlerSource
{
    public class OfflinePageBuilder
    {
        private readonly ISdkServerProcessor _serverProcessor;
        private readonly ILogger _logger;
        private readonly string _personId;
        private readonly string _webSiteFolder;
        /// <summary>
        /// The two characters that can wrap an attribute value; used both as the suffix a link must
        /// have and as the marker where a link starts.
        /// </summary>
        private const string Quotes = "\"\'";
        private const string HtmlExtension = ".html";
        private const int MaxPathLength = 248; //windows max path length
        
        /// <summary>
        /// Filled by SaveFile and BuildOfflineHtmlPage and read by UpdateChildsLinks; the first
        /// path recorded for a link is kept.
        /// </summary>
        public ConcurrentDictionary<string, string> WebPageFolders;

        public OfflinePageBuilder(ISdkServerProcessor serverProcessor, WebEx.SDK.DTO.Filter filter, ILogger logger, string dataSourceId, string personId)
        {
            _personId = personId;
            _serverProcessor = serverProcessor;
            _logger = logger;
            WebPageFolders = new ConcurrentDictionary<string, string>();
            // Uses _serverProcessor and _personId, so it must stay after those assignments.
            _webSiteFolder = CreateFolder(filter.WebCrawlerInfo.Url);
        }

        /// <summary>
        /// Writes the page's HTML as UTF-8 to &lt;site&gt;\&lt;hash&gt;\&lt;hash&gt;.html, where
        /// &lt;hash&gt; is CreateOfflinePageName of the link. For example, "-1234" gives
        /// &lt;site&gt;\-1234\-1234.html. Returns the hash folder name and outputs the full file
        /// path.
        /// </summary>
        public string BuildOfflineHtmlPage(WebPage page, out string webPagePath)
        {
            try
            {
                var pageFolder = CreateOfflinePageName(page.LinkPage);
                var file = new WebFile
                {
                    Content = Encoding.UTF8.GetBytes(page.Html),
                    Link = page.LinkPage,
                    Extension = HtmlExtension,
                    Type = FileTypes.Html,
                    Name = pageFolder
                };
                webPagePath = SaveFile(file,pageFolder);

                if (!WebPageFolders.ContainsKey(page.LinkPage))
                {
                    WebPageFolders.TryAdd(page.LinkPage, webPagePath);
                }
                return pageFolder;
            }
            catch (Exception ex)
            {
                _logger.WriteError("{0}, Error: {1}", Properties.Resources.Error_BuildOfflineHtmlPage, ex);
                _serverProcessor.OnError(new SdkException(ErrorType.CrawlerError, SeverityType.Error, Properties.Resources.Error_BuildOfflineHtmlPage));
                throw;
            }
        }

        /// <summary>
        /// Uses the string hash of the link, so equal links give equal names and the link text
        /// itself never reaches the file system. The minus sign of a negative hash is kept, since
        /// it is a legal file-name character.
        /// </summary>
        public string CreateOfflinePageName(string pageLink)
        {
            return NormalizeFileName(pageLink.GetHashCode().ToString());
        }

        public void UpdateChildsLinks()
        {
            try
            {
                var parents = WebPageFolders.Select(pageLink => pageLink.Key).Distinct().OrderByDescending(x => x.Length).ToList();

                // Only saved .html files are rewritten; other saved files serve only as link
                // targets.
                foreach (var page in WebPageFolders.Where(page => page.Value.EndsWith(HtmlExtension)).ToList())
                {
                    var pageFilePath = page.Value;

                    var pageContent = File.ReadAllText(pageFilePath, Encoding.UTF8);
                    // An empty file is left untouched.
                    if (!string.IsNullOrEmpty(pageContent))
                    {
                        pageContent = RemoveBaseAtHeader(pageContent);

                        foreach (var link in parents)
                        {
                            var parentPagePath = WebPageFolders[link];
                            // HTML targets get their saved path with the site folder replaced by
                            // "../"; other files, such as images, get just their file name.
                            var relativeLink = parentPagePath.EndsWith(HtmlExtension) ?
                                parentPagePath.Replace(_webSiteFolder,"../") :
                                Path.GetFileName(parentPagePath);
                            pageContent = ReplaceOriginalToRelativeLink(link, relativeLink, pageContent);
                        }
                        File.WriteAllBytes(pageFilePath, Encoding.UTF8.GetBytes(pageContent));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.WriteError("{0}, Error: {1}", Properties.Resources.Error_UpdateParentLinkToCurrentPage, ex);
                _serverProcessor.OnError(new SdkException(ErrorType.CrawlerError, SeverityType.Error, Properties.Resources.Error_UpdateParentLinkToCurrentPage));
                throw;
            }
        }

        public string ReplaceOriginalToRelativeLink(string originalLink, string relativeLink, string pageContent)
        {
            try
            {
                foreach (var linkSufix in Quotes.ToCharArray())
                {
                    // The previous pass's quote is dropped, so each pass tries one quote.
                    relativeLink = relativeLink.TrimEnd(Quotes.ToCharArray()) + linkSufix;

                    // An empty link changes nothing.
                    if (string.IsNullOrEmpty(originalLink)) return pageContent;

                    // A string that is not even a relative URI is matched only as written.
                    if (!Uri.TryCreate(originalLink, UriKind.RelativeOrAbsolute, out Uri originalUri))
                    {
                        if (!ReplaceString(originalLink, relativeLink, linkSufix.ToString(), ref pageContent)) { continue; }
                        return pageContent;
                    }

                    var replaceLinks = new List<string> { originalUri.OriginalString };
                    try
                    {
                        // Also matches the site-relative path without its leading slash, and the
                        // fragment with that path ("/" for the root), as a fragment alone points
                        // into the page that holds it. Relative URIs throw here and only the
                        // original string is tried.
                        var path = originalUri.PathAndQuery.Remove(0, 1);
                        replaceLinks.Add(path);
                        replaceLinks.Add(string.IsNullOrEmpty(originalUri.Fragment) ? string.Empty : (path.Length > 0 ? path : "/") + originalUri.Fragment);
                    }
                    catch (Exception) { }

                    // Any stops at the first form that gets replaced, so the later forms are not
                    // tried for this quote.
                    if (replaceLinks.Any(appearance => ReplaceString(appearance, relativeLink, linkSufix.ToString(), ref pageContent))) { return pageContent; }
                }
            }
            catch (Exception ex)
            {
                _logger.WriteError("{0}, Error: {1}", Properties.Resources.Error_UpdateParentLinkToCurrentPage, ex);
            }
            return pageContent;
        }

        /// <summary>
        /// Reports whether link plus quote occurred. The new link already ends with that quote, so
        /// the closing quote survives; for example, "a/img.png\"" becomes "img.png\"". Prefix
        /// stripping runs even when nothing was replaced.
        /// </summary>
        private bool ReplaceString(string originalLink, string relativeLink, string linkSufix, ref string pageContent)
        {
            if (string.IsNullOrEmpty(originalLink)) return false;

            // Replaces every occurrence, not just the first.
            var tempReplace = pageContent.Replace(originalLink + linkSufix, relativeLink);
            var isReplace = tempReplace != pageContent;
            // Strips the text between the opening quote and each new link, such as a leftover
            // scheme and host.
            pageContent = RemovePrefixOf(tempReplace, relativeLink);
            return isReplace;
        }

        private string RemovePrefixOf(string offlinePage, string prefixOf)
        {
            try
            {
                var indexOfFile = offlinePage.IndexOf(prefixOf, StringComparison.Ordinal);
                while (indexOfFile != -1)
                {
                    var linkStart = FindLinkStartIndex(offlinePage, indexOfFile);
                    offlinePage = offlinePage.Remove(linkStart, indexOfFile - linkStart);
                    indexOfFile = offlinePage.IndexOf(prefixOf, linkStart + prefixOf.Length, StringComparison.Ordinal);
                }
                return offlinePage;
            }
            catch (Exception ex)
            {
                _logger.WriteError("{0}, Error: {1}", Properties.Resources.Error_FaildRemoveLinkPath, ex);
                return offlinePage;
            }
        }

        private static int FindLinkStartIndex(string offlinePage, int indexOfFile)
        {
            var index = 0;
            while (!Quotes.Contains(offlinePage[indexOfFile - index].ToString()))
            {
                index++;
            }
            return indexOfFile - index + 1;
        }
        
        /// <summary>
        /// When the page has a &lt;base&gt; tag with an absolute href, removes every &lt;base&gt;
        /// tag so links no longer resolve against the live site. A missing tag yields an empty
        /// string, which new Uri rejects, and the page is returned unchanged.
        /// </summary>
        public string RemoveBaseAtHeader(string pageContent)
        {
            try
            {
                const string baseTag = "<base [^>]*href=\"(?<base>.*?)\"*>";
                var baseStr = Regex.Match(pageContent, baseTag).Groups["base"].Value;
                var baseUri = new Uri(baseStr).ToString();
                pageContent = Regex.Replace(pageContent, baseTag, string.Empty);
                pageContent = SetExplicitBaseUri(pageContent, baseUri);
            }
            catch (Exception) { return pageContent; }
            return pageContent;
        }

        public string SetExplicitBaseUri(string pageContent, string webPageBaseUri)
        {
            return pageContent;
        }

        /// <summary>
        /// Writes file.Content to &lt;site&gt;\&lt;folder&gt;\&lt;name&gt;&lt;extension&gt;,
        /// creating the folder if needed, and records the link's path unless one is recorded
        /// already. Files with no Name get GenerateName. A path of 248 or more characters is
        /// renamed with the hash of file.Name; if a file already exists there, the hash of
        /// file.Link is used instead, and a file at that final path is overwritten. Returns the
        /// path; errors are logged and rethrown.
        /// </summary>
        public string SaveFile(WebFile file, string pageFolder)
        {
            var path = string.Empty;
            var pageFilePath = string.Empty;
            try
            {
                pageFilePath = Path.Combine(_webSiteFolder, NormalizeFileName(pageFolder));

                if (!Directory.Exists(pageFilePath))
                {
                    Directory.CreateDirectory(pageFilePath);
                }

                var fileName =
                    NormalizeFileName((string.IsNullOrEmpty(file.Name) ? GenerateName() : file.Name) + file.Extension);
                path = RemovePathIligalChars(Path.Combine(pageFilePath, fileName));

                if (path.Length >= MaxPathLength)
                {
                    path = RemovePathIligalChars(Path.Combine(pageFilePath,
                        NormalizeFileName(file.Name.GetHashCode() + file.Extension)));
                }

                if (File.Exists(path))
                {
                    path = RemovePathIligalChars(
                        Path.Combine(pageFilePath, NormalizeFileName(file.Link.GetHashCode().ToString()) + file.Extension));
                }
                
                if (!WebPageFolders.ContainsKey(file.Link))
                {
                    WebPageFolders.TryAdd(file.Link, path);
                }

                File.WriteAllBytes(path, file.Content);

                return path;
            }

            catch (Exception ex)
            {
                _logger.WriteError(string.Format("{0}, Path: {1}, Directory: {2}, Error: {3}",
                    Properties.Resources.Error_SaveFile, path, pageFilePath, ex));
                throw;
            }
        }

        /// <summary>
        /// The last 7 of the 32 hex digits of a new GUID.
        /// </summary>
        private static string GenerateName()
        {
            return Guid.NewGuid().ToString("N").Substring(25);
        }

        /// <summary>
        /// Each character invalid in a file name becomes '_', so "a/b" gives "a_b".
        /// </summary>
        private string RemoveFileNameIligalChars(string path)
        {
            return Path.GetInvalidFileNameChars().Aggregate(path, (current, c) => current.Replace(c, '_'));
        }
        
        private string NormalizeFileName(string fileName)
        {
            return RemoveFileNameIligalChars(fileName);
        }

        /// <summary>
        /// Same as for file names, but directory separators are kept because they are valid path
        /// characters.
        /// </summary>
        private string RemovePathIligalChars(string path)
        {
            return Path.GetInvalidPathChars().Aggregate(path, (current, c) => current.Replace(c, '_'));
        }

        /// <summary>
        /// The site folder is &lt;BigFilePath&gt;\&lt;personId&gt;\&lt;hash of the start URL&gt;; a
        /// null person id drops that level, since Path.Combine skips empty parts. On failure it
        /// logs, reports OnError and returns the path built so far, which is empty if the failure
        /// came first.
        /// </summary>
        private string CreateFolder(string folderName)
        {
            var filePath = string.Empty;
            try
            {
                var general = _serverProcessor.OnAddBigFiles(string.Empty);
                
                folderName = CreateOfflinePageName(folderName);
                filePath = Path.Combine(general.BigFilePath, _personId ?? string.Empty,
                    string.IsNullOrEmpty(folderName) ? GenerateName() : folderName);
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }
                _logger.WriteInfo("file path: {0}", filePath);
            }
            catch (Exception ex)
            {
                _logger.WriteError("{0}, Error: {1}", Properties.Resources.Error_FailedToCreateFolderForOfflineSite, ex);
                _serverProcessor.OnError(new SdkException(ErrorType.CrawlerError, SeverityType.Error, Properties.Resources.Error_FailedToCreateFolderForOfflineSite));
            }
            return filePath;
        }
    }
}
