/*
 * Holds shared settings for the offscreen Chromium browsers, such as the cache folder, load
 * timeouts and retry count. It also turns a browser's loading-state event into a task that
 * completes a few seconds after loading stops, and PageCapture and WebContentExtractorJs block on
 * that task with their own timeouts.
 */
using System.Diagnostics.CodeAnalysis;
using System;
using System.IO;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Internals;
using CefSharp.OffScreen;

namespace WebEx.DataSource.WebCrawlerSource
{
    public class CefGlobal
    {
        /// <summary>
        /// One cache folder under local application data, used both by CEF initialization and by
        /// every request context in these files.
        /// </summary>
        public static string CachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"CefSharp\Cache");

        public const int WaitTimeoutLoadMiliSeconds = 60000;
        public const int LoadPageAsyncDelayMiliSeconds = 3000;
        public const int Mb = 1024 * 1024;
        public const int NumberOfRetries = 3;

        /// <summary>
        /// Divides by 1,048,576, so 3,145,728 bytes gives 3.0.
        /// </summary>
        public static double BytesToMb(long bytes)
        {
            return bytes / (double)Mb;
        }
 
        /// <summary>
        /// Mutes wave-out audio and subscribes before calling Load, so the end of a fast load is
        /// not missed. The returned task never faults or times out by itself, so callers bound it
        /// with Wait(timeout). With a null address it waits on whatever load the browser already
        /// started.
        /// </summary>
        public Task LoadPageAsync(IWebBrowser browser, string address = null)
        {
            VolumeController.waveOutSetVolume(IntPtr.Zero, 0);
            var tcs = new TaskCompletionSource<bool>();

            EventHandler<LoadingStateChangedEventArgs> handler = null;
            handler = (sender, args) =>
            {
                //Wait for while page to finish loading not just the first frame
                if (!args.IsLoading)
                {
                    // Blocks the event callback for three seconds before completing the task. The
                    // handler then unsubscribes, so later loads on the same browser do not reach
                    // it.
                    Task.Delay(LoadPageAsyncDelayMiliSeconds).Wait();
                    browser.LoadingStateChanged -= handler;
                    tcs.TrySetResultAsync(true);
                }
            };
            
            browser.LoadingStateChanged += handler;

            if (!string.IsNullOrEmpty(address))
            {
                browser.Load(address);
            }

            return tcs.Task;
        }
    }
}
