/*
 * Runs the patcher as a separate process against a StubServer and a temporary folder, once in
 * check mode and once in patch mode. Each test checks the console output and the resulting files.
 * Every test gets its own server and folder, and Dispose disposes the server.
 */
namespace BaldrLauncher.Tests;

public class PatcherTests : IDisposable
{
    readonly StubServer _server = new();
    readonly string _folder = StubServer.TempFolder();

    [Fact]
    public void CheckUpdates_ReportsOutdatedAndUpToDateFiles_WithServerDate()
    {
        _server.Put("baldrlauncher", "same.txt", "same");
        _server.Put("baldrlauncher", "changed.txt", "new");
        File.WriteAllText(Path.Combine(_folder, "same.txt"), "same");
        File.WriteAllText(Path.Combine(_folder, "changed.txt"), "old");
        // The reported date is expected to be the newest write time among the server's files.
        var newest = Directory.GetFiles(Path.Combine(_server.Root, "baldrlauncher")).Max(File.GetLastWriteTime);

        string output = _server.Run("BaldrLauncherPatcher.exe", _folder, "--check-updates");

        Assert.Contains($"LAST_UPDATE {newest:f}", output);
        Assert.Contains("OUTDATED: changed.txt is outdated!", output);
        Assert.Contains("same.txt is up-to-date", output);
    }

    [Fact]
    public void Patch_MakesEveryFileEqualToServers_CleansUp_AndStartsLauncher()
    {
        var random = new Random(1);
        // The fixed seed makes the texts repeatable. Next excludes its upper bound, so the letters
        // run from a to y.
        string Text(int length) => new(Enumerable.Range(0, length).Select(_ => (char)random.Next('a', 'z')).ToArray());
        string big = Text(5000);
        _server.Put("baldrlauncher", "big.txt", big);
        _server.Put("baldrlauncher", "lacked.txt", Text(1500));
        _server.Put("baldrlauncher", "shorter.txt", "short");
        _server.Put("baldrlauncher", "pair.dll", Text(3000));
        _server.Put("baldrlauncher", "pair.json", Text(2000));
        _server.Put("baldrlauncher", "sub/new.txt", Text(1500));
        // Each file covers one case. big.txt has seven characters replaced at offset 2100 and a
        // tail appended. lacked.txt and sub/new.txt are missing, the latter inside a missing
        // folder. shorter.txt is longer than the server's copy, pair.dll has the same length but
        // different text, and pair.json is longer.
        File.WriteAllText(Path.Combine(_folder, "big.txt"), big[..2100] + "changed" + big[2107..] + "tail");
        File.WriteAllText(Path.Combine(_folder, "shorter.txt"), Text(3000));
        File.WriteAllText(Path.Combine(_folder, "pair.dll"), Text(3000));
        File.WriteAllText(Path.Combine(_folder, "pair.json"), Text(2500));
        // The fake launcher is a script that writes started.txt into its working directory, so
        // finding that file in the test folder shows RunLauncher started it there.
        string launcher = Path.Combine(_folder, "BaldrLauncher.Desktop.exe");
        File.WriteAllText(launcher, "#!/bin/sh\necho started > started.txt\n");
        File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        string output = _server.Run("BaldrLauncherPatcher.exe", _folder, "--patch");

        foreach (var name in new[] { "big.txt", "lacked.txt", "shorter.txt", "pair.dll", "pair.json", "sub/new.txt" })
            Assert.Equal(File.ReadAllText(Path.Combine(_server.Root, "baldrlauncher", name)), File.ReadAllText(Path.Combine(_folder, name)));
        // All temporary signature, delta and result files must have been deleted.
        Assert.Empty(Directory.GetFiles(Path.Combine(_folder, "tmp")));
        Assert.Contains("Starting BaldrLauncher", output);
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(_folder, "started.txt")), 5000));
    }

    public void Dispose() => _server.Dispose();
}
