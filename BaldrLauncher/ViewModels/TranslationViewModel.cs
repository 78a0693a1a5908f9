/*
 * Checks and updates two things against a patch server. The launcher's own files are checked by
 * running the patcher process with --check-updates and reading its console lines. The game's
 * translation files are checked here, by comparing MD5 hashes. CheckState fills _outdatedFiles,
 * and UpdateButtonClick consumes that list: it patches each file from a server delta, then calls
 * CheckState again to rebuild the list and the header. Every outcome is shown through observable
 * properties that SetState sets together, and through LogText, which both checks append to. All
 * paths hang off the working directory, which the patcher sets to the launcher's folder when it
 * starts the launcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using BaldrPatcher;
using BaldrPatcher.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace BaldrLauncher.ViewModels;

public partial class TranslationViewModel : ObservableObject
{
    /// <summary>
    /// Read on every access, so a change of BALDR_PATCH_SERVER applies to the next request; the
    /// tests switch servers this way between calls.
    /// </summary>
    static string Url => (Environment.GetEnvironmentVariable("BALDR_PATCH_SERVER") ?? "https://patch-server.example") + "/api/translation/patch";
    /// <summary>The launcher's folder is its working directory (the patcher starts it so).</summary>
    static string LauncherPath => Environment.CurrentDirectory;
    static string GamePath => Path.GetDirectoryName(LauncherPath);
    static string PatcherPath => Path.Combine(LauncherPath, "BaldrLauncherPatcher.exe");
    /// <summary>
    /// Full paths of translation files whose local hash differed from the server's at the last
    /// CheckState; cleared at the start of each check.
    /// </summary>
    readonly List<string> _outdatedFiles = new();

    [ObservableProperty] private bool _launcherUpdateAvailable;
    [ObservableProperty] private string _launcherUpdateText;
    [ObservableProperty] private string _logText = string.Empty;
    [ObservableProperty] private string _translationHeaderText;
    [ObservableProperty] private string _translationHeaderDate;
    [ObservableProperty] private IBrush _headerColor;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _showWarning;
    [ObservableProperty] private bool _showOk;
    [ObservableProperty] private bool _showError;
    [ObservableProperty] private bool _updateButtonActive;

    /// <summary>The game is found when the launcher folder's parent holds an .exe file.</summary>
    public bool FoundGame => Directory.GetFiles(GamePath, "*.exe").Length > 0;

    /// <summary>Asks the patcher whether the launcher is outdated; also starts the translation check.</summary>
    public async Task CheckForLauncherUpdates()
    {
        // The translation check starts first and runs while the patcher runs. It is awaited at the
        // end, so the returned task finishes only when both are done. Without a game the check is
        // skipped.
        Task translationCheck = FoundGame ? CheckState() : Task.CompletedTask;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(PatcherPath, "--check-updates")
            {
                WorkingDirectory = LauncherPath,
                RedirectStandardOutput = true,
            });
            // Output is read to its end before waiting for exit, so the patcher cannot stall on a
            // full output pipe.
            string output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            LogText += output;
            // Trimming removes the carriage return that a Windows line break leaves after
            // splitting on '\n', so prefix checks and the date text stay clean.
            var lines = output.Split('\n').Select(line => line.Trim()).ToList();
            string lastUpdate = lines.FirstOrDefault(line => line.StartsWith("LAST_UPDATE "));
            // The dialog needs both the date line and at least one OUTDATED: line. A patcher that
            // prints no date, or finds every file current, leaves LauncherUpdateAvailable
            // unchanged.
            if (lastUpdate != null && lines.Any(line => line.StartsWith("OUTDATED:")))
            {
                // The text after the "LAST_UPDATE " prefix is the date as the patcher formatted
                // it, shown unchanged.
                LauncherUpdateText = "Доступно обновление от " + lastUpdate["LAST_UPDATE ".Length..];
                LauncherUpdateAvailable = true;
            }
        }
        catch (Exception e)
        {
            // A failed start or read of the patcher is only logged, and the translation check is
            // still awaited below.
            Log("ERROR: " + e.Message);
        }
        await translationCheck;
    }

    /// <summary>
    /// Only hides the dialog; the next check may set it again.
    /// </summary>
    public void CloseUpdateWindow() => LauncherUpdateAvailable = false;

    /// <summary>Starts the patcher, which patches the launcher's folder and starts it again, and closes the launcher.</summary>
    public void UpdateLauncher()
    {
        // The working directory is passed on so the patcher treats the launcher folder as the
        // folder to patch. Shutdown happens only under a classic desktop lifetime.
        Process.Start(new ProcessStartInfo(PatcherPath, "--patch") { WorkingDirectory = LauncherPath });
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    /// <summary>Compares the game folder's files with the translation server's.</summary>
    public async Task CheckState()
    {
        SetState("Проверка перевода...", Brushes.White);
        try
        {
            // The server's reply is taken as a tick count for the last translation update.
            var date = new DateTime(Convert.ToInt64(await RequestHelper.Get(Url + "/last-date")));
            // The "f" format shows the long date with a short time, without seconds.
            TranslationHeaderDate = $"Последнее обновление: {date:f}";
            Log($"LAST_UPDATE {date:f}");
            Log("Loading file list...");
            var serverFiles = JsonConvert.DeserializeObject<List<string>>(await RequestHelper.Get(Url + "/get-file-list"));
            Log("Comparing file hashes with newest server hashes...");
            _outdatedFiles.Clear();
            foreach (var serverFile in serverFiles)
            {
                // GetFullPath folds the server's relative entry, such as data/strings.txt, into
                // one absolute path below the game folder.
                string path = Path.GetFullPath(Path.Combine(GamePath, serverFile));
                string fileName = Path.GetFileName(path);
                // The hash is requested by bare file name, not by relative path.
                string lastHash = await RequestHelper.Get(Url + "/last-hash?targetFileName=" + fileName);
                // Hashing runs on the thread pool so the UI stays responsive. A missing file
                // counts as hash "none", so it is listed as outdated unless the server answers
                // that same text.
                string localHash = File.Exists(path) ? await Task.Run(() => Utils.GetMD5Checksum(path)) : "none";
                if (lastHash == localHash)
                {
                    Log($"{fileName} is up-to-date Local hash={localHash} Remote hash ={lastHash}");
                    continue;
                }
                Log($"OUTDATED: {fileName} is outdated! Local hash={localHash} Remote hash ={lastHash}");
                _outdatedFiles.Add(path);
            }

            // Any outdated file switches the header to the warning state and, through SetState,
            // enables the update button.
            if (_outdatedFiles.Count > 0)
                SetState("Доступно обновление перевода", Brushes.Orange, warning: true);
            else
                SetState("Перевод актуален", Brushes.Green, ok: true);
        }
        catch (Exception e)
        {
            // Any failure ends the whole check. _outdatedFiles then keeps only the files found
            // before it, and the update button stays off.
            Log("ERROR: " + e.Message);
            SetState("Не удалось проверить перевод", Brushes.Red, error: true);
        }
    }

    /// <summary>Patches each outdated game file by signature and delta, then checks again.</summary>
    public async Task UpdateButtonClick()
    {
        SetState("Загрузка обновления перевода...", Brushes.White);
        // Temporary signature, delta and result files go to tmp in the launcher folder, named
        // after the target's bare file name.
        string tmpPath = Path.Combine(LauncherPath, "tmp");
        Directory.CreateDirectory(tmpPath);
        try
        {
            foreach (var item in _outdatedFiles)
            {
                string fileName = Path.GetFileName(item);
                string signPath = Path.Combine(tmpPath, fileName + ".sign");
                string deltaPath = Path.Combine(tmpPath, fileName + ".delta");
                string resultPath = Path.Combine(tmpPath, fileName);
                // A file missing locally gets its folder and an empty file, since a signature
                // needs an existing base file. AppendAllText with an empty string leaves an
                // existing file unchanged.
                Directory.CreateDirectory(Path.GetDirectoryName(item));
                File.AppendAllText(item, string.Empty);

                Log("Building signature for " + fileName);
                // The signature of the local file is uploaded, and the server answers with a delta
                // from it to its own version.
                await Task.Run(() => Patcher.BuildSignatureFile(item, signPath));
                Log("Requesting delta for " + fileName);
                var formFiles = new Dictionary<string, FormFile> { { "file", new FormFile { Name = fileName + ".sign", FilePath = signPath } } };
                using (var stream = await RequestHelper.PostMultipartDownloadFile(Url + "/upload-signature-get-delta?targetFileName=" + fileName, formFiles, null))
                using (var fileStream = File.Create(deltaPath))
                    await stream.CopyToAsync(fileStream);
                Log("Applying patch for " + fileName);
                // ApplyPatch writes the patched file to resultPath, which is then copied over the
                // game file.
                await Task.Run(() => Patcher.ApplyPatch(item, signPath, deltaPath, resultPath));
                File.Copy(resultPath, item, overwrite: true);
                Log(fileName + " patched successfully!");
                File.Delete(signPath);
                File.Delete(deltaPath);
                File.Delete(resultPath);
            }
        }
        catch (Exception e)
        {
            // A failure stops the loop and leaves the remaining files unpatched. The check below
            // still runs and rebuilds the list and the header.
            Log("ERROR: " + e.Message);
        }
        await CheckState();
    }

    /// <summary>
    /// Each entry becomes its own line of LogText.
    /// </summary>
    void Log(string line) => LogText += line + Environment.NewLine;

    /// <summary>The header, its colour and the tab's icon; without a result it shows loading.</summary>
    void SetState(string header, IBrush color, bool warning = false, bool ok = false, bool error = false)
    {
        TranslationHeaderText = header;
        HeaderColor = color;
        // IsLoading is true only when no result flag is set. UpdateButtonActive follows the
        // warning flag, so updating is possible only after a check found outdated files.
        IsLoading = !(warning || ok || error);
        ShowWarning = warning;
        ShowOk = ok;
        ShowError = error;
        UpdateButtonActive = warning;
    }
}
