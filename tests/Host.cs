/*
 * Lets the tests run an extraction the way the example program does, and gives them a web site to
 * crawl. Host composes the parts once through Program.Compose and keeps the container in a static
 * field shared by every test. Each Extract creates a Run, puts its new temp folder after the start
 * URL in the arguments, and sends standard error to the run's Log while Program.Extract works. Run
 * owns the ServerProcessor that receives the entities and reads pages back from it. Site picks a
 * free loopback port, serves a fixed map of paths to bodies from a background loop, and records
 * each request.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using WebCrawlerExample;
using WebEx.SDK.DTO;
using WebEx.SDK.Interfaces;

namespace WebCrawler.Tests
{
    /// <summary>
    /// Runs extractions as the example start does: the parts composed through MEF, the example's
    /// server processor, and the command line's options.
    /// </summary>
    static class Host
    {
        /// <summary>
        /// This is built once, when Host is first used, and both Extract overloads take the
        /// authenticator from it.
        /// </summary>
        public static readonly CompositionContainer Container = Program.Compose();

        public static ISdkDsProcessor NewProcessor()
        {
            return Container.GetExportedValue<ISdkDsDefinition>().Initialize().Processor;
        }

        /// <summary>
        /// The start URL, then the options of the example's command line.
        /// </summary>
        public static Run Extract(params string[] args)
        {
            return Extract(NewProcessor(), args);
        }

        public static Run Extract(ISdkDsProcessor processor, params string[] args)
        {
            var run = new Run();
            // For example, Extract(url, "--depth", "3") becomes url, the run's folder, --depth, 3.
            // args must hold at least the URL, or args[0] throws IndexOutOfRangeException.
            var arguments = new[] { args[0], run.Folder }.Concat(args.Skip(1)).ToArray();
            // Console.Error is process-wide, so the old writer is kept and put back in finally,
            // even when Program.Extract throws.
            var error = Console.Error;
            Console.SetError(run.Log);
            try
            {
                Program.Extract(Container.GetExportedValue<ISdkAuthenticator>(), processor, arguments, run.Server);
            }
            finally
            {
                Console.SetError(error);
            }

            return run;
        }

        public static string TempFile(string name, byte[] content)
        {
            // The GUID in N form, 32 hex digits, goes in front of the name so that files from
            // different calls do not clash.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name);
            File.WriteAllBytes(path, content);
            return path;
        }
    }

    class Run
    {
        /// <summary>
        /// Each Run gets its own folder under the temp path; both its ServerProcessor and
        /// Program.Extract receive it.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly StringWriter Output = new StringWriter();
        public readonly StringWriter Log = new StringWriter();
        public readonly ServerProcessor Server;

        public Run()
        {
            Server = new ServerProcessor(Folder, Output);
        }

        /// <summary>
        /// The list is rebuilt on each read by keeping only the events among the entities, so files
        /// are left out.
        /// </summary>
        public List<EventDto> Pages => Server.Entities.OfType<EventDto>().ToList();

        public EventDto Page(string url)
        {
            // Throws unless exactly one page has this URL as its Subject.
            return Pages.Single(page => page.Subject == url);
        }
    }

    /// <summary>
    /// A web site on this machine: each path answers its body, with a content type by its
    /// extension, unless Intercept answers it first.
    /// </summary>
    sealed class Site : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, string> _pages = new Dictionary<string, string>();

        public Site(params string[] pathsAndBodies)
        {
            // Port 0 makes the system choose a free port, and the TcpListener is stopped at once
            // so that HttpListener can bind that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Port = ((IPEndPoint)port.LocalEndpoint).Port;
            port.Stop();
            // Arguments come as path and body pairs, and an odd count makes the read at i + 1
            // throw. The empty path "" becomes "/", the root.
            for (var i = 0; i < pathsAndBodies.Length; i += 2)
            {
                _pages["/" + pathsAndBodies[i]] = pathsAndBodies[i + 1];
            }

            // Both host names are registered so that a link using localhost reaches the same site
            // as Url, which uses 127.0.0.1.
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Prefixes.Add($"http://localhost:{Port}/");
            _listener.Start();
            // The listener has already started before the loop is launched, so the constructor
            // returns at once and requests made right away are queued.
            Task.Run(Listen);
        }

        public int Port { get; }

        public string Url => $"http://127.0.0.1:{Port}/";

        /// <summary>
        /// By default Intercept never answers, so every request falls through to the stored pages.
        /// </summary>
        public Func<HttpListenerContext, bool> Intercept { get; set; } = context => false;

        /// <summary>
        /// Each request's path and cookie header.
        /// </summary>
        public List<string> Requests { get; } = new List<string>();

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// Headers must be set before this call, because it closes the response after writing the
        /// UTF-8 body; the content type comes from the request path.
        /// </summary>
        public static void Answer(HttpListenerContext context, int status, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = ContentType(context.Request.Url.AbsolutePath);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // Each request is served on its own task, so requests can overlap; this is why
                // Serve locks Requests.
                var _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            lock (Requests)
            {
                // Without a Cookie header the entry ends in a space, such as "/ ".
                Requests.Add(path + " " + context.Request.Headers["Cookie"]);
            }

            if (!Intercept(context))
            {
                // Unknown paths get 404 with the body "not found", still with a content type
                // chosen from the extension.
                Answer(context, _pages.ContainsKey(path) ? 200 : 404, _pages.ContainsKey(path) ? _pages[path] : "not found");
            }
        }

        private static string ContentType(string path)
        {
            // Path.GetExtension of "/" is empty, so the root, and any path without one of these
            // exact lowercase extensions, is served as text/html.
            switch (Path.GetExtension(path))
            {
                case ".js": return "application/javascript";
                case ".css": return "text/css";
                case ".png": return "image/png";
                case ".mp4": return "video/mp4";
                case ".txt": return "text/plain";
                default: return "text/html";
            }
        }
    }
}
