using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Each test runs the built program against the releases API stand-in in stubs/.
public class ProgramTests : IDisposable
{
    readonly string config = Temp(), work = Temp(), releases = Temp();

    readonly Process stub;

    readonly string api;

    string AppDir => Path.Combine(config, "tg-ws-proxy");

    public ProgramTests()
    {
        stub = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "../../../../stubs/github-releases.py"), releases },
            RedirectStandardOutput = true
        })!;
        // The stub's first output line is used as the API address, and reading it also waits until
        // the stub is up.
        api = stub.StandardOutput.ReadLine()!;
    }

    public void Dispose()
    {
        stub.Kill();
        foreach (string folder in new[] { config, work, releases })
            Directory.Delete(folder, true);
    }

    static string Temp() => Directory.CreateTempSubdirectory().FullName;

    string Release(string tag)
    {
        string asset = Path.Combine(Directory.CreateDirectory(Path.Combine(releases, tag)).FullName, "proxy.exe");
        // The asset is a shell script that appends its tag to proxy.log in its working directory,
        // so a log entry proves the proxy started with AppDir as its working directory.
        File.WriteAllText(asset, "#!/bin/sh\necho " + tag + " >> proxy.log\n");
        return asset;
    }

    string Run()
    {
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Program"))
        {
            WorkingDirectory = work,
            RedirectStandardOutput = true,
            Environment = { ["XDG_CONFIG_HOME"] = config, ["TGPROXY_REPO_API"] = api }
        };
        using var program = Process.Start(psi)!;
        // Reading all output before WaitForExit keeps a full pipe from blocking the child.
        string output = program.StandardOutput.ReadToEnd();
        program.WaitForExit();
        return output;
    }

    string[] ProxyLog(int lines)
    {
        string log = Path.Combine(AppDir, "proxy.log");
        // The proxy is not awaited, so this polls up to 50 × 100 ms = 5 s for the expected line
        // count. It returns an empty array if no log appears.
        for (int i = 0; i < 50 && (!File.Exists(log) || File.ReadAllLines(log).Length < lines); i++)
            Thread.Sleep(100);
        return File.Exists(log) ? File.ReadAllLines(log) : [];
    }

    [Fact]
    public void SecondCopyExitsWhileOneRuns()
    {
        // Holding this named mutex makes Program see a running updater.
        using var mutex = new Mutex(true, "tgproxy_updater_mutex", out bool created);
        Assert.True(created);
        Assert.Contains("Updater already running", Run());
        Assert.False(Directory.Exists(AppDir));
        Assert.Empty(Directory.GetFiles(work));
        mutex.ReleaseMutex();
    }

    [Fact]
    public void FirstRunInstallsUpdatesAndStartsProxy()
    {
        string asset = Release("v1.0");
        Assert.Contains("Update installed", Run());
        string updater = Path.Combine(AppDir, "updater.exe");
        Assert.True(File.Exists(updater));
        Assert.Contains(updater, File.ReadAllText(Path.Combine(work, "tgproxy-updater.url")));
        Assert.Equal(File.ReadAllBytes(asset), File.ReadAllBytes(Path.Combine(AppDir, "tg-ws-proxy.exe")));
        Assert.Equal("v1.0", File.ReadAllText(Path.Combine(AppDir, "version.txt")));
        Assert.Equal(["v1.0"], ProxyLog(1));

        // A skipped check still starts the proxy, adding a second log line.
        Assert.Contains("Update check not required", Run());
        Assert.Equal(["v1.0", "v1.0"], ProxyLog(2));
    }

    [Fact]
    public void LatestVersionInstalledDownloadsNothing()
    {
        Release("v2.0");
        Directory.CreateDirectory(AppDir);
        File.WriteAllText(Path.Combine(AppDir, "version.txt"), "v2.0");
        Assert.Contains("Already latest version", Run());
        Assert.False(File.Exists(Path.Combine(AppDir, "tg-ws-proxy.exe")));
        Assert.Contains("Update check not required", Run());
    }

    [Fact]
    public void NoReleaseLeavesProxyUninstalled()
    {
        string output = Run();
        Assert.Contains("Update error: ", output);
        Assert.Contains("Proxy not installed yet", output);
    }
}
