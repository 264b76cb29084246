using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DorroNor
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for dialogs, the clipboard and COM-based
        /// controls.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Tls12 must be listed explicitly because .NET Framework 4.5 does not offer TLS 1.2 by
            // default, and HTTPS hosts that require it would refuse the manifest, news and
            // download requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
            // Desktop apps allow two concurrent connections per host by default; raising it to 12
            // lets more requests to one server run at the same time.
            ServicePointManager.DefaultConnectionLimit = 12;
            Application.EnableVisualStyles();
            // This must run before any window is created, or Windows Forms throws
            // InvalidOperationException.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
        }
    }

    public sealed class LauncherConfig
    {
        public string projectName { get; set; }
        public string serverName { get; set; }
        public string launcherVersion { get; set; }
        public string patchManifestUrl { get; set; }
        public string patchNewsUrl { get; set; }
        public string statusUrl { get; set; }
        public string websiteUrl { get; set; }
        public string registerUrl { get; set; }
        public string donateUrl { get; set; }
        public string discordUrl { get; set; }
        public string telegramUrl { get; set; }
        public string supportUrl { get; set; }
        public string gameRoot { get; set; }
        public string launchFile { get; set; }
        public string backgroundImage { get; set; }
        public string logoImage { get; set; }
        public bool allowLocalFallback { get; set; }
        public string localManifestPath { get; set; }
    }

    public sealed class PatchManifest
    {
        public string project { get; set; }
        public string server { get; set; }
        public string version { get; set; }
        public string updated { get; set; }
        public string baseUrl { get; set; }
        public string launchFile { get; set; }
        public List<PatchFile> files { get; set; }
    }

    public sealed class PatchFile
    {
        public string path { get; set; }
        public string url { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
    }

    public sealed class LocalUpdateCache
    {
        public string manifestVersion { get; set; }
        public List<CachedFileState> files { get; set; }
    }

    public sealed class CachedFileState
    {
        public string path { get; set; }
        public long size { get; set; }
        /// <summary>
        /// Ticks count 100-nanosecond intervals.
        /// </summary>
        public long lastWriteUtcTicks { get; set; }
        public string sha256 { get; set; }
    }

    public sealed class NewsFeed
    {
        public List<NewsItem> items { get; set; }
    }

    public sealed class NewsItem
    {
        public string date { get; set; }
        public string title { get; set; }
        public string text { get; set; }
    }

    internal sealed class ManifestSource
    {
        public PatchManifest Manifest { get; set; }
        public string BaseUrl { get; set; }
        public bool IsLocal { get; set; }
    }

    internal sealed class DownloadPlan
    {
        public PatchFile File;
        public string Relative;
        public string Source;
        public string Target;
    }

    internal sealed class UpdateScanResult
    {
        public List<DownloadPlan> Downloads;
        public long AlreadyDone;
    }

    internal sealed class NavEntry
    {
        public NavLinkButton Button;
        public string Ru;
        public string En;
    }
}
