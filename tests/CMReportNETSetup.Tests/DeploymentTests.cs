/*
 * Exercises the service update and removal rules of InstalledServiceUpdate against an in-memory
 * service manager, and SetupProfileReset against real folders under a temporary root. Each
 * instance creates its own root with a CMReportNET home under it and deletes the root in Dispose.
 * The Services fake records every control call as a "Verb name" string. Tests push their install
 * and activate callbacks into the same list, so one assertion checks the whole order of stops,
 * configures, starts and deletes. Old and new executables both sit under the home's Versions
 * folder, while paths in a sibling CMReportNET2 folder stand outside the home.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using CMReportNET.Deployment;
using Xunit;
using static CMReportNET.Deployment.InstalledServiceUpdate;

namespace CMReportNETSetup.Tests
{
    /// <summary>The service rules through an in-memory service manager, and the profile reset on disk.</summary>
    public sealed class DeploymentTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so every fact gets a fresh GUID-named root
        /// and never sees another fact's files.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "cmreport-deploy-" + Guid.NewGuid().ToString("N"));
        string Home => Path.Combine(root, "CMReportNET");
        string OldExe => Path.Combine(Home, "Versions", "1.0", "CMReportNET.exe");
        string NewExe => Path.Combine(Home, "Versions", "2.0", "CMReportNET.exe");

        public DeploymentTests() { Directory.CreateDirectory(Home); }

        public void Dispose() { Directory.Delete(root, true); }

        /// <summary>Holds image path and status per name, hands out copies as the registry does, and records calls.</summary>
        sealed class Services : IControl, IRemoval
        {
            /// <summary>
            /// Keyed by service name. Read hands out fresh Snapshot copies, so only the control
            /// methods below change what is stored here.
            /// </summary>
            public readonly Dictionary<string, Snapshot> All = new Dictionary<string, Snapshot>();
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// Runs at the start of every Read. A test can use it to alter a service between two
            /// reads, as if something else changed it during the operation.
            /// </summary>
            public Action Reading = delegate { };
            /// <summary>
            /// A service with this name keeps its status on Stop, Start or Pause, like one that
            /// will not stop. The call is still recorded, because Set adds to Calls before this
            /// check.
            /// </summary>
            public string Stuck;

            public void Add(string name, string exe, ServiceControllerStatus status, bool disabled = false)
            {
                All[name] = new Snapshot { Name = name, ImagePath = Image(exe, name), Status = status, Disabled = disabled };
            }
            public Snapshot Read(string name)
            {
                Reading();
                // An unknown name gives null, which stands for a service that is not installed.
                return All.TryGetValue(name, out Snapshot s) ? new Snapshot { Name = name, ImagePath = s.ImagePath, Status = s.Status, Disabled = s.Disabled } : null;
            }
            void Set(string call, string name, ServiceControllerStatus status)
            {
                Calls.Add(call + " " + name);
                if (name != Stuck) All[name].Status = status;
            }
            public void Stop(string name) { Set("Stop", name, ServiceControllerStatus.Stopped); }
            public void Start(string name) { Set("Start", name, ServiceControllerStatus.Running); }
            public void Pause(string name) { Set("Pause", name, ServiceControllerStatus.Paused); }
            /// <summary>
            /// Changes only the image path and leaves the status as it was.
            /// </summary>
            public void Configure(string name, string imagePath) { Calls.Add("Configure " + name); All[name].ImagePath = imagePath; }
            /// <summary>
            /// Removes the entry entirely, so later Reads of that name return null.
            /// </summary>
            public void Delete(string name) { Calls.Add("Delete " + name); All.Remove(name); }
        }

        /// <summary>
        /// Produces the quoted executable followed by the service's own switch, e.g.
        /// "\"…/1.0/CMReportNET.exe\" --mobile-service". Any name other than MobileName gets
        /// --notification-service.
        /// </summary>
        static string Image(string exe, string name) => "\"" + exe + "\" " + (name == MobileName ? "--mobile-service" : "--notification-service");

        /// <summary>
        /// Creates an empty file at NewExe, so the new version's executable exists once the install
        /// callback has run.
        /// </summary>
        void Install()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(NewExe));
            File.WriteAllText(NewExe, "");
        }

        [Fact]
        public void ApplyStopsRepointsAndRestartsTheOwnedServices()
        {
            var services = new Services();
            services.Add(MobileName, OldExe, ServiceControllerStatus.Stopped);
            services.Add(NotificationName, OldExe, ServiceControllerStatus.Running);
            // Both callbacks append to Calls, so their position among the service calls shows
            // where Apply runs install and activate.
            Apply(services, Home, NewExe, true, () => { services.Calls.Add("install"); Install(); }, () => services.Calls.Add("activate"));
            // Both services are stopped before install. Then each one is reconfigured and started
            // in turn, and activate comes last. Mobile is started with the flag true even though
            // it was stopped beforehand.
            Assert.Equal(new[] { "Stop " + MobileName, "Stop " + NotificationName, "install", "Configure " + MobileName, "Start " + MobileName,
                "Configure " + NotificationName, "Start " + NotificationName, "activate" }, services.Calls);
            Assert.Equal(Image(NewExe, NotificationName), services.All[NotificationName].ImagePath);
        }

        [Fact]
        public void ApplyStartsMobileBySettingNotificationByActivityAndNeverADisabledService()
        {
            var services = new Services();
            services.Add(MobileName, OldExe, ServiceControllerStatus.Running);
            services.Add(NotificationName, OldExe, ServiceControllerStatus.Stopped, disabled: true);
            // With the flag false, the running mobile service is not started again, so its start
            // follows the flag rather than its earlier state. The disabled notification service
            // gets no Start either.
            Apply(services, Home, NewExe, false, Install, delegate { });
            Assert.DoesNotContain(services.Calls, c => c.StartsWith("Start"));
            // Calls builds up across both runs. Only mobile has a Start, so the disabled service
            // stays untouched even with startInstalled true.
            Apply(services, Home, NewExe, false, Install, delegate { }, startInstalled: true);
            Assert.Equal(new[] { "Start " + MobileName }, services.Calls.Where(c => c.StartsWith("Start")));
        }

        [Fact]
        public void FailedApplyRollsBackAndReportsAFailedRollbackTogether()
        {
            var services = new Services();
            services.Add(MobileName, OldExe, ServiceControllerStatus.Running);
            services.Add(NotificationName, OldExe, ServiceControllerStatus.Paused);
            // Kept as a single instance so the assertion can check that this very object is
            // rethrown, not a wrapper.
            var primary = new IOException("copy failed");
            bool restored = false;
            // Install fails, so activate must not run; its plain Exception would make the
            // IOException assertion fail.
            var thrown = Assert.Throws<IOException>(() => Apply(services, Home, NewExe, true, () => throw primary, () => throw new Exception("activated"),
                restoreFiles: () => restored = true));
            Assert.Same(primary, thrown);
            Assert.True(restored);
            // Rollback brings back the old image and each earlier status: running mobile runs
            // again and paused notification is paused again.
            Assert.Equal(Image(OldExe, MobileName), services.All[MobileName].ImagePath);
            Assert.Equal(ServiceControllerStatus.Running, services.All[MobileName].Status);
            Assert.Equal(ServiceControllerStatus.Paused, services.All[NotificationName].Status);

            // When restoring files also throws, both failures are expected together, the original
            // one first.
            var failed = Assert.Throws<AggregateException>(() => Apply(services, Home, NewExe, true, () => throw primary, delegate { },
                restoreFiles: () => throw new IOException("restore failed")));
            Assert.Equal(new[] { "copy failed", "restore failed" }, failed.InnerExceptions.Select(e => e.Message));
        }

        [Fact]
        public void ApplyRefusesATargetOutsideTheHomeBeforeStopping()
        {
            var services = new Services();
            services.Add(MobileName, OldExe, ServiceControllerStatus.Running);
            // The target lies in the sibling CMReportNET2 folder. It must be refused before any
            // service call, so Calls stays empty.
            Assert.Throws<InvalidOperationException>(() => Apply(services, Home, Path.Combine(root, "CMReportNET2", "CMReportNET.exe"), true, Install, delegate { }));
            Assert.Empty(services.Calls);
        }

        [Fact]
        public void RemoveOwnedDeletesOnlyOwnedServices()
        {
            var services = new Services();
            services.Add(MobileName, OldExe, ServiceControllerStatus.Running);
            // Notification points outside the home, so only mobile may be stopped and deleted, and
            // the foreign service gets no call at all.
            services.Add(NotificationName, Path.Combine(root, "CMReportNET2", "CMReportNET.exe"), ServiceControllerStatus.Running);
            // The fake serves as both the control and the removal interface.
            RemoveOwned(services, services, Home);
            Assert.Equal(new[] { "Stop " + MobileName, "Delete " + MobileName }, services.Calls);
        }

        [Fact]
        public void RemoveOwnedRefusesAChangedOrStillRunningService()
        {
            var services = new Services();
            services.Add(MobileName, OldExe, ServiceControllerStatus.Running);
            int reads = 0;
            // On the third Read, mobile's image is repointed to NewExe. RemoveOwned is expected to
            // notice the change and refuse before making any call.
            services.Reading = () => { if (++reads == 3) services.All[MobileName].ImagePath = Image(NewExe, MobileName); };
            Assert.Throws<InvalidOperationException>(() => RemoveOwned(services, services, Home));
            Assert.Empty(services.Calls);

            services.Reading = delegate { };
            // Mobile keeps running after Stop, so removal must throw after the single Stop and
            // never Delete.
            services.Stuck = MobileName;
            Assert.Throws<InvalidOperationException>(() => RemoveOwned(services, services, Home));
            Assert.Equal(new[] { "Stop " + MobileName }, services.Calls);
        }

        [Fact]
        public void OnlyAQuotedExecutableUnderTheHomeWithItsOwnSwitchIsOwned()
        {
            Snapshot Mobile(string image) => new Snapshot { Name = MobileName, ImagePath = image };
            // Owned: a quoted executable under the home, followed by the mobile switch.
            Assert.True(Owns(Home, Mobile(Image(OldExe, MobileName))));
            // Not owned: the executable sits outside the home.
            Assert.False(Owns(Home, Mobile(Image(Path.Combine(root, "CMReportNET2", "CMReportNET.exe"), MobileName))));
            // Not owned: the executable path is not quoted.
            Assert.False(Owns(Home, Mobile(OldExe + " --mobile-service")));
            // Not owned: an extra argument follows the switch.
            Assert.False(Owns(Home, Mobile(Image(OldExe, MobileName) + " --debug")));
            // Not owned: the mobile service carries the notification switch.
            Assert.False(Owns(Home, Mobile(Image(OldExe, NotificationName))));
            // Windows argument quoting: the backslash before a quote is doubled and the quote
            // escaped, so a\"b becomes "a\\\"b". A trailing backslash is doubled before the
            // closing quote, so C:\dir\ becomes "C:\dir\\".
            Assert.Equal("\"a\\\\\\\"b\"", QuoteArgument("a\\\"b"));
            Assert.Equal("\"C:\\dir\\\\\"", QuoteArgument("C:\\dir\\"));
        }

        /// <summary>
        /// Maps each entry's path relative to the folder, such as "/Config", to its file text, or
        /// to "folder" for a directory. Comparing two results compares both structure and contents.
        /// </summary>
        static Dictionary<string, string> Tree(string folder) => Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories)
            .ToDictionary(p => p.Substring(folder.Length), p => File.Exists(p) ? File.ReadAllText(p) : "folder");

        void Write(string relative, string text = "old")
        {
            string path = Path.Combine(Home, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Fact]
        public void ResetMovesTheSettingsAsideAndRestoreBringsThemBack()
        {
            foreach (string file in new[] { "Config/app.json", "Identity/audit.dpapi", "Identity/required.dpapi", "Identity/session.dpapi",
                "Layouts/grid.xml", "settings.json", "current.json", "Versions/1.0/CMReportNET.exe", "notes.txt", SetupProfileReset.FirstEntryMarker })
                Write(file);
            // Snapshot of the home before the reset, to compare against after Restore.
            var before = Tree(Home);
            var reset = new SetupProfileReset(Home);
            reset.Reset();

            // The backup holds Config, Identity, Layouts, settings.json and the first-entry
            // marker, plus OKU.txt, which the test never wrote.
            Assert.Equal(new[] { "/Config", "/Identity", "/Layouts", "/OKU.txt", "/settings.json", "/" + SetupProfileReset.FirstEntryMarker }.OrderBy(n => n),
                Directory.GetFileSystemEntries(reset.BackupPath).Select(p => p.Substring(reset.BackupPath.Length)).OrderBy(n => n));
            // The home keeps an empty Config, Identity without session.dpapi, Versions,
            // current.json and notes.txt. It also gains the settings-reset marker and
            // .legacy-license-migration.completed; Layouts and settings.json are gone.
            Assert.Equal(new[] { "/Config", "/Identity", "/Identity/audit.dpapi", "/Identity/required.dpapi", "/Versions", "/Versions/1.0",
                "/Versions/1.0/CMReportNET.exe", "/current.json", "/notes.txt", "/.legacy-license-migration.completed",
                "/" + SetupProfileReset.FirstEntryMarker, "/" + SetupProfileReset.SettingsResetMarker }.OrderBy(n => n), Tree(Home).Keys.OrderBy(n => n));
            // The first-entry marker is rewritten with CRLF content on every platform.
            Assert.Equal("registration-first\r\n", File.ReadAllText(Path.Combine(Home, SetupProfileReset.FirstEntryMarker)));

            reset.Restore();
            // Restore must give back the exact earlier tree and contents, so the added files go
            // away and the marker reads "old" again.
            Assert.Equal(before.OrderBy(e => e.Key), Tree(Home).OrderBy(e => e.Key));
        }

        [Fact]
        public void ResetRefusesALinkInsideTheHomeAndAHomeOfAnotherName()
        {
            Write("settings.json");
            Write("Config/app.json");
            // A symbolic link inside Config points at the root, which contains the home itself.
            // The ln tool makes this test need a Unix host.
            Process.Start("ln", "-s " + root + " " + Path.Combine(Home, "Config", "link")).WaitForExit();
            // The refusal must come before anything moves, so settings.json is still in place.
            Assert.Throws<IOException>(() => new SetupProfileReset(Home).Reset());
            Assert.True(File.Exists(Path.Combine(Home, "settings.json")));
            // The constructor itself rejects a home whose folder is not named CMReportNET.
            Assert.Throws<InvalidOperationException>(() => new SetupProfileReset(Path.Combine(root, "Other")));
        }
    }
}
