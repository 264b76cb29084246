/*
 * Reads settings from launcher.json, builds a window of link buttons, a status line, a news list
 * and a progress bar, and, when the window is first shown, updates the game files. LoadAsync
 * fetches status and news, then a patch manifest from the web, or from a local file when fallback
 * is allowed. It hashes local files, downloads those whose size or SHA-256 differ, verifies each
 * one, writes cache.json and only then enables Play. The Play click reads the manifest source that
 * LoadAsync sets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DorroNor
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // Allows TLS 1.2, 1.1 and 1.0 for the WebClient calls and raises the per-host
            // connection limit to 12.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
            ServicePointManager.DefaultConnectionLimit = 12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
        }
    }

    public sealed class LauncherForm : Form
    {
        public Label StatusLabel = new Label { Dock = DockStyle.Top };
        public ListBox NewsList = new ListBox { Dock = DockStyle.Bottom };
        private ProgressBar Progress = new ProgressBar { Dock = DockStyle.Bottom };
        public Button PlayButton = new Button { Text = "Play", Enabled = false, Dock = DockStyle.Bottom }, LanguageButton = new Button { Text = "RU/EN" };
        internal List<NavEntry> NavEntries = new List<NavEntry>();
        public Task Loading;
        private static JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Field initializers run before the constructor body, so launcher.json is read relative to
        /// the current working directory, and a missing or malformed file makes the form
        /// constructor throw.
        /// </summary>
        public LauncherConfig Config = json.Deserialize<LauncherConfig>(File.ReadAllText("launcher.json"));
        private ManifestSource source;

        public LauncherForm()
        {
            // Makes gameRoot absolute, so GamePath results and the Play working directory agree.
            Config.gameRoot = Path.GetFullPath(Config.gameRoot);
            Text = $"{Config.projectName} - {Config.serverName} {Config.launcherVersion}";
            var links = new FlowLayoutPanel { Dock = DockStyle.Top };
            string[] urls = { Config.websiteUrl, Config.registerUrl, Config.donateUrl, Config.discordUrl, Config.telegramUrl, Config.supportUrl };
            // Split() with no arguments splits on whitespace, giving six names in each language,
            // index-aligned with urls. Null or empty URLs are skipped, but i keeps each name
            // paired with its URL.
            string[] ru = "Сайт Регистрация Донат Дискорд Телеграм Поддержка".Split(), en = "Site Register Donate Discord Telegram Support".Split();
            for (int i = 0; i < urls.Length; i++)
                if (urls[i]?.Length > 0)
                    NavEntries.Add(new NavEntry { Button = new NavLinkButton(urls[i]) { Text = ru[i], Parent = links }, Ru = ru[i], En = en[i] });
            // Buttons start with their Russian text, and each click swaps every button to the
            // other language.
            LanguageButton.Click += (s, e) => { foreach (var n in NavEntries) n.Button.Text = n.Button.Text == n.Ru ? n.En : n.Ru; };
            LanguageButton.Parent = links;
            // The manifest's launchFile wins over the config's; either is resolved under gameRoot.
            PlayButton.Click += (s, e) => Process.Start(new ProcessStartInfo(GamePath(source.Manifest.launchFile ?? Config.launchFile)) { WorkingDirectory = Config.gameRoot });
            Controls.AddRange(new Control[] { links, StatusLabel, NewsList, Progress, PlayButton });
            // The task is kept in Loading, and awaiting it here lets exceptions from LoadAsync
            // surface from the Shown handler.
            Shown += async (s, e) => await (Loading = LoadAsync());
        }

        public async Task LoadAsync()
        {
            var web = new WebClient { Encoding = Encoding.UTF8 };
            string status = "Offline", url = Config.patchManifestUrl, text, cachePath = GamePath("cache.json");
            // Status and news share one try block: if the status fetch fails, status stays
            // "Offline" and news is not requested. Only WebException is swallowed.
            try
            {
                status = (await web.DownloadStringTaskAsync(Config.statusUrl)).Trim();
                foreach (var item in json.Deserialize<NewsFeed>(await web.DownloadStringTaskAsync(Config.patchNewsUrl)).items)
                    NewsList.Items.Add($"{item.date}  {item.title}: {item.text}");
            }
            catch (WebException) { }
            try { text = await web.DownloadStringTaskAsync(url); }
            catch (WebException) when (Config.allowLocalFallback) { text = File.ReadAllText(url = Path.GetFullPath(Config.localManifestPath)); }
            var manifest = json.Deserialize<PatchManifest>(text);
            source = new ManifestSource { Manifest = manifest, BaseUrl = manifest.baseUrl ?? url, IsLocal = url != Config.patchManifestUrl };
            var cache = File.Exists(cachePath) ? json.Deserialize<LocalUpdateCache>(File.ReadAllText(cachePath)) : null;
            long total = manifest.files.Sum(f => f.size);
            // A file counts as current only if it exists with the exact manifest size and a
            // matching hash. The hash comes from the cache when an entry has the same path and
            // last-write ticks; otherwise the file is rehashed.
            bool UpToDate(PatchFile file)
            {
                var info = new FileInfo(GamePath(file.path));
                return info.Exists && info.Length == file.size && (cache?.files.Find(c => c.path == file.path && c.lastWriteUtcTicks == info.LastWriteTimeUtc.Ticks)?.sha256 ?? Sha256(info.FullName)) == file.sha256;
            }
            // Runs the hashing on the thread pool so the UI stays responsive. A file's own url
            // overrides the base-relative address.
            var scan = await Task.Run(() => new UpdateScanResult { Downloads = manifest.files.Where(f => !UpToDate(f)).Select(f => new DownloadPlan { File = f, Relative = f.path, Source = f.url ?? new Uri(new Uri(source.BaseUrl), f.path).ToString(), Target = GamePath(f.path) }).ToList() });
            Progress.Maximum = (int)total;
            // Progress is measured in bytes. E.g. total 1000 with 300 bytes to download starts the
            // bar at 700.
            Progress.Value = (int)(scan.AlreadyDone = total - scan.Downloads.Sum(p => p.File.size));
            foreach (var plan in scan.Downloads)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(plan.Target));
                await web.DownloadFileTaskAsync(plan.Source, plan.Target);
                // A hash mismatch throws with the manifest path, so the cache is not written and
                // Play stays disabled.
                if (Sha256(plan.Target) != plan.File.sha256) throw new InvalidDataException(plan.Relative);
                // The await resumes on the UI context, so updating the control here is allowed.
                Progress.Value += (int)plan.File.size;
            }
            // Records each file's current write time after downloading, so the next run can reuse
            // these hashes without reading the files.
            File.WriteAllText(cachePath, json.Serialize(new LocalUpdateCache { manifestVersion = manifest.version, files = manifest.files.ConvertAll(f => new CachedFileState { path = f.path, size = f.size, lastWriteUtcTicks = File.GetLastWriteTimeUtc(GamePath(f.path)).Ticks, sha256 = f.sha256 }) }));
            PlayButton.Enabled = true;
            StatusLabel.Text = $"{status} | {manifest.version}{(source.IsLocal ? " (local)" : "")}";
        }

        private string GamePath(string path) => Path.Combine(Config.gameRoot, path);

        /// <summary>
        /// Reads the whole file into memory and returns lowercase hex, which matches manifest
        /// hashes only if they are also lowercase.
        /// </summary>
        private static string Sha256(string path) => string.Concat(SHA256.Create().ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// JavaScriptSerializer fills these by matching JSON keys to property names.
    /// </summary>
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

    /// <summary>
    /// url is optional; when null, path is resolved against the manifest base.
    /// </summary>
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

    /// <summary>
    /// A cached hash is trusted only while its lastWriteUtcTicks still equal the file's.
    /// </summary>
    public sealed class CachedFileState
    {
        public string path { get; set; }
        public long size { get; set; }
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

    /// <summary>
    /// Relative is the manifest path, used as the exception message when verification fails.
    /// </summary>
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

    /// <summary>
    /// Opens its URL through the shell with the system's default handler.
    /// </summary>
    internal sealed class NavLinkButton : Button
    {
        public NavLinkButton(string url)
        {
            AutoSize = true;
            Click += (s, e) => Process.Start(url);
        }
    }
}
