/*
 * Drives the setup Program end to end against a local HttpListener that serves /latest.json and
 * /package.zip. Release builds a zip and a matching answer in the shared fields, which the
 * background Serve thread reads on every request, so each test picks the release before calling
 * Program. XDG_DATA_HOME points at a per-instance temporary folder, and the tests look for the
 * home and setup backups under it. Dispose closes the listener, which ends Serve, and deletes that
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CMReportNETSetup;
using Xunit;

namespace CMReportNETSetup.Tests
{
    /// <summary>
    /// The setup's jobs against a release listener on the address of the tests' App.config. One
    /// class, so its tests share the port and XDG_DATA_HOME one after another.
    /// </summary>
    public sealed class SetupTests : IDisposable
    {
        /// <summary>
        /// Program is called without any address, so this must match the address the setup reads.
        /// </summary>
        const string Prefix = "http://127.0.0.1:18765/";
        readonly HttpListener listener = new HttpListener();
        readonly string data = Path.Combine(Path.GetTempPath(), "cmreport-setup-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Both fields start empty until Release or a test sets them.
        /// </summary>
        string answer = "";
        byte[] package = new byte[0];

        public SetupTests()
        {
            listener.Prefixes.Add(Prefix);
            listener.Start();
            // A background thread does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
            // The variable is process-wide, so the tests rely on running one after another.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }

        public void Dispose()
        {
            // Closing the listener makes the blocked GetContext throw, and Serve returns through
            // its catch.
            listener.Close();
            if (Directory.Exists(data)) Directory.Delete(data, true);
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch { return; }
                // Only these two paths have bodies; any other path gets a 404.
                byte[] body = context.Request.Url.AbsolutePath == "/latest.json" ? Encoding.UTF8.GetBytes(answer)
                    : context.Request.Url.AbsolutePath == "/package.zip" ? package : null;
                if (body == null) context.Response.StatusCode = 404;
                else context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Serves release v2.4.1 with a package holding the given files, each holding its name; a
        /// CMReportNET.exe is a copy of the setup itself, so that LaunchInstalled starts a real program.
        /// </summary>
        void Release(params string[] files)
        {
            var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                foreach (string file in files)
                    using (var stream = zip.CreateEntry(file).Open())
                    {
                        // The setup's own assembly becomes CMReportNET.exe; every other file holds
                        // just its name.
                        byte[] bytes = file == "CMReportNET.exe" ? File.ReadAllBytes(typeof(Program).Assembly.Location) : Encoding.UTF8.GetBytes(file);
                        stream.Write(bytes, 0, bytes.Length);
                    }
            package = buffer.ToArray();
            // The answer carries the exact package size. Its "v2.4.1" is expected to appear as
            // "2.4.1" in the window text and in the Versions folder name.
            answer = "{\"Version\":\"v2.4.1\",\"PackageSizeBytes\":" + package.Length + ",\"PackageUrl\":\"" + Prefix + "package.zip\"}";
        }

        string Home => Path.Combine(data, "CMReportNET");

        /// <summary>
        /// app.json is a setting expected to move into the backup, while current.json is expected
        /// to stay in the home.
        /// </summary>
        void WriteSettings()
        {
            Directory.CreateDirectory(Path.Combine(Home, "Config"));
            File.WriteAllText(Path.Combine(Home, "Config", "app.json"), "old");
            File.WriteAllText(Path.Combine(Home, "current.json"), "lease");
        }

        sealed class Recorder : IProgress<Program.InstallProgress>
        {
            public readonly List<Program.InstallProgress> Reports = new List<Program.InstallProgress>();
            /// <summary>
            /// Locked because progress may be reported from other threads.
            /// </summary>
            public void Report(Program.InstallProgress value) { lock (Reports) Reports.Add(value); }
        }

        [Fact]
        public void MainShowsTheServedReleaseAndVazgecClosesTheWindow()
        {
            Release("CMReportNET.exe");
            // Main runs a WinForms message loop until the window closes, so it gets its own STA
            // thread while the test polls.
            var main = new Thread(() => Program.Main()) { IsBackground = true };
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            Form form = null;
            string[] texts = null;
            // Polls up to 100 times, 100 ms apart, until the asynchronous lookup has filled in the
            // version label.
            for (int i = 0; i < 100 && (texts == null || !texts.Contains("Kurulacak sürüm: 2.4.1")); i++)
            {
                Thread.Sleep(100);
                form = form ?? Application.OpenForms.Cast<Form>().FirstOrDefault();
                if (form != null && form.IsHandleCreated)
                    texts = (string[])form.Invoke(new Func<string[]>(() => form.Controls.Cast<Control>().Select(c => c.Text).ToArray()));
            }
            Assert.Equal("Örnek Bilişim - CMReportNET Kurulum", form.Text);
            Assert.Contains("Kurulacak sürüm: 2.4.1", texts);
            // 13002342 / 1048576 ≈ 12.40, shown with one decimal and a comma separator.
            Assert.Equal("12,4 MB", Program.FormatBytes(13002342));
            Assert.Contains("İndirilecek paket boyutu: " + Program.FormatBytes(package.Length), texts);
            // Vazgeç closes the window, which ends the message loop, so Main returns and the join
            // succeeds.
            form.Invoke(new Action(() => form.Controls.OfType<Button>().Single(b => b.Text == "Vazgeç").PerformClick()));
            Assert.True(main.Join(10000));
        }

        [Fact]
        public async Task LookupRefusesAnAnswerWithoutPackageAddress()
        {
            // The answer has no PackageUrl, so the lookup must reject it.
            answer = "{\"Version\":\"v2.4.1\",\"PackageSizeBytes\":10}";
            await Assert.ThrowsAsync<InvalidDataException>(() => Program.GetLatestInfoAsync());
        }

        [Fact]
        public async Task InstallPutsThePackageIntoTheVersionFolderAndLaunchesIt()
        {
            WriteSettings();
            Release("CMReportNET.exe", "Reports/readme.txt");
            var progress = new Recorder();
            await Program.InstallAsync(progress);

            string version = Path.Combine(Home, "Versions", "2.4.1");
            Assert.Equal("Reports/readme.txt", File.ReadAllText(Path.Combine(version, "Reports", "readme.txt")));
            // Backups go to a sibling CMReportNET_SetupBackups folder, one subfolder per install.
            string backup = Directory.GetDirectories(Path.Combine(data, "CMReportNET_SetupBackups")).Single();
            Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "Config", "app.json")));
            // Config is emptied, but current.json stays, and the registration and settings-reset
            // markers are written.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Home, "Config")));
            Assert.Equal("lease", File.ReadAllText(Path.Combine(Home, "current.json")));
            Assert.True(File.Exists(Path.Combine(Home, "setup-registration.pending")));
            Assert.True(File.Exists(Path.Combine(Home, "setup-settings.reset")));
            Assert.Contains(progress.Reports, p => p.ShowPercent && p.Percent == 100 && p.VersionText == "Kurulacak sürüm: 2.4.1");
            Assert.Contains(progress.Reports, p => p.Message == "Yerel ayarlar yedekleniyor...");

            // Under Mono the started copy is named after the mono binary, so it is found by its command line.
            Program.LaunchInstalled();
            string exe = Path.Combine(version, "CMReportNET.exe");
            string started = null;
            // Scans /proc/<pid>/cmdline, so this needs Linux. Unreadable or vanished entries count
            // as no match.
            for (int i = 0; i < 100 && started == null; i++, Thread.Sleep(100))
                started = Directory.GetDirectories("/proc").FirstOrDefault(d => { try { return File.ReadAllText(d + "/cmdline").Contains(exe); } catch { return false; } });
            Assert.NotNull(started);
            // The launched copy is the setup itself and would keep its window open, so it is
            // killed.
            Process.GetProcessById(int.Parse(Path.GetFileName(started))).Kill();
        }

        [Fact]
        public async Task FailedInstallRestoresTheSettingsAndReachesTheCaller()
        {
            WriteSettings();
            // The package has no CMReportNET.exe, so the install must fail. The settings must come
            // back, and no registration marker may remain.
            Release("readme.txt");
            await Assert.ThrowsAsync<FileNotFoundException>(() => Program.InstallAsync(new Recorder()));
            Assert.Equal("old", File.ReadAllText(Path.Combine(Home, "Config", "app.json")));
            Assert.False(File.Exists(Path.Combine(Home, "setup-registration.pending")));
        }
    }
}
