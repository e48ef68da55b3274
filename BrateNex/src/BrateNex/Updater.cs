using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace BrateNex;

/// <summary>Where the published version lives, what it is, and how it would be installed.</summary>
public static class Updater {
        /// <summary>A version's leading part, so `1.3.0 (beta 2)` is read as 1.3.0.</summary>
        public static Version? Parse(string text) => Version.TryParse(new string(text.Trim().TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()), out var v) ? v : null;

        /// <summary>Whether an installation at `version` would be newer than this one.</summary>
        public static bool IsNewer(string version) => Parse(version) is { } now && Parse(AppInfo.Version) is { } mine && now > mine;

        /// <summary>
        /// Every download, the installer log and the result file live under this one folder, so
        /// Cleanup and Target must agree on its layout of one subfolder per version.
        /// </summary>
        private static readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HELIBOT", "Updates");
        private static readonly string result = Path.Combine(root, "result.txt");

        /// <summary>Where an installation of this version is downloaded to: under %LOCALAPPDATA%, because that file is installed by the user rather than by an administrator.</summary>
        public static string Target(ReleaseInfo release) => Path.Combine(root, release.Version, release.File.Length > 0 ? Path.GetFileName(release.File) : "HeliBot-" + release.Version + "-x64.msi");

        /// <summary>Whether the file at `path` is what the release says it is.</summary>
        public static async Task<bool> VerifyAsync(string path, string sha256, CancellationToken cancel) {
                // A large buffer with sequential, asynchronous reads keeps hashing a
                // multi-megabyte installer from stalling the caller; FileShare.Read still lets
                // another reader open it.
                await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan | FileOptions.Asynchronous);
                var hash = await SHA256.HashDataAsync(stream, cancel);
                // The release may publish its digest in either case, so the comparison ignores
                // case; an empty or malformed digest never matches a 64-digit hex string.
                return string.Equals(Convert.ToHexStringLower(hash), sha256, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The verdict left by the update of the previous start, if it failed — so the cancelled dialog is not silently ignored.</summary>
        public static string? Outcome() {
                try {
                        if (!File.Exists(result)) return null;
                        // The file holds the version and the installer's exit code separated by a
                        // space, as written by the relauncher script, e.g. "1.4.0 1602".
                        var fields = File.ReadAllText(result).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        // Deleted before interpreting it, so one failure is reported at most once
                        // even when the contents turn out unusable.
                        File.Delete(result);
                        // A version not newer than the running one means the update did install
                        // (or is stale), so its code is not worth reporting; exit code 0 falls to
                        // the default branch only when the version is still newer.
                        if (fields.Length < 2 || !int.TryParse(fields[1], out var code) || !IsNewer(fields[0])) return null;
                        return code switch {
                                1602 => "Minulá aktualizace byla zrušena.",
                                1618 => "Minulou aktualizaci zastavila jiná probíhající instalace.",
                                _ => $"Minulá aktualizace se nedokončila (kód {code}).",
                        };
                } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        }

        /// <summary>Removing the folders of older versions, which a failed installation or re-download leaves behind. Beside them only; the running program reads nothing from here.</summary>
        public static void Cleanup() {
                try {
                        // Without a readable own version nothing can be judged older, so nothing
                        // is removed.
                        if (!Directory.Exists(root) || Parse(AppInfo.Version) is not { } current) return;
                        foreach (var dir in Directory.EnumerateDirectories(root)) {
                                // Folders whose names do not parse as versions, and those of newer
                                // versions still pending, are kept.
                                if (Parse(Path.GetFileName(dir)) is { } v && v <= current) Directory.Delete(dir, true);
                        }
                } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } // A permission failure must not keep the app from starting.
        }

        /// <summary>Hands the download over to the Windows installer, which closes this program, replaces its files, and — after a short wait — starts it again. `false` when there is nothing to install into: running from a folder, or a program not found there.</summary>
        public static bool Launch(string msi, string version) {
                var msiexec = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
                // Without a recorded installation there are no folders to pass on, so the
                // installer is started interactively and the program keeps running.
                if (AppInfo.Installed is not { } own || Environment.ProcessPath is not { } exe) {
                        Process.Start(new ProcessStartInfo(msiexec, "/i \"" + msi + "\"") { UseShellExecute = false });
                        return false;
                }
                var options = arguments(msi, own);
                // The installer is not given the name of this file: `start exe` behind it starts it only once the files are in place, whatever the installation offered to leave running.
                try {
                        // The script is passed base64-encoded as UTF-16, which is what
                        // -EncodedCommand expects, so quotes and paths inside it need no
                        // command-line escaping.
                        Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script(msiexec, options, version, exe, Environment.ProcessId)))) { UseShellExecute = false, CreateNoWindow = true });
                } catch (System.ComponentModel.Win32Exception) {
                        // The wrapper alone closes this program and then fails to start the new one. Without it, the installer still runs to the end and merely leaves the old program running — which is the same as doing without installing.
                        Process.Start(new ProcessStartInfo(msiexec, options) { UseShellExecute = false });
                }
                // The caller is expected to exit now; the script waits for this process before
                // installing.
                return true;
        }

        /// <summary>What to tell the installer about the program's place on disk: the same folders as the installation records, as the user gave them. `INSTALLSCOPE` follows the packaged `WixAppFolder`, which is absent in a non-elevated session whatever `MSIINSTALLPERUSER` says — without it an `allusers` installation would be corrupted into a per-user one in their place.</summary>
        private static string arguments(string msi, AppInfo.Installation own) {
                // /qr shows progress without questions, /norestart keeps Windows from rebooting,
                // and the verbose log stays beside the downloads.
                var a = new StringBuilder($"/i \"{msi}\" /qr /norestart /l*v \"{Path.Combine(root, "install.log")}\"");
                a.Append(own.Machine ? " ALLUSERS=1 INSTALLSCOPE=machine" : " ALLUSERS=2 MSIINSTALLPERUSER=1 INSTALLSCOPE=user");
                a.Append($" INSTALLFOLDER=\"{Path.TrimEndingDirectorySeparator(own.Folder)}\"");
                if (own.Models.Length > 0) a.Append($" MODELSFOLDER=\"{Path.TrimEndingDirectorySeparator(own.Models)}\"");
                // An empty value is written explicitly so a shortcut the user declined is not
                // reinstated by the package default.
                return a.Append(own.Desktop ? " DESKTOPSHORTCUT=1" : " DESKTOPSHORTCUT=\"\"").ToString();
        }

        /// <summary>What the relauncher runs: wait for this program to have closed — its files cannot be replaced while they are loaded — install, and report the exit code for the message at the next start.</summary>
        private static string script(string msiexec, string options, string version, string exe, int process) {
                return string.Join("\n", [
                        "$ErrorActionPreference = 'SilentlyContinue'",
                        $"Wait-Process -Id {process} -Timeout 120",
                        $"$installer = Start-Process -FilePath {quote(msiexec)} -ArgumentList {quote(options)} -Wait -PassThru",
                        $"Set-Content -LiteralPath {quote(result)} -Value ({quote(version + " ")} + $installer.ExitCode)",
                        "Start-Process -FilePath " + quote(exe)
                ]);
        }

        /// <summary>
        /// PowerShell single-quoted strings take a literal quote as two, so O'Brien becomes
        /// 'O''Brien'.
        /// </summary>
        private static string quote(string text) => "'" + text.Replace("'", "''") + "'";
}
