/*
 * Updates the files in its working directory from a patch server and is run by the launcher. With
 * --check-updates it prints the server's last update date and one line per file, marking changed
 * files with an OUTDATED: prefix that the launcher parses. With --patch it runs the same check,
 * patches every changed file in parallel from a server delta, then starts the launcher.
 * CheckUpdates fills _filePathsToUpdate, which Patch then reads, so the check must run first.
 * Server entries that resolve outside the working directory are skipped.
 */
using BaldrPatcher;
using BaldrPatcher.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace BaldrLauncherPatcher
{
    internal class Program
    {
        /// <summary>
        /// The folder to update; the launcher starts this process with its own folder as the
        /// working directory.
        /// </summary>
        private static readonly string _updaterPath = Environment.CurrentDirectory;
        /// <summary>
        /// Read once at startup, unlike the launcher's server address, which is read on each
        /// request.
        /// </summary>
        private static readonly string _url = (Environment.GetEnvironmentVariable("BALDR_PATCH_SERVER") ?? "https://patch-server.example") + "/api/baldrlauncher/patch";
        private static List<string> _targetFiles = new List<string>();
        private static List<string> _filePathsToUpdate = new List<string>();

        static void Main(string[] args)
        {
            MainAsync(args).GetAwaiter().GetResult();
        }

        private static async Task MainAsync(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            var arguments = CmdUtils.GetCommandlineArgs();

            // Only one mode runs. With both flags the check wins, and with neither the process
            // exits without doing anything.
            if (arguments.ContainsKey("--check-updates"))
            {
                await CheckUpdates();
            }
            else if (arguments.ContainsKey("--patch"))
            {
                await Patch(arguments);
            }
        }

        private static async Task<bool> CheckUpdates()
        {
            // The reply is taken as a tick count. This request is outside the try below, so its
            // failure leaves CheckUpdates as an exception, and in Patch that happens before any
            // file is touched.
            string lastDateRaw = await RequestHelper.Get(_url + "/last-date");
            DateTime dt = new DateTime(Convert.ToInt64(lastDateRaw));
            Console.WriteLine($"LAST_UPDATE {dt:f}");

            _filePathsToUpdate.Clear();
            try
            {
                Console.WriteLine("Loading file list...");
                var serverFiles = JsonConvert.DeserializeObject<List<string>>(await RequestHelper.Get(_url + "/get-file-list"));
                _targetFiles = new List<string>();
                foreach (var serverFile in serverFiles)
                {
                    string fullPath = Path.GetFullPath(Path.Combine(_updaterPath, serverFile));
                    // Entries such as ../x resolve outside the folder and are skipped.
                    if (!IsInsideUpdaterPath(fullPath))
                    {
                        Console.WriteLine("ERROR: Skipping " + serverFile + " because it is outside the updater folder");
                        continue;
                    }
                    _targetFiles.Add(fullPath);
                    // Each accepted file is listed with its zero-based index.
                    Console.WriteLine($"{_targetFiles.Count - 1}: {fullPath}");
                }

                Console.WriteLine("Comparing file hashes with newest server hashes...");
                List<Task> tasks = new();
                bool needUpdate = false;
                foreach (var item in _targetFiles)
                {
                    // One task per file checks its hash, and all files are checked in parallel.
                    tasks.Add(Task.Run(async () =>
                    {
                        string fileName = Path.GetFileName(item);
                        string lastHash = string.Empty;
                        try
                        {
                            lastHash = await RequestHelper.Get(_url + "/last-hash?targetFileName=" + fileName);
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("ERROR: Failed to fetch " + fileName + " from server");
                            // A file whose hash cannot be fetched is neither marked outdated nor
                            // patched.
                            return;
                        }

                        if (!File.Exists(item))
                        {
                            // A missing file is created with unique content. The signature step
                            // needs an existing base file, and the random text makes its hash
                            // differ from the server's in practice, so the file gets queued.
                            Directory.CreateDirectory(Path.GetDirectoryName(item));
                            File.WriteAllText(item, "empty" + Guid.NewGuid().ToString());
                        }

                        string localHash = Utils.GetMD5Checksum(item);
                        if (lastHash != localHash)
                        {
                            Console.WriteLine($"OUTDATED: {fileName} is outdated! Local hash={localHash} Remote hash ={lastHash}");
                            // Tasks only ever set this to true, so the order in which they finish
                            // makes no difference.
                            needUpdate = true;
                            // The list is shared by the parallel tasks, and List<T> does not
                            // support concurrent adds.
                            lock (_filePathsToUpdate)
                            {
                                _filePathsToUpdate.Add(item);
                            }
                        }
                        else
                        {
                            Console.WriteLine($"{fileName} is up-to-date Local hash={localHash} Remote hash ={lastHash}");
                        }

                    }));
                }

                await Task.WhenAll(tasks);
                return needUpdate;
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR: " + e.Message + e.StackTrace + Environment.NewLine);
                // Any failure reports no update, so Patch just starts the launcher.
                return false;
            }
        }

        private static async Task Patch(Dictionary<string, string> args)
        {
            bool needUpdate = await CheckUpdates();
            if (!needUpdate)
            {
                RunLauncher();
                return;
            }

            string tmpPath = Path.Combine(_updaterPath, "tmp");
            Directory.CreateDirectory(tmpPath);

            try
            {
                List<Task> tasks = new();
                foreach (var item in _filePathsToUpdate)
                {
                    // Files are patched in parallel; temporary names come from the bare file name.
                    tasks.Add(Task.Run(async () =>
                    {
                        string fileName = Path.GetFileName(item);
                        string signPath = Path.Combine(tmpPath, fileName + ".sign");
                        string deltaPath = Path.Combine(tmpPath, fileName + ".delta");
                        string resultPath = Path.Combine(tmpPath, fileName);
                        string url = _url + "/upload-signature-get-delta?targetFileName=" + fileName;

                        Console.WriteLine("Building signature for " + fileName);
                        // The signature of the current local file goes to the server, which sends
                        // back a delta to its own version.
                        await Task.Factory.StartNew(() => Patcher.BuildSignatureFile(oldFilePath: item, signatureFilePath: signPath));

                        Console.WriteLine("Requesting delta for " + fileName);
                        var formFiles = new Dictionary<string, FormFile>()
                        {
                            {"file", new FormFile(){Name=Path.GetFileName(signPath), FilePath = signPath} }
                        };
                        using Stream stream = await RequestHelper.PostMultipartDownloadFile(url, formFiles, null);
                        using (var fileStream = File.Create(deltaPath))
                        {
                            await stream.CopyToAsync(fileStream);
                        }

                        Console.WriteLine("Applying patch for " + fileName);
                        await Task.Factory.StartNew(() => Patcher.ApplyPatch(targetFilePath: item, signPath, deltaPath, resultPath));

                        Console.WriteLine(fileName + " patched successfully!");
                        // The target is overwritten only after ApplyPatch has built the complete
                        // result in tmp.
                        await Utils.WriteBytesAsync(await Utils.ReadBytesAsync(resultPath), item);

                        Console.WriteLine("Cleaning cache for " + fileName);
                        await Task.Factory.StartNew(() =>
                        {
                            File.Delete(signPath);
                            File.Delete(deltaPath);
                            File.Delete(resultPath);
                        });
                    }));
                }

                // A failed task makes WhenAll throw; the error is printed and the launcher is
                // still started.
                await Task.WhenAll(tasks);
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR: " + e.Message + e.StackTrace + Environment.NewLine);
            }

            RunLauncher();
        }

        private static bool IsInsideUpdaterPath(string fullPath)
        {
            // The separator is appended so that a sibling folder sharing the prefix fails. With
            // base /app, /app/x passes because it starts with /app/, but /app2/x does not. The
            // comparison ignores case.
            string basePath = Path.GetFullPath(_updaterPath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar))
                basePath += Path.DirectorySeparatorChar;
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        public static void RunLauncher()
        {
            // First throws when no file name contains BaldrLauncher.Desktop.exe, and the launcher
            // is then not started.
            string filename = Directory.GetFiles(_updaterPath).First(x => x.Contains("BaldrLauncher.Desktop.exe"));
            Console.WriteLine("Starting BaldrLauncher " + filename);
            // UseShellExecute lets the system open the file. The working directory becomes the
            // launcher's current directory, which TranslationViewModel uses as the launcher
            // folder.
            Process.Start(new ProcessStartInfo() { WorkingDirectory = _updaterPath, FileName = filename, UseShellExecute = true });
        }
    }
}
