/*
 * Runs a self-updating launcher: on window load it fetches a remote JSON manifest, compares it
 * with a copy saved under the install directory, and then repairs, updates or verifies the local
 * files before starting the game. CheckForUpdates drives everything, using FindMissingFiles to
 * choose files by existence and MD5. It then either downloads just those files or, after the user
 * agrees, replaces the install from a full zip archive. The launcher's own executable is handled
 * last by a temporary batch script that overwrites it once this process exits. All downloads share
 * one WebClient and are awaited one at a time, and every path from the manifest or the archive is
 * confined to the install directory by ResolveInstallPath.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using Ionic.Zip;

namespace RRlauncher
{
    public partial class MainWindow : Window
    {
        private const string BaseUrl = "https://downloads.example/install/revived";
        private const string ManifestUrl = BaseUrl + "/stable/manifest.json";
        private const string FilesUrl = BaseUrl + "/stable/files/";
        private const string GameExe = "RIKRevived.exe";

        private readonly string _installDir;
        private readonly string _localManifestPath;
        private readonly WebClient _webClient;

        public MainWindow()
        {
            InitializeComponent();
            // Spins the loading indicator one full turn per second, forever, while the update work
            // runs.
            spinnerRotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
            // Registered in the constructor, before CheckForUpdates first runs, so referenced
            // libraries such as the JSON and zip assemblies can be loaded from embedded resources
            // when the runtime can't find them on disk.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;

            // The install directory is the folder holding this launcher; every relative path from
            // the manifest or the archive is resolved against it.
            _installDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            _localManifestPath = Path.Combine(_installDir, "Programs", "manifest.json");

            // Removes a leftover file with the PendingOverwrite suffix next to the launcher, then
            // waits half a second; any failure is ignored so startup continues. PerformFullRepair
            // tolerates an extraction error that mentions this suffix for the launcher entry.
            string pendingFile = Assembly.GetExecutingAssembly().Location + ".PendingOverwrite";
            if (File.Exists(pendingFile))
            {
                try
                {
                    File.Delete(pendingFile);
                    System.Threading.Thread.Sleep(500);
                }
                catch
                {
                }
            }

            _webClient = new WebClient();

            // The update check starts only once the window has loaded, so status text can be
            // shown.
            Loaded += async (s, e) => await CheckForUpdates();
        }

        /// <summary>
        /// Maps a requested assembly to an embedded resource named after its simple name plus
        /// ".dll". For example, "Newtonsoft.Json, Version=..." looks for "Newtonsoft.Json.dll".
        /// Returning null when no such resource exists leaves the normal load failure in place.
        /// </summary>
        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = new AssemblyName(args.Name);
            string resourceName = assemblyName.Name + ".dll";
            using (Stream stream = executingAssembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    return null;
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                return Assembly.Load(bytes);
            }
        }

        private async Task CheckForUpdates()
        {
            try
            {
                UpdateStatus("Checking for updates...", Brushes.White);
                string remoteManifestJson = await DownloadStringAsync(ManifestUrl);
                JObject remoteManifest = JObject.Parse(remoteManifestJson);
                // The version stays null when the key is absent; versions are compared as plain
                // strings, so "1.2" against "1.3" counts as an update, but so would any textual
                // difference.
                string remoteVersion = remoteManifest["version"]?.ToString();

                bool hasLocalManifest = File.Exists(_localManifestPath);
                string localVersion = null;

                if (hasLocalManifest)
                {
                    JObject localManifest = JObject.Parse(File.ReadAllText(_localManifestPath));
                    localVersion = localManifest["version"]?.ToString();
                }

                List<string> missingOrChanged = new List<string>();
                bool needsFullRepair = false;
                bool launcherNeedsUpdate = false;

                // All three branches hash-check every manifest file; only a version change also
                // deletes the files listed as removed.
                if (!hasLocalManifest)
                {
                    UpdateStatus("Manifest not found - verifying installation...", Brushes.Cyan);
                    missingOrChanged = await FindMissingFiles(remoteManifest);
                }
                else if (localVersion != remoteVersion)
                {
                    UpdateStatus($"Update available: {localVersion} → {remoteVersion}", Brushes.Yellow);
                    missingOrChanged = await FindMissingFiles(remoteManifest);
                    await DeleteRemovedFiles(remoteManifest);
                }
                else
                {
                    UpdateStatus("Verifying game files...", Brushes.Cyan);
                    missingOrChanged = await FindMissingFiles(remoteManifest);
                }

                if (missingOrChanged.Count > 0)
                {
                    UpdateStatus($"Found {missingOrChanged.Count} files to repair/update", Brushes.Yellow);

                    // Only an exact top-level "RRlauncher.exe" key matches. It is taken out of the
                    // repair list because the running executable is replaced separately, after
                    // everything else, by UpdateLauncherAndRestart.
                    if (missingOrChanged.Contains("RRlauncher.exe"))
                    {
                        launcherNeedsUpdate = true;
                        missingOrChanged.Remove("RRlauncher.exe");
                    }

                    if (missingOrChanged.Count > 0)
                    {
                        // A quick repair downloads single files, and is allowed only when every
                        // listed file is marked as available in the update file set.
                        bool canQuickRepair = await CanQuickRepairFiles(remoteManifest, missingOrChanged);

                        if (canQuickRepair)
                        {
                            await DownloadMissingFiles(remoteManifest, missingOrChanged);
                        }
                        else
                        {
                            MessageBoxResult result = MessageBox.Show(
                                "Some game files are missing or corrupted and require a full repair.\n\n" +
                                "This will re-download the entire game (~200MB).\n\n" +
                                "Continue?",
                                "Full Repair Required",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Warning
                            );

                            if (result == MessageBoxResult.Yes)
                            {
                                needsFullRepair = true;
                            }
                            else
                            {
                                // Declining closes the launcher without saving the manifest, so
                                // the next start checks again.
                                Application.Current.Shutdown();
                                return;
                            }
                        }
                    }
                }
                else
                {
                    if (!hasLocalManifest)
                        UpdateStatus("Installation verified - all files present!", Brushes.LimeGreen);
                    else
                        UpdateStatus($"Version {localVersion} - All files verified!", Brushes.LimeGreen);
                }

                if (needsFullRepair)
                {
                    await PerformFullRepair();
                }

                // Saving the remote manifest happens before the launcher restart, so the restarted
                // launcher sees matching versions and only verifies. After a full repair this
                // overwrites the manifest PerformFullRepair just downloaded.
                Directory.CreateDirectory(Path.GetDirectoryName(_localManifestPath));
                File.WriteAllText(_localManifestPath, remoteManifestJson);

                if (launcherNeedsUpdate)
                {
                    await UpdateLauncherAndRestart();
                    return;
                }

                // Pauses one second before starting the game.
                await Task.Delay(1000);
                LaunchGame();
            }
            catch (Exception ex)
            {
                // Any failure in the steps above, including network, parsing or disk errors, ends
                // here, and the launcher exits.
                UpdateStatus($"Error: {ex.Message}", Brushes.Red);
                MessageBox.Show(
                    "Failed to update: " + ex.Message + "\n\n" +
                    "Try running as administrator or check your internet connection.",
                    "Update Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Downloads the new launcher to the temp folder, writes a batch script that waits two
        /// seconds, copies it over the current executable, restarts it with the same arguments, and
        /// then deletes the temp copy and itself (%~f0 is the script's own path).
        /// </summary>
        private async Task UpdateLauncherAndRestart()
        {
            UpdateStatus("Updating launcher...", Brushes.Yellow);
            
            string tempLauncher = Path.Combine(Path.GetTempPath(), "RRlauncher_update.exe");
            string downloadUrl = FilesUrl + "RRlauncher.exe";
            
            await DownloadFileAsync(downloadUrl, tempLauncher);
            
            string currentExe = Assembly.GetExecutingAssembly().Location;
            string[] args = Environment.GetCommandLineArgs();
            string launcherArgs = args.Length > 1 ? string.Join(" ", args.Skip(1)) : "";
            // Escapes batch metacharacters so the arguments pass through the start line as text.
            // The caret is replaced first so the carets added for the other characters aren't
            // doubled again; for example "a&b" becomes "a^&b", "50%" becomes "50%%", and line
            // breaks become spaces to keep the command on one line.
            launcherArgs = launcherArgs
                .Replace("^", "^^").Replace("&", "^&").Replace("|", "^|")
                .Replace("<", "^<").Replace(">", "^>").Replace("%", "%%")
                .Replace("\r", " ").Replace("\n", " ");
            
            string batchScript = Path.Combine(Path.GetTempPath(), "update_launcher.bat");
            string batchContent = $@"@echo off
        timeout /t 2 /nobreak > nul
        copy /Y ""{tempLauncher}"" ""{currentExe}""
        start """" ""{currentExe}"" {launcherArgs}
        del ""{tempLauncher}""
        del ""%~f0""";
            
            File.WriteAllText(batchScript, batchContent);
            
            UpdateStatus("Restarting launcher...", Brushes.Cyan);
            
            Process.Start(new ProcessStartInfo
            {
                FileName = batchScript,
                CreateNoWindow = true,
                UseShellExecute = false
            });
            
            // Exiting releases the executable file so the script's copy, run after its two-second
            // timeout, can overwrite it.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Returns the manifest keys of files that are missing or whose MD5 differs, checked on a
        /// thread-pool thread. Entries without an md5 value only need to exist, keys resolving
        /// outside the install directory are skipped, and a manifest without a "files" object
        /// yields an empty list.
        /// </summary>
        private async Task<List<string>> FindMissingFiles(JObject manifest)
        {
            List<string> missing = new List<string>();
            JObject files = manifest["files"] as JObject;

            if (files == null)
                return missing;

            await Task.Run(() =>
            {
                foreach (var file in files)
                {
                    string filepath = file.Key;
                    string localPath = ResolveInstallPath(filepath);

                    if (localPath == null)
                        continue;

                    if (!File.Exists(localPath))
                    {
                        missing.Add(filepath);
                        continue;
                    }

                    string expectedMD5 = file.Value["md5"]?.ToString();
                    if (!string.IsNullOrEmpty(expectedMD5))
                    {
                        string actualMD5 = CalculateMD5(localPath);
                        // The comparison is exact and case-sensitive, so manifest hashes must be
                        // lowercase hex to match CalculateMD5.
                        if (expectedMD5 != actualMD5)
                        {
                            missing.Add(filepath);
                        }
                    }
                }
            });

            return missing;
        }

        /// <summary>
        /// Returns the hash as lowercase hex with no separators; for example, bytes AB 01 become
        /// "ab01".
        /// </summary>
        private string CalculateMD5(string filepath)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(filepath))
            {
                byte[] hash = md5.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Returns false if the manifest has no "files" object, if any listed path has no entry, or
        /// if an entry's in_update flag is absent or false. An empty list returns true.
        /// </summary>
        private async Task<bool> CanQuickRepairFiles(JObject manifest, List<string> missingFiles)
        {
            JObject files = manifest["files"] as JObject;
            if (files == null)
                return false;

            // Yields once; the check itself runs synchronously.
            await Task.Delay(1);

            foreach (string filepath in missingFiles)
            {
                JToken file = files[filepath];
                if (file == null)
                    return false;

                bool inUpdate = file["in_update"]?.ToObject<bool>() ?? false;
                if (!inUpdate)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Downloads each listed file from FilesUrl with the relative path appended as is, creating
        /// parent folders first. Paths outside the install directory are skipped but still counted
        /// in the progress numbers and the final count.
        /// </summary>
        private async Task DownloadMissingFiles(JObject manifest, List<string> missingFiles)
        {
            UpdateStatus($"Downloading {missingFiles.Count} files...", Brushes.Cyan);

            int current = 0;
            foreach (string filepath in missingFiles)
            {
                current++;
                UpdateStatus($"Downloading {filepath} ({current}/{missingFiles.Count})...", Brushes.Cyan);

                string url = FilesUrl + filepath;
                string localPath = ResolveInstallPath(filepath);

                if (localPath == null)
                    continue;

                Directory.CreateDirectory(Path.GetDirectoryName(localPath));

                await DownloadFileAsync(url, localPath);
            }

            UpdateStatus($"Downloaded {missingFiles.Count} files successfully!", Brushes.LimeGreen);
        }

        /// <summary>
        /// Deletes files named in the manifest's "deleted_files" array on a background thread.
        /// Paths outside the install directory, files already gone, and files that fail to delete
        /// are all passed over without error.
        /// </summary>
        private async Task DeleteRemovedFiles(JObject remoteManifest)
        {
            List<string> deletedFiles = remoteManifest["deleted_files"]?.ToObject<List<string>>();
            if (deletedFiles != null && deletedFiles.Count > 0)
            {
                UpdateStatus($"Removing {deletedFiles.Count} obsolete files...", Brushes.Orange);

                await Task.Run(() =>
                {
                    foreach (string filepath in deletedFiles)
                    {
                        string localPath = ResolveInstallPath(filepath);
                        if (localPath != null && File.Exists(localPath))
                        {
                            try
                            {
                                File.Delete(localPath);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Downloads the full archive to the temp folder and extracts it over the install
        /// directory, overwriting existing files. It then saves the full-install manifest as the
        /// local manifest.
        /// </summary>
        private async Task PerformFullRepair()
        {
            UpdateStatus("Performing full repair...", Brushes.Orange);

            string fullRepairUrl = BaseUrl + "/game-full.zip";
            string tempZip = Path.Combine(Path.GetTempPath(), "rik-revived-repair.zip");

            UpdateStatus("Downloading full game archive (~200MB)...", Brushes.Cyan);
            await DownloadFileAsync(fullRepairUrl, tempZip);

            UpdateStatus("Extracting files...", Brushes.Cyan);

            await Task.Run(() =>
            {
                using (var archive = ZipFile.Read(tempZip))
                {
                    foreach (ZipEntry entry in archive)
                    {
                        // Archive entries that would land outside the install directory are not
                        // extracted.
                        if (ResolveInstallPath(entry.FileName) == null)
                            continue;

                        try
                        {
                            entry.Extract(_installDir, ExtractExistingFileAction.OverwriteSilently);
                        }
                        catch (Exception ex)
                        {
                            // A failure on the launcher entry whose message mentions
                            // PendingOverwrite is skipped; every other extraction error aborts the
                            // repair and reaches CheckForUpdates' handler.
                            if (entry.FileName.Contains("RRlauncher.exe") && ex.Message.Contains("PendingOverwrite"))
                            {
                                continue;
                            }
                            throw;
                        }
                    }
                }
            });

            // Reached only when extraction succeeds; if an error is thrown above, the temp archive
            // stays behind.
            File.Delete(tempZip);

            UpdateStatus("Downloading manifest...", Brushes.Cyan);
            string manifestUrl = BaseUrl + "/game-full-manifest.json";
            Directory.CreateDirectory(Path.GetDirectoryName(_localManifestPath));
            await DownloadFileAsync(manifestUrl, _localManifestPath);

            UpdateStatus("Full repair complete!", Brushes.LimeGreen);
        }

        /// <summary>
        /// Passes the launcher's arguments on to the game. If they begin with the "rikrevived:"
        /// scheme prefix, matched case-insensitively, the prefix is stripped and the rest is
        /// URL-decoded; for example "rikrevived:--join%20x" becomes "--join x".
        /// </summary>
        private void LaunchGame()
        {
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                string gamePath = Path.Combine(_installDir, GameExe);
                string launcherArgs = "";

                if (args.Length > 1)
                {
                    string argString = string.Join(" ", args.Skip(1));

                    if (argString.StartsWith("rikrevived:", StringComparison.OrdinalIgnoreCase))
                    {
                        launcherArgs = argString.Substring("rikrevived:".Length);
                        launcherArgs = Uri.UnescapeDataString(launcherArgs);
                    }
                    else
                    {
                        launcherArgs = argString;
                    }
                }

                UpdateStatus("Launching game...", Brushes.LimeGreen);

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = gamePath,
                    Arguments = launcherArgs,
                    WorkingDirectory = _installDir
                };

                Process.Start(psi);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // On failure the message is shown but the launcher stays open.
                MessageBox.Show($"Failed to launch game: {ex.Message}", "Launch Error");
            }
        }

        /// <summary>
        /// Returns the absolute path for a relative one, or null if it leaves the install
        /// directory. The base always ends with one separator, so a sibling such as "C:\Game2"
        /// doesn't match a base of "C:\Game\"; "..\x.dll" resolves outside and gives null, and an
        /// absolute input is accepted only if it already lies inside.
        /// </summary>
        private string ResolveInstallPath(string relativePath)
        {
            string basePath = Path.GetFullPath(_installDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }

        private void UpdateStatus(string message, Brush color)
        {
            // Runs the change on the window's thread and waits for it, so callers on any thread
            // can report status.
            Dispatcher.Invoke(() =>
            {
                statusText.Text = message;
                statusText.Foreground = color;
            });
        }

        /// <summary>
        /// Downloads run on a thread-pool thread. Callers await each one before starting the next,
        /// so the single shared WebClient is never used by two requests at once.
        /// </summary>
        private async Task<string> DownloadStringAsync(string url)
        {
            return await Task.Run(() => _webClient.DownloadString(url));
        }

        private async Task DownloadFileAsync(string url, string filepath)
        {
            await Task.Run(() => _webClient.DownloadFile(url, filepath));
        }

        protected override void OnClosed(EventArgs e)
        {
            // The client is disposed when the window closes, which also happens when Shutdown is
            // called.
            _webClient?.Dispose();
            base.OnClosed(e);
        }
    }
}
