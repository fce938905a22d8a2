/*
 * On a normal launch, copies the running executable to a uniquely named file in a per-user runtime
 * folder, starts that copy with a marker argument, and exits. The copy sees the marker, skips the
 * copy step and opens the main window. Older copies in that folder are deleted on each launch,
 * except those still in use.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

namespace LantaRex
{
    public partial class App : Application
    {
        /// <summary>
        /// Passed to the copy so that it opens the window instead of copying itself again.
        /// </summary>
        private const string RuntimeArgument = "--talretec-updater-runtime";

        protected override void OnStartup(StartupEventArgs e)
        {
            var hasRuntimeArgument = e.Args.Contains(
                RuntimeArgument,
                StringComparer.OrdinalIgnoreCase);

            // With the marker present, the copy step is skipped. Without a usable process path,
            // the helper returns false and the app runs in place.
            if (!hasRuntimeArgument && StartSelfUpdateRuntimeIfNeeded())
            {
                // Shutdown comes before base.OnStartup, so this instance never shows a window.
                Shutdown();
                return;
            }

            base.OnStartup(e);
            new MainWindow().Show();
        }

        private static bool StartSelfUpdateRuntimeIfNeeded()
        {
            var currentPath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(currentPath) || !File.Exists(currentPath))
                return false;

            var runtimeDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LantaRex",
                "runtime");
            Directory.CreateDirectory(runtimeDir);

            // Copies left by earlier launches are deleted here; one that is still running is
            // locked, so its delete fails and it stays.
            var copyPattern = $"{Path.GetFileNameWithoutExtension(Config.PackagedUpdaterExe)}-*.exe";
            foreach (var oldCopy in Directory.GetFiles(runtimeDir, copyPattern))
            {
                try { File.Delete(oldCopy); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }

            var runtimePath = Path.Combine(
                runtimeDir,
                $"{Path.GetFileNameWithoutExtension(Config.PackagedUpdaterExe)}-{Guid.NewGuid():N}.exe");
            // The N format gives 32 hex digits with no hyphens, so each launch gets a fresh name
            // that the cleanup pattern above will match next time.
            File.Copy(currentPath, runtimePath, overwrite: true);

            Process.Start(new ProcessStartInfo
            {
                FileName = runtimePath,
                Arguments = RuntimeArgument,
                WorkingDirectory = Path.GetDirectoryName(currentPath) ?? runtimeDir,
                UseShellExecute = true
            });
            return true;
        }
    }
}
