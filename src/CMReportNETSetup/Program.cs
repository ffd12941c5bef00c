/*
 * A setup window reads a release description from the configured address, downloads the package it
 * names, and installs it under the user's local application data folder before starting the
 * installed program. SetupForm shows the version and package size once it is displayed. Its
 * install button runs Program.InstallAsync with a progress callback that updates the labels and
 * bar. InstallAsync streams the package to a temporary file, then off the UI thread closes running
 * copies, backs up the profile through SetupProfileReset and hands extraction to
 * InstalledServiceUpdate.Apply. LaunchInstalled uses installedExe, which is set by a callback
 * passed to Apply, so it has to follow a successful InstallAsync.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CMReportNET.Deployment;

namespace CMReportNETSetup
{
    /// <summary>
    /// The single window of the setup. It holds no install state of its own and only turns
    /// Program's results and progress reports into label, bar and button changes.
    /// </summary>
    public sealed class SetupForm : Form
    {
        readonly Label versionLabel = new Label();
        readonly Label detailLabel = new Label();
        readonly Label percentLabel = new Label();
        readonly ProgressBar progressBar = new ProgressBar();
        readonly Button installButton = new Button();
        readonly Button closeButton = new Button();
        readonly Panel header = new Panel();
        readonly PictureBox logo = new PictureBox();

        public SetupForm()
        {
            Text = "Örnek Bilişim - CMReportNET Kurulum";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = true;
            ClientSize = new Size(680, 420);
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.White;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            header.Dock = DockStyle.Top;
            header.Height = 112;
            header.BackColor = Color.FromArgb(246, 248, 251);
            Controls.Add(header);

            logo.Location = new Point(30, 25);
            logo.Size = new Size(62, 62);
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            // If the icon cannot be turned into a bitmap, the error is swallowed and the logo
            // stays empty instead of stopping the form from opening.
            try { logo.Image = Icon.ExtractAssociatedIcon(Application.ExecutablePath)?.ToBitmap(); } catch { }
            header.Controls.Add(logo);

            Label title = new Label { AutoSize = true, Location = new Point(112, 25), Text = "CMReportNET", Font = new Font("Segoe UI", 22F, FontStyle.Bold), ForeColor = Color.FromArgb(35, 46, 62) };
            header.Controls.Add(title);
            Label subtitle = new Label { AutoSize = true, Location = new Point(115, 66), Text = "Örnek Bilişim • Hızlı ve güvenli kurulum", Font = new Font("Segoe UI", 10.5F), ForeColor = Color.FromArgb(92, 103, 118) };
            header.Controls.Add(subtitle);

            Label heading = new Label { AutoSize = true, Location = new Point(34, 142), Text = "CMReportNET bilgisayarınıza kurulacak", Font = new Font("Segoe UI", 14F, FontStyle.Bold), ForeColor = Color.FromArgb(35, 46, 62) };
            Controls.Add(heading);

            versionLabel.AutoSize = true;
            versionLabel.Location = new Point(35, 184);
            versionLabel.Text = "En güncel sürüm kontrol edilecek.";
            versionLabel.ForeColor = Color.FromArgb(74, 84, 99);
            Controls.Add(versionLabel);

            detailLabel.Location = new Point(35, 225);
            detailLabel.Size = new Size(610, 42);
            detailLabel.Text = "Kuruluma başlamak için aşağıdaki butona tıklayın.";
            detailLabel.ForeColor = Color.FromArgb(74, 84, 99);
            Controls.Add(detailLabel);

            progressBar.Location = new Point(35, 282);
            progressBar.Size = new Size(610, 18);
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Value = 0;
            Controls.Add(progressBar);

            percentLabel.Location = new Point(35, 306);
            percentLabel.Size = new Size(610, 24);
            percentLabel.TextAlign = ContentAlignment.MiddleRight;
            percentLabel.Text = "";
            percentLabel.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            percentLabel.ForeColor = Color.FromArgb(74, 84, 99);
            Controls.Add(percentLabel);

            Panel divider = new Panel { Location = new Point(0, 346), Size = new Size(680, 1), BackColor = Color.FromArgb(224, 228, 234) };
            Controls.Add(divider);

            installButton.Text = "CMReportNET'i Kur";
            installButton.Size = new Size(160, 42);
            installButton.Location = new Point(485, 365);
            installButton.FlatStyle = FlatStyle.Flat;
            installButton.FlatAppearance.BorderSize = 0;
            installButton.BackColor = Color.FromArgb(42, 105, 170);
            installButton.ForeColor = Color.White;
            installButton.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            installButton.Cursor = Cursors.Hand;
            Controls.Add(installButton);

            closeButton.Text = "Vazgeç";
            closeButton.Size = new Size(100, 42);
            closeButton.Location = new Point(375, 365);
            closeButton.FlatStyle = FlatStyle.Flat;
            closeButton.BackColor = Color.White;
            closeButton.ForeColor = Color.FromArgb(74, 84, 99);
            closeButton.FlatAppearance.BorderColor = Color.FromArgb(205, 211, 219);
            closeButton.Cursor = Cursors.Hand;
            Controls.Add(closeButton);

            installButton.Click += InstallButton_Click;
            closeButton.Click += delegate { Close(); };
            // Shown is raised once the window is visible, so the release query runs after the form
            // is on screen. LoadLatestInfoAsync catches its own errors, so nothing escapes this
            // async delegate.
            Shown += async delegate { await LoadLatestInfoAsync(); };
        }

        private async Task LoadLatestInfoAsync()
        {
            try
            {
                detailLabel.Text = "En güncel CMReportNET sürümü sorgulanıyor...";
                Program.LatestInfo info = await Program.GetLatestInfoAsync();
                // TrimStart removes every leading 'v', so "v2.3.1" is shown as "2.3.1".
                versionLabel.Text = "Kurulacak sürüm: " + info.Version.TrimStart('v');
                // A size of zero means the release description gave no size, so a generic ready
                // message replaces the size line.
                detailLabel.Text = info.PackageSizeBytes > 0
                    ? "İndirilecek paket boyutu: " + Program.FormatBytes(info.PackageSizeBytes)
                    : "Kurulum paketi hazır.";
            }
            catch
            {
                // A failed query changes only the texts. InstallAsync asks for the release
                // information again, so installing still works.
                versionLabel.Text = "Sürüm bilgisi kurulum başladığında tekrar kontrol edilecek.";
                detailLabel.Text = "İnternet bağlantınızı kontrol edip kuruluma başlayabilirsiniz.";
            }
        }

        /// <summary>
        /// As an async void handler, it must catch everything itself. Any exception from
        /// InstallAsync or LaunchInstalled ends up in the catch below.
        /// </summary>
        private async void InstallButton_Click(object sender, EventArgs e)
        {
            // Both buttons stay disabled while installing, so a second install cannot start and
            // the window cannot be closed partway through.
            installButton.Enabled = false;
            closeButton.Enabled = false;
            progressBar.Value = 0;
            percentLabel.Text = "";
            try
            {
                // Progress is created on the UI thread, so reports from the worker thread in
                // InstallAsync are posted back to it and may touch the controls.
                await Program.InstallAsync(new Progress<Program.InstallProgress>(UpdateProgress));
                progressBar.Value = 100;
                percentLabel.Text = "%100";
                detailLabel.Text = "CMReportNET başarıyla kuruldu. Uygulama açılıyor...";
                versionLabel.Text = "Kurulum tamamlandı";
                // This short pause leaves the finished state visible before the window closes.
                await Task.Delay(650);
                Program.LaunchInstalled();
                Close();
            }
            catch (Exception ex)
            {
                // The buttons are enabled again so the user can retry or leave. The profile has
                // already been restored inside InstallAsync at this point.
                installButton.Enabled = true;
                closeButton.Enabled = true;
                detailLabel.Text = "Kurulum tamamlanamadı.";
                MessageBox.Show(ex.Message, "CMReportNET Kurulum", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void UpdateProgress(Program.InstallProgress p)
        {
            versionLabel.Text = p.VersionText;
            detailLabel.Text = p.Message;
            // The percentage is clamped because it can pass 100 when more bytes arrive than the
            // expected total. For example, 150 of an expected 100 gives 150, which is shown as
            // 100.
            int value = Math.Max(0, Math.Min(100, p.Percent));
            progressBar.Value = value;
            // The percent sign goes before the number, as in Turkish, for example "%42  •  5,2 MB
            // / 12,4 MB". Without a percentage, only the size is shown.
            percentLabel.Text = p.ShowPercent ? string.Format("%{0}  •  {1}", value, p.SizeText) : p.SizeText;
        }
    }

    public static class Program
    {
        // The executable recorded by the install's activate step; LaunchInstalled starts it.
        static string installedExe;

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }

        /// <summary>
        /// JavaScriptSerializer fills these public fields from the JSON keys of the release
        /// description.
        /// </summary>
        public sealed class LatestInfo
        {
            public string Version = "";
            public long PackageSizeBytes;
            public string PackageUrl = "";
        }

        public sealed class InstallProgress
        {
            public string VersionText = "";
            public string Message = "";
            public int Percent;
            public string SizeText = "";
            public bool ShowPercent;
        }

        /// <summary>
        /// Reads the newest release from the ReleaseUrl setting. A failed request or an answer
        /// without version or package address throws; the form falls back to its own texts.
        /// </summary>
        public static async Task<LatestInfo> GetLatestInfoAsync()
        {
            using (var client = new HttpClient())
            {
                string json = await client.GetStringAsync(ConfigurationManager.AppSettings["ReleaseUrl"]);
                LatestInfo info = new JavaScriptSerializer().Deserialize<LatestInfo>(json);
                if (info == null || string.IsNullOrEmpty(info.Version) || string.IsNullOrEmpty(info.PackageUrl))
                    throw new InvalidDataException("Sürüm bilgisi okunamadı.");
                return info;
            }
        }

        /// <summary>Readable size in Turkish notation, e.g. 13002342 becomes "12,4 MB".</summary>
        public static string FormatBytes(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            double value = bytes;
            int unit = 0;
            // Each step divides by 1024 and stops at GB. For example, 13002342 becomes 12697.6 KB
            // and then 12.4 MB.
            while (value >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
            // Values below 1024 keep no decimals, so 512 gives "512 B". Negative values also stay
            // in B.
            return value.ToString(unit == 0 ? "0" : "0.0", CultureInfo.GetCultureInfo("tr-TR")) + " " + units[unit];
        }

        /// <summary>
        /// The process runs in a fixed order: download the package, close running copies, back up
        /// the profile, then extract and activate. On an error after the backup, the profile is put
        /// back, and the temporary package is always deleted.
        /// </summary>
        public static async Task InstallAsync(IProgress<InstallProgress> progress)
        {
            LatestInfo info = await GetLatestInfoAsync();
            string version = info.Version.TrimStart('v');
            string versionText = "Kurulacak sürüm: " + version;
            // GetTempFileName creates an empty file. File.Create below overwrites it with the
            // download.
            string package = Path.GetTempFileName();
            try
            {
                long total;
                // ResponseHeadersRead returns once the headers arrive, so the body is read in
                // pieces and progress can be reported while it downloads.
                using (var client = new HttpClient())
                using (var response = await client.GetAsync(info.PackageUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    // The total comes from Content-Length, or from the release description if that
                    // header is absent. If both are missing or zero, the percentage stays at 0.
                    total = response.Content.Headers.ContentLength ?? info.PackageSizeBytes;
                    using (var source = await response.Content.ReadAsStreamAsync())
                    using (var target = File.Create(package))
                    {
                        byte[] buffer = new byte[81920];
                        long done = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await target.WriteAsync(buffer, 0, read);
                            done += read;
                            // The multiplication is done in long, so large packages do not
                            // overflow. For example, 6501171 of 13002342 bytes gives 650117100 /
                            // 13002342 = 50.
                            progress.Report(new InstallProgress { VersionText = versionText, Message = "Kurulum paketi indiriliyor...",
                                Percent = total > 0 ? (int)(done * 100 / total) : 0, SizeText = FormatBytes(done) + " / " + FormatBytes(total), ShowPercent = true });
                        }
                    }
                }
                // The steps below block on files, processes and services, so they run off the UI thread.
                await Task.Run(() =>
                {
                    // Each install step is reported as complete download progress with the
                    // percentage hidden, so only the message changes.
                    Action<string> step = message => progress.Report(new InstallProgress { VersionText = versionText, Message = message,
                        Percent = 100, SizeText = FormatBytes(total), ShowPercent = false });
                    step("CMReportNET klasörü hazırlanıyor...");
                    string home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CMReportNET");
                    Directory.CreateDirectory(home);
                    step("Açık CMReportNET pencereleri kapatılıyor...");
                    // Running copies are closed before any of their files are replaced.
                    SetupProfileReset.CloseOwnedApplications(home);
                    string versionFolder = Path.Combine(home, "Versions", version);
                    // This check is made before the backup and outside the try, so a refusal
                    // leaves the profile untouched and does not call Restore.
                    InstalledServiceUpdate.AssertCanReplace(versionFolder);
                    var reset = new SetupProfileReset(home);
                    try
                    {
                        step("Yerel ayarlar yedekleniyor...");
                        reset.Reset();
                        step("CMReportNET dosyaları kuruluyor...");
                        string exe = Path.Combine(versionFolder, "CMReportNET.exe");
                        // Apply receives the extraction and the step that records the executable
                        // as callbacks. installedExe is set only when Apply invokes that step.
                        InstalledServiceUpdate.Apply(home, exe, false, () => Extract(package, versionFolder), () => installedExe = exe);
                    }
                    catch
                    {
                        // The user's settings come back before the form shows the error.
                        reset.Restore();
                        throw;
                    }
                });
            }
            finally
            {
                // The downloaded package is removed whether the install succeeded or failed.
                File.Delete(package);
            }
        }

        /// <summary>Replaces the version folder with the package's files.</summary>
        static void Extract(string package, string versionFolder)
        {
            // ZipFile.ExtractToDirectory throws when a target file already exists, so an earlier
            // install of the same version is deleted first.
            if (Directory.Exists(versionFolder)) Directory.Delete(versionFolder, true);
            ZipFile.ExtractToDirectory(package, versionFolder);
        }

        public static void LaunchInstalled()
        {
            // The executable is started directly, with the version folder as its working
            // directory. Dispose releases the process handle without waiting for the program to
            // exit.
            Process.Start(new ProcessStartInfo(installedExe) { WorkingDirectory = Path.GetDirectoryName(installedExe), UseShellExecute = false })?.Dispose();
        }
    }
}
