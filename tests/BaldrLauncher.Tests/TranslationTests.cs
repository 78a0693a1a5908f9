/*
 * Drives TranslationViewModel against a StubServer. A first check sees a changed file and a
 * missing file, an update makes both equal to the server's copies, and a second check must report
 * them current. A separate test checks against an address with no server.
 */
using BaldrLauncher.ViewModels;

namespace BaldrLauncher.Tests;

public class TranslationTests
{
    [Fact]
    public async Task Check_ShowsWarning_Update_MakesFilesEqual_ThenCheckShowsOk()
    {
        using var server = new StubServer();
        string strings = string.Concat(Enumerable.Range(0, 300).Select(i => $"line {i}\n"));
        server.Put("translation", "data/strings.txt", strings);
        server.Put("translation", "readme.txt", "translated readme");
        string launcher = StubServer.EnterLauncherFolder(withGame: true);
        string game = Path.GetDirectoryName(launcher)!;
        StubServer.Write(Path.Combine(game, "data", "strings.txt"), strings.Replace("line 150", "line 15O"));
        var viewModel = new TranslationViewModel();

        await viewModel.CheckState();

        Assert.True(viewModel.ShowWarning && viewModel.UpdateButtonActive && !viewModel.IsLoading);
        Assert.Equal("Доступно обновление перевода", viewModel.TranslationHeaderText);
        // readme.txt has no local copy, so it is listed as outdated as well.
        Assert.Contains("OUTDATED: readme.txt", viewModel.LogText);

        await viewModel.UpdateButtonClick();

        Assert.Equal(strings, File.ReadAllText(Path.Combine(game, "data", "strings.txt")));
        Assert.Equal("translated readme", File.ReadAllText(Path.Combine(game, "readme.txt")));
        // tmp lies in the launcher folder, where UpdateButtonClick puts its temporary files.
        Assert.Empty(Directory.GetFiles(Path.Combine(launcher, "tmp")));
        Assert.True(viewModel.ShowOk && !viewModel.ShowWarning && !viewModel.UpdateButtonActive);
        Assert.Equal("Перевод актуален", viewModel.TranslationHeaderText);
    }

    [Fact]
    public async Task Check_ShowsError_WithoutServer()
    {
        // With no server at this address the first request fails, and the view model must show the
        // error state.
        Environment.SetEnvironmentVariable("BALDR_PATCH_SERVER", StubServer.FreeUrl());
        StubServer.EnterLauncherFolder(withGame: true);
        var viewModel = new TranslationViewModel();

        await viewModel.CheckState();

        Assert.True(viewModel.ShowError && !viewModel.ShowOk && !viewModel.IsLoading);
        Assert.Equal("Не удалось проверить перевод", viewModel.TranslationHeaderText);
        Assert.Contains("ERROR:", viewModel.LogText);
    }
}
