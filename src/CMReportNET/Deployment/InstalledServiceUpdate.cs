/*
 * Updates and removes the two Windows services that run CMReportNET.exe from an installation home,
 * acting only on services whose registered command line points into that home. `Apply` reads both
 * services and keeps the owned ones. It stops them, runs the caller's file install, then repoints
 * each service at the new executable and restarts it. If any step fails, it rolls each service
 * back to its recorded command line and state. `RemoveOwned` stops and then deletes the owned
 * services, checking ownership again before each step. The public entry points that take no
 * `IControl` serialize on one machine-wide named mutex and drive the real services through
 * `WindowsControl`, which shells out to sc.exe.
 */
namespace CMReportNET.Deployment
{
    using System;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.ServiceProcess;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    public static class InstalledServiceUpdate
    {
        public const string MobileName = "CMReportNETMobileService";
        public const string NotificationName = "CMReportNETNotificationService";

        /// <summary>
        /// Point-in-time copy of one service's registry command line, start-disabled flag and
        /// runtime status, used both to decide ownership and as the rollback target.
        /// </summary>
        public sealed class Snapshot
        {
            public string Name = "";
            public string ImagePath = "";
            public ServiceControllerStatus Status;
            public bool Disabled;
        }

        public interface IControl
        {
            Snapshot Read(string name);
            void Stop(string name);
            void Configure(string name, string imagePath);
            void Start(string name);
            void Pause(string name);
        }

        public interface IRemoval
        {
            void Delete(string name);
        }

        /// <summary>
        /// Parses a command line of the exact form quoted-exe, whitespace, switch, and nothing
        /// else. For example `"C:\Apps\CMReportNET\v2\CMReportNET.exe" --mobile-service` yields the
        /// expanded full path. An unquoted path, extra arguments or the other service's switch
        /// returns null. Any name other than `MobileName` is matched against the notification
        /// switch.
        /// </summary>
        public static string Executable(string image, string name)
        {
            string serviceSwitch = name == MobileName ? "--mobile-service" : "--notification-service";
            var m = Regex.Match(image.Trim(), "^\"(?<exe>[^\"]+)\"\\s+" + serviceSwitch + "$", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(m.Groups["exe"].Value));
        }

        /// <summary>
        /// Trimming then re-adding one separator makes home `C:\X` or `C:\X\` require the prefix
        /// `C:\X\`, so `C:\X2\CMReportNET.exe` is rejected. The executable must also be named
        /// CMReportNET.exe.
        /// </summary>
        public static bool Owns(string home, Snapshot snapshot)
        {
            string executable = Executable(snapshot.ImagePath, snapshot.Name);
            string fullHome = Path.GetFullPath(home).TrimEnd(Path.DirectorySeparatorChar);
            return executable != null && executable.StartsWith(fullHome + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(executable).Equals("CMReportNET.exe", StringComparison.OrdinalIgnoreCase);
        }

        public static void Apply(string home, string targetExe, bool mobileEnabled, Action installFiles, Action activate,
            bool startInstalled = false, Action restoreFiles = null)
        {
            // Machine-wide named mutex, shared with `RemoveOwned`, so two updaters or an update
            // and a removal cannot drive the same services at once. An abandoned mutex is treated
            // as acquired.
            using (var guard = new Mutex(false, @"Global\CMReportNET_ServiceUpdate"))
            {
                bool locked;
                try { locked = guard.WaitOne(TimeSpan.FromSeconds(2)); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked) throw new InvalidOperationException("Başka bir CMReportNET servis güncellemesi sürüyor.");
                try
                {
                    Apply(new WindowsControl(), home, targetExe, mobileEnabled, installFiles, activate, startInstalled, restoreFiles);
                }
                finally { guard.ReleaseMutex(); }
            }
        }

        public static void Apply(IControl control, string home, string targetExe, bool mobileEnabled, Action installFiles,
            Action activate, bool startInstalled = false, Action restoreFiles = null)
        {
            targetExe = Path.GetFullPath(targetExe);
            // Builds a mobile snapshot for the target alone, so a target executable outside this
            // home, or not named CMReportNET.exe, is refused before any service is touched.
            var mobile = new Snapshot { Name = MobileName, ImagePath = Image(targetExe, MobileName) };
            if (!Owns(home, mobile))
                throw new InvalidOperationException("Servis hedefi bu CMReportNET kurulumuna ait değil.");

            // `Read` returns null for a service that is not registered, so absent or foreign
            // services are skipped and never stopped or reconfigured.
            var owned = new[] { MobileName, NotificationName }.Select(control.Read)
                .Where(s => s != null && Owns(home, s)).ToArray();
            var stopped = new List<Snapshot>();
            try
            {
                foreach (var s in owned)
                {
                    // Re-reads each service just before stopping it, so another process changing
                    // the command line in between aborts the run. The service is added to
                    // `stopped` before `Stop`, so a half-finished stop is still rolled back.
                    var current = control.Read(s.Name);
                    if (current == null || !string.Equals(current.ImagePath, s.ImagePath, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Servis yapılandırması başka bir işlem tarafından değiştirildi.");
                    stopped.Add(s);
                    control.Stop(s.Name);
                }
                installFiles();
                // `installFiles` runs only after all owned services are stopped. A missing target
                // executable afterwards goes through the same rollback as any other failure.
                if (!File.Exists(targetExe)) throw new FileNotFoundException("Yeni CMReportNET servis uygulaması bulunamadı.");
                foreach (var s in owned)
                {
                    control.Configure(s.Name, Image(targetExe, s.Name));
                    // The mobile service follows `mobileEnabled`, the notification service resumes
                    // only if it was active before, and `startInstalled` forces both. A service
                    // disabled in the registry is repointed but never started.
                    if (startInstalled || (s.Name == MobileName ? mobileEnabled : WasActive(s)))
                    {
                        if (!s.Disabled) control.Start(s.Name);
                    }
                }
                activate();
            }
            catch (Exception primary)
            {
                var failures = new List<Exception> { primary };
                // Rollback first stops every service that was touched, so `restoreFiles` can
                // replace files that a newly started service would otherwise hold open.
                foreach (var s in stopped)
                {
                    try { control.Stop(s.Name); } catch (Exception e) { failures.Add(e); }
                }
                if (restoreFiles != null)
                {
                    try { restoreFiles(); } catch (Exception e) { failures.Add(e); }
                }
                // Reverse order undoes the stops. Each service is stopped again, set back to its
                // old command line, restarted if it was active, and re-paused if it was paused.
                // One service failing does not stop the others from being restored.
                foreach (var s in stopped.AsEnumerable().Reverse())
                {
                    try
                    {
                        control.Stop(s.Name);
                        control.Configure(s.Name, s.ImagePath);
                        if (WasActive(s))
                        {
                            control.Start(s.Name);
                            if (s.Status == ServiceControllerStatus.Paused) control.Pause(s.Name);
                        }
                    }
                    catch (Exception e)
                    {
                        failures.Add(e);
                    }
                }
                // With only the original exception, `throw;` rethrows it with its stack trace. Any
                // rollback error is bundled with it in an AggregateException instead.
                if (failures.Count > 1)
                    throw new AggregateException("Güncelleme tamamlanmadı; eski servis durumu da tamamen geri yüklenemedi. Windows servislerini kontrol edin.", failures);
                throw;
            }
        }

        /// <summary>Repairs an incomplete app update only if verified services still reference this home.</summary>
        public static void EnsureCurrent(string home, string targetExe, bool mobileEnabled)
        {
            var control = new WindowsControl();
            var owned = new[] { MobileName, NotificationName }.Select(control.Read)
                .Where(s => s != null && Owns(home, s)).ToArray();
            // Runs a full locked `Apply` with no-op install and activate steps only when some
            // owned service still points at an executable other than `targetExe`. When no service
            // is owned, nothing happens.
            if (owned.Any(s => !string.Equals(Executable(s.ImagePath, s.Name), Path.GetFullPath(targetExe), StringComparison.OrdinalIgnoreCase)))
                Apply(home, targetExe, mobileEnabled, () => { }, () => { });
        }

        /// <summary>
        /// Refuses when either service is registered to an executable anywhere under
        /// `targetDirectory` and is in any state but Stopped. Unlike `Owns`, the executable's file
        /// name is not checked here.
        /// </summary>
        public static void AssertCanReplace(string targetDirectory)
        {
            var control = new WindowsControl();
            string normalized = Path.GetFullPath(targetDirectory).TrimEnd(Path.DirectorySeparatorChar);
            foreach (string name in new[] { MobileName, NotificationName })
            {
                var snapshot = control.Read(name);
                string executable = snapshot == null ? null : Executable(snapshot.ImagePath, name);
                if (executable != null && executable.StartsWith(normalized + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    && snapshot.Status != ServiceControllerStatus.Stopped)
                    throw new InvalidOperationException("Bu sürüm klasörü kurulu bir servis tarafından kullanılıyor; üzerine kurulum yapılmadı.");
            }
        }

        public static void RemoveOwned(string home)
        {
            // Same mutex name as `Apply`, so removal and update exclude each other.
            using (var guard = new Mutex(false, @"Global\CMReportNET_ServiceUpdate"))
            {
                bool locked;
                try { locked = guard.WaitOne(TimeSpan.FromSeconds(2)); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked) throw new InvalidOperationException("Başka bir CMReportNET servis işlemi sürüyor.");
                try
                {
                    var control = new WindowsControl();
                    RemoveOwned(control, control, home);
                }
                finally { guard.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Runs in two passes: first every owned service is verified unchanged and stopped, then
        /// each is verified again and deleted. No service is deleted until all have been stopped.
        /// Command lines are compared exactly, case included.
        /// </summary>
        public static void RemoveOwned(IControl control, IRemoval removal, string home)
        {
            var owned = new[] { MobileName, NotificationName }.Select(control.Read)
                .Where(s => s != null && Owns(home, s)).ToArray();
            foreach (var s in owned)
            {
                var current = control.Read(s.Name);
                if (current == null || !Owns(home, current) || current.ImagePath != s.ImagePath)
                    throw new InvalidOperationException("Servis sahipliği değişti; kaldırma durduruldu.");
                control.Stop(s.Name);
            }
            foreach (var s in owned)
            {
                var current = control.Read(s.Name);
                // A service that vanished after the first pass is already gone and is skipped. One
                // that is still present but changed or not stopped aborts the run before its
                // deletion.
                if (current == null) continue;
                if (!Owns(home, current) || current.ImagePath != s.ImagePath
                    || current.Status != ServiceControllerStatus.Stopped)
                    throw new InvalidOperationException("Servis durdurulamadı veya sahipliği değişti; dosyalar silinmedi.");
                removal.Delete(s.Name);
            }
        }

        /// <summary>
        /// Paused and the pending states count as active, so rollback and `Apply` bring such
        /// services back up rather than leaving them stopped.
        /// </summary>
        private static bool WasActive(Snapshot s) => s.Status == ServiceControllerStatus.Running
            || s.Status == ServiceControllerStatus.StartPending || s.Status == ServiceControllerStatus.Paused
            || s.Status == ServiceControllerStatus.PausePending || s.Status == ServiceControllerStatus.ContinuePending;
        private static string Image(string exe, string name) => $"\"{exe}\" " + (name == MobileName ? "--mobile-service" : "--notification-service");

        /// <summary>
        /// Follows the Windows argument-quoting rules: backslashes are doubled only before a quote
        /// or the closing quote. For example `a\"b` becomes `"a\\\"b"` (one slash doubled plus one
        /// escape for the quote), and `C:\dir\` becomes `"C:\dir\\"`.
        /// </summary>
        public static string QuoteArgument(string value)
        {
            var b = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') { slashes++; continue; }
                b.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            return b.Append('\\', slashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// Real implementation backed by the registry and ServiceController. Every mutating call
        /// goes through sc.exe with elevation and waits up to 45 seconds for the target state.
        /// </summary>
        private sealed class WindowsControl : IControl, IRemoval
        {
            public Snapshot Read(string name)
            {
                // A missing Services registry key means the service is not installed, and this is
                // the only source of a null snapshot.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{name}"))
                {
                    if (key == null) return null;
                    using (var controller = new ServiceController(name))
                    {
                        controller.Refresh();
                        // Registry Start value 4 is the Windows disabled start type. A missing
                        // value defaults to 3 (manual), so it reads as not disabled.
                        return new Snapshot { Name = name, ImagePath = Convert.ToString(key.GetValue("ImagePath")) ?? "",
                            Status = controller.Status, Disabled = Convert.ToInt32(key.GetValue("Start", 3)) == 4 };
                    }
                }
            }
            public void Stop(string name)
            {
                using (var controller = new ServiceController(name))
                {
                    controller.Refresh();
                    if (controller.Status == ServiceControllerStatus.Stopped) return;
                    // A starting service is first allowed to reach Running before it is stopped.
                    // If it is already StopPending, no second stop command is sent and the method
                    // only waits.
                    if (controller.Status == ServiceControllerStatus.StartPending)
                        controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(45));
                    controller.Refresh();
                    if (controller.Status != ServiceControllerStatus.StopPending) RunSc("stop", name);
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(45));
                }
            }
            public void Configure(string name, string imagePath)
            {
                RunSc("config", name, "binPath=", imagePath);
                // Reads the registry back to confirm that sc.exe actually stored the new command
                // line, comparing case-insensitively.
                if (!string.Equals(Read(name)?.ImagePath, imagePath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Windows servisinin yeni uygulama yolu doğrulanamadı.");
            }
            public void Start(string name)
            {
                RunSc("start", name);
                using (var controller = new ServiceController(name))
                    controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(45));
            }
            public void Pause(string name)
            {
                RunSc("pause", name);
                using (var controller = new ServiceController(name))
                    controller.WaitForStatus(ServiceControllerStatus.Paused, TimeSpan.FromSeconds(45));
            }
            public void Delete(string name)
            {
                // The service is stopped before deletion, so the registry key can disappear once
                // the service control manager lets go of the name.
                Stop(name); RunSc("delete", name);
                // SC returns before SCM releases the name. Waiting here preserves
                // files on timeout; the next uninstall/install retry will finish.
                var sw = Stopwatch.StartNew();
                // Polls every 250 ms until the service's registry key is gone.
                while (sw.Elapsed < TimeSpan.FromSeconds(45))
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{name}"))
                    {
                        if (key == null) return;
                    }
                    Thread.Sleep(250);
                }
                throw new InvalidOperationException("Windows servis kaydı henüz silinmedi. Dosyalar korunuyor.");
            }
            private static void RunSc(params string[] arguments)
            {
                // Uses the full system-directory path to sc.exe. The runas verb needs
                // UseShellExecute, and every argument is quoted by `QuoteArgument`.
                var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe")) {
                    Arguments = string.Join(" ", arguments.Select(QuoteArgument)), UseShellExecute = true,
                    Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                using (var p = Process.Start(psi) ?? throw new InvalidOperationException("Windows servis işlemi başlatılamadı."))
                {
                    p.WaitForExit();
                    // A nonzero sc.exe exit code throws, so `Apply`'s rollback or the caller sees
                    // the failure.
                    if (p.ExitCode != 0) throw new InvalidOperationException("Windows servis işlemi başarısız. Kod: " + p.ExitCode);
                }
            }
        }
    }
}
