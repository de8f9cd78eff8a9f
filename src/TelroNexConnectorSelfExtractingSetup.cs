/*
 * Unpacks a zip embedded as a resource into a new UTC-timestamped folder under the machine-wide
 * application data directory, runs the launcher it contains, waits for it, and returns its exit
 * code. Earlier package folders are deleted before extraction, and again after the launcher exits,
 * when only the current folder is kept. Only folders whose names are exactly fourteen ASCII digits
 * count as packages, so other folders beside them are never touched. Any exception is shown in an
 * error dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

internal static class TelroNexConnectorSelfExtractingSetup
{
    /// <summary>
    /// Produces fourteen-character all-digit folder names; IsExtractedPackageDirectory recognises
    /// packages by that length.
    /// </summary>
    private const string PackageTimestampFormat = "yyyyMMddHHmmss";

    [STAThread]
    private static int Main()
    {
        try
        {
            var commonDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var packagesRoot = Path.Combine(commonDataRoot, "TelroNexConnector", "packages");
            Directory.CreateDirectory(packagesRoot);
            // Null exempts nothing, so every earlier package folder is removed before the new one
            // exists.
            CleanupOldPackages(packagesRoot, null);

            var installRoot = Path.Combine(packagesRoot, DateTime.UtcNow.ToString(PackageTimestampFormat));
            Directory.CreateDirectory(installRoot);

            var archivePath = Path.Combine(installRoot, "payload.zip");
            // The name must match the embedded resource exactly; a missing resource yields null,
            // checked below.
            using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("TelroNexConnectorPayload.zip"))
            {
                if (payload == null)
                {
                    throw new InvalidOperationException("Installer payload is missing.");
                }

                using (var output = File.Create(archivePath))
                {
                    payload.CopyTo(output);
                }
            }

            // The payload is written to disk first because ExtractToDirectory takes a file path,
            // then removed so only extracted files remain.
            ZipFile.ExtractToDirectory(archivePath, installRoot);
            File.Delete(archivePath);

            var launcherPath = Path.Combine(installRoot, "TelroNexConnectorSetupLauncher.exe");
            if (!File.Exists(launcherPath))
            {
                throw new FileNotFoundException("Installer launcher missing after extraction.", launcherPath);
            }

            // Shell execution lets a launcher whose manifest requests elevation raise the
            // elevation prompt.
            var startInfo = new ProcessStartInfo
            {
                FileName = launcherPath,
                WorkingDirectory = installRoot,
                UseShellExecute = true
            };

            var process = Process.Start(startInfo);
            // With shell execution, Start can return null when no new process is created; that
            // case is reported as success.
            if (process == null)
            {
                CleanupOldPackages(packagesRoot, installRoot);
                return 0;
            }

            process.WaitForExit();
            // The current folder survives, so the installed launcher files remain after setup
            // returns.
            CleanupOldPackages(packagesRoot, installRoot);
            return process.ExitCode;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "TelroNex Connector Setup",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            // Exit code 2 reports a failure in this extractor rather than in the launcher.
            return 2;
        }
    }

    private static void CleanupOldPackages(string packagesRoot, string currentInstallRoot)
    {
        if (string.IsNullOrWhiteSpace(packagesRoot) || !Directory.Exists(packagesRoot))
        {
            return;
        }

        // An empty value exempts no folder; full paths without trailing separators let the
        // comparison below match despite relative or slash-terminated input.
        var normalizedCurrentRoot = string.IsNullOrWhiteSpace(currentInstallRoot)
            ? string.Empty
            : Path.GetFullPath(currentInstallRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        foreach (var directory in Directory.GetDirectories(packagesRoot))
        {
            try
            {
                if (!IsExtractedPackageDirectory(directory))
                {
                    continue;
                }

                var normalizedDirectory = Path.GetFullPath(directory)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                if (!string.IsNullOrEmpty(normalizedCurrentRoot)
                    && string.Equals(normalizedDirectory, normalizedCurrentRoot, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A locked folder throws here and is skipped without stopping deletion of the
                // others.
                Directory.Delete(directory, true);
            }
            catch
            {
                // Cleanup is best-effort. The next successful launch will retry.
            }
        }
    }

    /// <summary>
    /// Requiring ASCII digits and the format's length skips names such as packages or logs, and
    /// Unicode digits.
    /// </summary>
    private static bool IsExtractedPackageDirectory(string directory)
    {
        var name = Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return name.Length == PackageTimestampFormat.Length && name.All(ch => ch >= '0' && ch <= '9');
    }
}
