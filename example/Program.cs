/*
 * Runs one web-crawl extraction from the command line. Main builds a MEF container from the
 * WebEx.DataSource.*.dll assemblies beside the program, takes the exported authenticator and
 * data-source definition, and passes the definition's processor to Extract. Extract authenticates,
 * turns the remaining arguments into crawl settings and starts the processor. The processor calls
 * back into ServerProcessor: files are written as numbered files in the output folder, entities
 * are kept in memory and printed, and progress and errors are printed. ConsoleLogger sends the log
 * lines to standard error, and Ctrl+C asks the processor to stop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using WebEx.SDK.DTO;
using WebEx.SDK.Enums;
using WebEx.SDK.Interfaces;
using WebEx.SDK.ProviderSdk.DTO;
using WebEx.SDK.ProviderSdk.Enums;
using Zalvetor.Logger;

namespace WebCrawlerExample
{
    /// <summary>
    /// Does the host's part: loads the plug-ins through MEF and runs one extraction from the
    /// command line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Only the count of the two required arguments (URL and output folder) is checked
            // here; their values are first used in ParseSettings and in the ServerProcessor
            // constructor.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: WebCrawlerExample.exe URL OUTPUT_FOLDER [--types DeepCrawl,Images,Videos,RelatedLinks,ScreenshotAllPages,OfflineSite,UserCreated]\n" +
                    "  [--depth N] [--pages N] [--file-size MB] [--crawl-size MB] [--timeout SECONDS] [--pattern REGEX]\n" +
                    "  [--cookie NAME=VALUE]... [--user NAME] [--password PASSWORD] [--snapshot URL=FILE.html|FILE.png]... [--person ID]");
                return 1;
            }

            // The container is disposed as soon as Extract returns, and it disposes the disposable
            // parts it created along with it.
            using (var container = Compose())
            {
                // GetExportedValue throws when there is no matching export or more than one, so
                // exactly one plug-in may export each of these interfaces.
                var authenticator = container.GetExportedValue<ISdkAuthenticator>();
                var definition = container.GetExportedValue<ISdkDsDefinition>().Initialize();
                Console.WriteLine($"{definition.Name}: {definition.Title} {definition.Version}");
                // e.Cancel is left false, so the process still ends after Stop(true) has been
                // called.
                Console.CancelKeyPress += (sender, e) => definition.Processor.Stop(true);
                Extract(authenticator, definition.Processor, args, new ServerProcessor(args[1], Console.Out));
            }

            // The exit code is 0 even when the extraction failed, because errors reach the host
            // only through ServerProcessor.OnError, which prints them.
            return 0;
        }

        /// <summary>
        /// A container over the plug-in assemblies beside this program.
        /// </summary>
        public static CompositionContainer Compose()
        {
            // Directory.GetFiles searches only this folder, not its subfolders.
            var folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            return new CompositionContainer(new AggregateCatalog(
                Directory.GetFiles(folder, "WebEx.DataSource.*.dll").Select(file => new AssemblyCatalog(file))));
        }

        public static void Extract(ISdkAuthenticator authenticator, ISdkDsProcessor processor, string[] args, ISdkServerProcessor serverProcessor)
        {
            var logger = new ConsoleLogger();
            // The first argument is passed as null, and the returned result is handed to Start
            // unchanged.
            var authResult = authenticator.Authenticate(null, new DeviceInfo(), logger);
            var settings = ParseSettings(args, out var personId);
            // The exported authenticator must also implement ISdkAuthenticatorProcessor, or this
            // cast throws InvalidCastException.
            processor.Start((ISdkAuthenticatorProcessor)authenticator, serverProcessor, logger, authenticator.DataSourceName,
                new Filter { WebCrawlerInfo = settings }, authResult, personId);
        }

        private static WebCrawlerSettingsDto ParseSettings(string[] args, out string personId)
        {
            personId = "person";
            // Defaults used when no option is given: a DeepCrawl of args[0] with depth 3, 100
            // pages, 50 MB per file, 500 MB in all and 60 seconds per page.
            var settings = new WebCrawlerSettingsDto
            {
                Url = args[0],
                Type = CrawlType.DeepCrawl,
                MaxDepthToCrawl = 3,
                MaxPagesToCrawl = 100,
                MaxFileSize = 50,
                MaxCrawlSize = 500,
                OnePageTimeoutInSeconds = 60,
                Cookies = new CookieCollection(),
                UserCredentials = new UserCredentialsDto(),
                Snapshots = new List<SnapshotWrapperDto>()
            };
            // Options are read in name and value pairs from index 2. A trailing name without a
            // value is dropped: for [url, out, --depth, 5, --pages], --depth 5 is read, then i is
            // 4 and 5 < 5 fails, so --pages is ignored.
            for (var i = 2; i + 1 < args.Length; i += 2)
            {
                var value = args[i + 1];
                switch (args[i])
                {
                    case "--types":
                        // Enum.Parse accepts a comma-separated list such as "Images,Videos" and
                        // combines the values. The names are case-sensitive, and an unknown name
                        // throws ArgumentException.
                        settings.Type = (CrawlType)Enum.Parse(typeof(CrawlType), value);
                        break;
                    case "--depth":
                        // int.Parse throws FormatException on a non-number, which nothing here
                        // catches.
                        settings.MaxDepthToCrawl = int.Parse(value);
                        break;
                    case "--pages":
                        settings.MaxPagesToCrawl = int.Parse(value);
                        break;
                    case "--file-size":
                        settings.MaxFileSize = int.Parse(value);
                        break;
                    case "--crawl-size":
                        settings.MaxCrawlSize = int.Parse(value);
                        break;
                    case "--timeout":
                        settings.OnePageTimeoutInSeconds = int.Parse(value);
                        break;
                    case "--pattern":
                        // An invalid pattern throws ArgumentException here, before the crawl
                        // starts.
                        settings.UrlPattern = new Regex(value);
                        break;
                    case "--cookie":
                        // The value is split at the first '=' only, so "sid=a=b" gives the name
                        // "sid" and the value "a=b". A value without '=' makes cookie[1] throw
                        // IndexOutOfRangeException.
                        var cookie = value.Split(new[] { '=' }, 2);
                        settings.Cookies.Add(new Cookie(cookie[0], cookie[1]));
                        break;
                    case "--user":
                        settings.UserCredentials.UserName = value;
                        break;
                    case "--password":
                        settings.UserCredentials.Password = value;
                        break;
                    case "--snapshot":
                        // --cookie and --snapshot add an entry each time they appear; for every
                        // other option, the last value given is the one kept.
                        settings.Snapshots.Add(ReadSnapshot(value));
                        break;
                    case "--person":
                        personId = value;
                        break;
                    default:
                        throw new ArgumentException("Unknown option " + args[i]);
                }
            }

            return settings;
        }

        /// <summary>
        /// URL=FILE: an .html file is handed over as UTF-16 text, any other as a screenshot.
        /// </summary>
        private static SnapshotWrapperDto ReadSnapshot(string value)
        {
            var split = value.LastIndexOf('=');
            var file = value.Substring(split + 1);
            // The comparison ignores case, so ".HTML" counts as HTML, while ".htm" is read as a
            // screenshot.
            var isHtml = Path.GetExtension(file).Equals(".html", StringComparison.OrdinalIgnoreCase);
            return new SnapshotWrapperDto
            {
                Url = value.Substring(0, split),
                Name = Path.GetFileName(file),
                Type = isHtml ? ContentType.HTML : ContentType.Bitmap,
                DataBytes = isHtml ? Encoding.Unicode.GetBytes(File.ReadAllText(file)) : File.ReadAllBytes(file),
                TimeStamp = File.GetLastWriteTimeUtc(file)
            };
        }
    }

    /// <summary>
    /// The host's side of the extraction: stores each file under the output folder, keeps and
    /// prints each entity, and prints progress and errors.
    /// </summary>
    public class ServerProcessor : ISdkServerProcessor
    {
        private readonly string _outputFolder;
        private readonly TextWriter _output;
        private int _lastId;

        public ServerProcessor(string outputFolder, TextWriter output)
        {
            // Making the path absolute makes every AddFileResult.Path that is returned absolute as
            // well.
            _outputFolder = Path.GetFullPath(outputFolder);
            // The synchronized wrapper serializes writes, so lines from concurrent callbacks do
            // not interleave.
            _output = TextWriter.Synchronized(output);
            Directory.CreateDirectory(_outputFolder);
        }

        /// <summary>
        /// The list grows for the whole run. OnAddEntities adds to it under a lock on the list
        /// itself, so readers should lock on it too.
        /// </summary>
        public List<IElement> Entities { get; } = new List<IElement>();

        /// <summary>
        /// This host does not watch the network.
        /// </summary>
        public void SetCheckIsNetworkOnline(bool checkIsNetworkOnline)
        {
        }

        public string OnGetID()
        {
            // The counter is shared by file naming and by every OnGetID caller, so ids are unique
            // across threads but file numbers can skip. The first id is "1".
            return Interlocked.Increment(ref _lastId).ToString();
        }

        public AddFileResult OnAddFiles(string name, string extension, FileTypes type, Stream content)
        {
            // The name argument is ignored, and the extension is appended as given: ".png" makes
            // "7.png", while "png" makes "7png".
            var path = Path.Combine(_outputFolder, OnGetID() + extension);
            using (var file = File.Create(path))
            {
                // Copying starts at the stream's current position, and the stream is not disposed
                // here.
                content.CopyTo(file);
            }

            return new AddFileResult { Path = path, Extention = extension };
        }

        public AddBigFilesResult OnAddBigFiles(string name)
        {
            // Every big file is given the output folder itself, whatever its name.
            return new AddBigFilesResult { BigFilePath = _outputFolder };
        }

        public AddEntitiesResult OnAddEntities(List<IElement> entities, bool commit)
        {
            lock (Entities)
            {
                Entities.AddRange(entities);
            }

            // Printing happens outside the lock, and the commit flag is never read.
            foreach (var entity in entities)
            {
                if (entity is EventDto page)
                {
                    // Label returns null for a missing element, which the interpolation prints as
                    // empty text.
                    _output.WriteLine($"page {page.Subject} index {Label(page, "Index")} depth {Label(page, "DepthLevel")} files {page.Files.Count}");
                }
                else if (entity is FileDto file)
                {
                    _output.WriteLine($"file {file.Name} {file.AddFileResult.Path} {file.Size} bytes");
                }
            }

            return new AddEntitiesResult { Result = ErrorType.Success };
        }

        public void OnUpdateProgress(ExtractionStatusType status, bool isCompleted, int completedPercent, double progress, WebCrawlerProgress crawlProgress)
        {
            // F0 rounds, so 42.6 prints as "43%". TotalSize is printed with two decimals.
            _output.WriteLine(crawlProgress == null ? $"progress {progress:F0}%" :
                $"progress {progress:F0}%: {crawlProgress.PagesCount} pages, {crawlProgress.FilesCount} files, {crawlProgress.TotalSize:F2} MB {crawlProgress.Currently}");
        }

        public void OnError(SdkException error)
        {
            _output.WriteLine($"{error.Severity} {error.ErrorType}: {error.Message}");
        }

        public void OnFinishExtraction()
        {
            _output.WriteLine("extraction finished");
        }

        /// <summary>
        /// The text of the event's element with this label, such as "Index".
        /// </summary>
        public static string Label(EventDto page, string label)
        {
            // Returns the first match only, or null when no element has this label.
            return page.ExtraData.FirstOrDefault(element => element.Label == label)?.Text;
        }
    }

    /// <summary>
    /// Writes every level to standard error, which keeps log lines apart from the progress and
    /// entity lines on standard output.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        public void WriteDebug(string message, params object[] args)
        {
            Write("DEBUG", message, args);
        }

        public void WriteInfo(string message, params object[] args)
        {
            Write("INFO", message, args);
        }

        public void WriteWarning(string message, params object[] args)
        {
            Write("WARNING", message, args);
        }

        public void WriteError(string message, params object[] args)
        {
            Write("ERROR", message, args);
        }

        public void WriteError(Exception exception)
        {
            // Passing no arguments means the exception text is printed as it is, so braces in the
            // stack trace are never treated as format items.
            Write("ERROR", exception.ToString(), new object[0]);
        }

        private static void Write(string level, string message, object[] args)
        {
            // Formatting happens only when arguments are given. With arguments, unbalanced braces
            // in the message make string.Format throw FormatException.
            Console.Error.WriteLine(level + " " + (args.Length == 0 ? message : string.Format(message, args)));
        }
    }
}
