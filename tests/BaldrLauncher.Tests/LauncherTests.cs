/*
 * Runs the launcher's window and view model under Avalonia's headless platform. The tests check
 * that the main window shows tabs only when a game is found, that the launcher update dialog
 * follows the patcher's output, and that a footer link is handed to the browser.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using BaldrLauncher.ViewModels;
using BaldrLauncher.Views;

namespace BaldrLauncher.Tests;

public class LauncherTests
{
    /// <summary>
    /// One headless session serves the whole class, and every UI step is dispatched to it.
    /// </summary>
    static readonly HeadlessUnitTestSession _session = HeadlessUnitTestSession.StartNew(typeof(App));

    [Fact]
    public async Task MainWindow_ShowsErrorViewWithoutGame_AndTabsWithOne()
    {
        // Both cases run in one test, each entering a launcher folder set up with or without a
        // game. The tab control must be visible only with a game, and the error view only without
        // one.
        foreach (bool withGame in new[] { false, true })
        {
            StubServer.EnterLauncherFolder(withGame);
            await _session.Dispatch(() =>
            {
                var window = new MainWindow();
                window.Show();
                var descendants = window.GetLogicalDescendants().ToList();
                Assert.Equal(withGame, descendants.OfType<TabControl>().Single().IsVisible);
                Assert.Equal(!withGame, descendants.OfType<ErrorView>().Single().IsVisible);
                window.Close();
            }, CancellationToken.None);
        }
    }

    [Fact]
    public async Task CheckForLauncherUpdates_OpensDialogWithServerDate_WhenAFileIsOutdated()
    {
        using var server = new StubServer();
        server.Put("baldrlauncher", "BaldrLauncher.Desktop.dll", "newer launcher");
        // Without a game, CheckForLauncherUpdates skips the translation check, so only the
        // patcher's result matters here.
        string launcher = StubServer.EnterLauncherFolder(withGame: false);
        // The view model starts BaldrLauncherPatcher.exe from the launcher folder, so the patcher
        // and the JSON library it needs are copied there from the test output.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*"))
            if (Path.GetFileName(file).StartsWith("BaldrLauncherPatcher") || file.EndsWith("Newtonsoft.Json.dll"))
                File.Copy(file, Path.Combine(launcher, Path.GetFileName(file)));
        // The expected date is the server file's last write time, formatted the same way the
        // patcher prints it.
        var date = File.GetLastWriteTime(Path.Combine(server.Root, "baldrlauncher", "BaldrLauncher.Desktop.dll"));
        var viewModel = new TranslationViewModel();

        await viewModel.CheckForLauncherUpdates();

        Assert.True(viewModel.LauncherUpdateAvailable);
        Assert.Equal($"Доступно обновление от {date:f}", viewModel.LauncherUpdateText);

        // After the dialog is closed, a check against StubServer.FreeUrl() must not open it again.
        Environment.SetEnvironmentVariable("BALDR_PATCH_SERVER", StubServer.FreeUrl());
        viewModel.CloseUpdateWindow();
        await viewModel.CheckForLauncherUpdates();
        Assert.False(viewModel.LauncherUpdateAvailable);
    }

    [Fact]
    public void FooterLink_OpensItsAddressInTheBrowser()
    {
        string folder = StubServer.TempFolder();
        string browser = Path.Combine(folder, "browser");
        // BROWSER points at a script that writes the address it receives to opened.txt; the test
        // waits up to ten seconds for that file to appear.
        File.WriteAllText(browser, $"#!/bin/sh\necho \"$1\" > {folder}/opened.txt\n");
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("BROWSER", browser);

        new FooterViewModel().OpenLinkVk();

        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(folder, "opened.txt")), 10000));
        Assert.Contains("vk", File.ReadAllText(Path.Combine(folder, "opened.txt")));
    }
}
