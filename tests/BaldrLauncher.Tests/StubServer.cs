using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BaldrLauncher.Tests;

/// <summary>The stand-in patch server on a free loopback port, serving a temporary root.</summary>
public sealed class StubServer : IDisposable
{
    public string Root { get; } = TempFolder();
    public string Url { get; }
    readonly Process _process;

    public StubServer()
    {
        Url = FreeUrl();
        Environment.SetEnvironmentVariable("BALDR_PATCH_SERVER", Url);
        _process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "PatchServer.exe"), ["--root", Root, "--urls", Url, "--Logging:LogLevel:Default=Warning"]))!;
        using var client = new HttpClient();
        for (int i = 0; i < 100; i++)
        {
            try { client.GetAsync(Url).Wait(); return; }
            catch (AggregateException) { Thread.Sleep(100); }
        }
    }

    /// <summary>A loopback address where nothing listens.</summary>
    public static string FreeUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "http://127.0.0.1:" + port;
    }

    /// <summary>A launcher folder inside a game folder, made the working directory as the patcher does.</summary>
    public static string EnterLauncherFolder(bool withGame)
    {
        string game = TempFolder();
        if (withGame)
            File.WriteAllText(Path.Combine(game, "Game.exe"), "game");
        Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(game, "launcher")).FullName;
        return Environment.CurrentDirectory;
    }

    /// <summary>Writes a file of a product's folder on the server.</summary>
    public void Put(string product, string path, string text) => Write(Path.Combine(Root, product, path), text);

    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public static string TempFolder() => Directory.CreateTempSubdirectory("baldr").FullName;

    /// <summary>Runs a program of the test's output folder in a folder; returns what it printed.</summary>
    public string Run(string program, string workingDirectory, params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, program), args)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(info)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}
