/*
 * Resets a CMReportNET user profile for a fresh setup by moving recognised settings files and
 * folders into a uniquely named sibling backup folder. It then recreates an empty Config folder,
 * copies back two identity files, and writes marker files. `Reset` records what it moved and what
 * it created, and `Restore` undoes both in reverse from those lists, so `Restore` must run on the
 * same instance that did the reset. `AssertTree` refuses any path tree containing a reparse point,
 * and `CloseOwnedApplications` shuts down CMReportNET processes running from the home.
 */
namespace CMReportNET.Deployment
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Prepares a fresh installation: every local configuration entry is moved aside,
    /// a marker skips legacy import, and encrypted links to server-owned sessions are
    /// not carried over. The normal server registration/login flow then starts.
    /// </summary>
    public sealed class SetupProfileReset
    {
        public const string FirstEntryMarker = "setup-registration.pending";
        public const string SettingsResetMarker = "setup-settings.reset";

        private readonly string home;
        private readonly string backup;
        private readonly List<string> moved = new List<string>();
        private readonly List<string> created = new List<string>();

        public SetupProfileReset(string home)
        {
            // The last path segment must be exactly "CMReportNET", compared case-sensitively.
            this.home = Path.GetFullPath(home).TrimEnd(Path.DirectorySeparatorChar);
            // The app owns the canonical CMReportNET home. This guard prevents a bad
            // environment/relative path from moving unrelated user directories.
            if (Path.GetFileName(this.home) != "CMReportNET")
                throw new InvalidOperationException("Geçersiz CMReportNET kullanıcı klasörü.");
            // The backup sits beside the home, in CMReportNET_SetupBackups, named with a UTC
            // yyyyMMdd_HHmmss stamp plus a 32-hex GUID, so repeated resets in the same second
            // never collide.
            backup = Path.Combine(Path.GetDirectoryName(this.home), "CMReportNET_SetupBackups",
                DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N"));
        }

        public string BackupPath => backup;

        /// <summary>
        /// Directories count only if named in the list, case-insensitively. Files count if they are
        /// .json other than current.json, or one of the three marker names, so markers from an
        /// earlier reset are moved to the backup too.
        /// </summary>
        private static bool IsSettings(string name, bool directory)
        {
            if (directory)
                return new[] { "Config", "Identity", "Connections", "Electronic", "Ledger", "Layouts", "GridStates",
                    "ScreenFilters", "WarehouseSelections", "FormSizes", "MobileService", "Toolbox" }
                    .Contains(name, StringComparer.OrdinalIgnoreCase);
            // The server session lease and startup lock remain authoritative.
            return (name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && !name.Equals("current.json", StringComparison.OrdinalIgnoreCase))
                || name == FirstEntryMarker || name == SettingsResetMarker || name == ".legacy-license-migration.completed";
        }

        public void Reset()
        {
            // Checks the whole home for reparse points before anything moves, and checks the
            // backup parent as well, so no move follows a link.
            AssertTree(home);
            if (Directory.Exists(Path.GetDirectoryName(backup)) && (File.GetAttributes(Path.GetDirectoryName(backup)) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Yönlendirilmiş ayar yedekleme yolu kullanılmaz.");
            Directory.CreateDirectory(backup);
            foreach (string path in Directory.GetFileSystemEntries(home))
            {
                string name = Path.GetFileName(path);
                // Entries that are not settings, such as current.json, stay in place. A name is
                // recorded only after its move succeeds, so `Restore` returns only what actually
                // left.
                if (!IsSettings(name, Directory.Exists(path))) continue;
                Move(path, Path.Combine(backup, name));
                moved.Add(name);
            }
            Directory.CreateDirectory(Path.Combine(home, "Config"));
            created.Add("Config");
            // Only audit.dpapi and required.dpapi are copied back into a new Identity folder. The
            // copies leave the originals in the backup, and the other identity files stay out of
            // the profile.
            string identityBackup = Path.Combine(backup, "Identity");
            if (Directory.Exists(identityBackup))
            {
                string identity = Path.Combine(home, "Identity");
                Directory.CreateDirectory(identity);
                created.Add("Identity");
                foreach (string file in new[] { "audit.dpapi", "required.dpapi" })
                {
                    if (File.Exists(Path.Combine(identityBackup, file)))
                        File.Copy(Path.Combine(identityBackup, file), Path.Combine(identity, file));
                }
            }
            File.WriteAllText(Path.Combine(home, FirstEntryMarker), "registration-first\r\n");
            created.Add(FirstEntryMarker);
            File.WriteAllText(Path.Combine(home, SettingsResetMarker), "no-legacy-import\r\n");
            created.Add(SettingsResetMarker);
            File.WriteAllText(Path.Combine(home, ".legacy-license-migration.completed"), "setup-reset\r\n");
            created.Add(".legacy-license-migration.completed");
            File.WriteAllText(Path.Combine(backup, "OKU.txt"), "Kurulum öncesi yerel ayar yedeği. Merkezi lisans süresi değiştirilmedi. Oturum dosyalarını elle geri kopyalamayın.\r\n");
        }

        /// <summary>Reverses the fresh-machine pass if a file-copy/service step fails.</summary>
        public void Restore()
        {
            // Created entries are removed before moved ones return, so a restored Config or
            // Identity does not land on the freshly created folder of the same name. Each entry is
            // checked for reparse points before its recursive delete.
            foreach (string name in created.AsEnumerable().Reverse())
            {
                string p = Path.Combine(home, name);
                AssertTree(p);
                if (Directory.Exists(p)) Directory.Delete(p, true);
                else if (File.Exists(p)) File.Delete(p);
            }
            created.Clear();
            foreach (string name in moved.AsEnumerable().Reverse())
            {
                Move(Path.Combine(backup, name), Path.Combine(home, name));
            }
            // Both lists are cleared, so a second `Restore` call does nothing.
            moved.Clear();
        }

        private static void Move(string source, string destination)
        {
            if (Directory.Exists(source)) Directory.Move(source, destination);
            else File.Move(source, destination);
        }

        /// <summary>Never follow links while backing up or restoring local settings.</summary>
        public static void AssertTree(string path)
        {
            // A nonexistent path passes. Otherwise the path itself is checked before it is
            // enumerated, so recursion never descends through a link at any depth.
            if (!Directory.Exists(path) && !File.Exists(path)) return;
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Yönlendirilmiş kurulum/ayar yolu değiştirilmez.");
            if (Directory.Exists(path))
                foreach (string child in Directory.GetFileSystemEntries(path))
                    AssertTree(child);
        }

        /// <summary>Closes running CMReportNET processes from OUR installation only.</summary>
        public static void CloseOwnedApplications(string home)
        {
            string normalized = Path.GetFullPath(home).TrimEnd(Path.DirectorySeparatorChar);
            // Matches by process name, then keeps only processes whose main module lies under the
            // home. Processes whose module cannot be read, for lack of access or because they
            // exited, are skipped.
            foreach (var process in Process.GetProcessesByName("CMReportNET"))
            {
                using (process)
                {
                    string path;
                    try { path = process.MainModule?.FileName; }
                    catch (Win32Exception) { continue; }
                    catch (InvalidOperationException) { continue; }
                    if (path == null || !Path.GetFullPath(path).StartsWith(normalized + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (process.HasExited) continue;
                    // Asks for a normal close first and waits 3 seconds. After that it kills the
                    // process and waits up to 10 seconds more before giving up with an exception.
                    process.CloseMainWindow();
                    if (!process.WaitForExit(3000))
                    {
                        process.Kill();
                        if (!process.WaitForExit(10000))
                            throw new IOException("Açık CMReportNET kapatılamadı.");
                    }
                }
            }
        }
    }
}
