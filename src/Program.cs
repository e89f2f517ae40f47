using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

class Program
{
    static readonly string repoApi =
        Environment.GetEnvironmentVariable("TGPROXY_REPO_API") ??
        "https://api.github.com/repos/example-owner/tg-ws-proxy/releases/latest";

    static readonly string appDir =
        Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "tg-ws-proxy");

    static readonly string exePath =
        Path.Combine(appDir, "tg-ws-proxy.exe");

    static readonly string versionFile =
        Path.Combine(appDir, "version.txt");

    static readonly string lastCheckFile =
        Path.Combine(appDir, "lastcheck.txt");

    static Mutex? mutex;

    static async Task Main()
    {
        bool created;
        // created is false when another process already holds a mutex of this name. The static
        // field keeps the handle, and so the ownership, until the process exits.
        mutex = new Mutex(true, "tgproxy_updater_mutex", out created);
        if (!created)
        {
            Console.WriteLine("Updater already running");
            return;
        }

        Console.WriteLine("tgproxy installer / updater");
        Console.WriteLine("---------------------------");

        Directory.CreateDirectory(appDir);

        InstallSelf();

        if (NeedCheck())
        {
            Console.WriteLine("Checking updates...");
            await CheckUpdate();
        }
        else
        {
            Console.WriteLine("Update check not required");
        }

        RunProxy();

        Console.WriteLine("Done");
    }

    static void InstallSelf()
    {
        string? current =
            Process.GetCurrentProcess().MainModule?.FileName;

        if (string.IsNullOrEmpty(current))
            return;

        string updaterPath =
            Path.Combine(appDir, "updater.exe");

        // An existing updater.exe is never replaced.
        if (!File.Exists(updaterPath))
        {
            Console.WriteLine("Installing updater...");
            File.Copy(current, updaterPath, true);
        }

        AddStartup(updaterPath);
    }

    static void AddStartup(string exe)
    {
        string startup =
            Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            "tgproxy-updater.url");

        if (!File.Exists(startup))
        {
            Console.WriteLine("Adding startup entry");

            string shortcut =
                "[InternetShortcut]\n" +
                "URL=file:///" + exe.Replace("\\", "/");

            File.WriteAllText(startup, shortcut);
        }
    }

    static bool NeedCheck()
    {
        if (!File.Exists(lastCheckFile))
            return true;

        string raw = File.ReadAllText(lastCheckFile);

        if (!DateTime.TryParse(raw, out var last))
            return true;

        // A check is due when the stamp is missing or unparsable, or more than 24 hours old. A
        // 30-hour-old stamp gives 30 > 24 and triggers a check, while exactly 24 does not.
        return (DateTime.UtcNow - last).TotalHours > 24;
    }

    static async Task CheckUpdate()
    {
        try
        {
            using HttpClient client = new();
            client.DefaultRequestHeaders.Add("User-Agent", "tgproxy-updater");

            string json =
                await client.GetStringAsync(repoApi);

            using JsonDocument doc =
                JsonDocument.Parse(json);

            string? version =
                doc.RootElement
                .GetProperty("tag_name")
                .GetString();

            if (string.IsNullOrEmpty(version))
                return;

            Console.WriteLine("Latest version: " + version);

            if (File.Exists(versionFile))
            {
                string current =
                    File.ReadAllText(versionFile);

                Console.WriteLine("Installed version: " + current);

                if (current == version)
                {
                    Console.WriteLine("Already latest version");

                    File.WriteAllText(
                        lastCheckFile,
                        DateTime.UtcNow.ToString());

                    return;
                }
            }

            JsonElement assets =
                doc.RootElement.GetProperty("assets");

            string? url = null;

            // Only the first asset whose name ends in ".exe" is used.
            foreach (var asset in assets.EnumerateArray())
            {
                string? name =
                    asset.GetProperty("name").GetString();

                if (name != null &&
                    name.EndsWith(".exe"))
                {
                    url =
                        asset.GetProperty(
                        "browser_download_url")
                        .GetString();

                    break;
                }
            }

            if (string.IsNullOrEmpty(url))
                return;

            Console.WriteLine("Downloading update...");

            // The whole download goes to a separate file first, so exePath is replaced only after
            // the body is fully on disk.
            string tmp =
                Path.Combine(appDir, "proxy_new.exe");

            byte[] data =
                await client.GetByteArrayAsync(url);

            await File.WriteAllBytesAsync(tmp, data);

            try
            {
                // Kill failures are ignored. If the file is still locked, the copy below throws
                // and lands in the outer catch.
                foreach (var p in
                Process.GetProcessesByName("tg-ws-proxy"))
                {
                    p.Kill();
                }
            }
            catch
            {
            }

            // Kill does not wait for exit, so this pause gives the killed processes time to
            // release the file before it is overwritten.
            await Task.Delay(2000);

            File.Copy(tmp, exePath, true);

            // Adds the user-execute bit on Unix so the copied file can be started.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(
                exePath,
                File.GetUnixFileMode(exePath) |
                UnixFileMode.UserExecute);

            File.Delete(tmp);

            // The version and stamp are written only after the copy succeeds, so any earlier
            // failure leaves the old state and the next run retries.
            File.WriteAllText(versionFile, version);

            File.WriteAllText(
                lastCheckFile,
                DateTime.UtcNow.ToString());

            Console.WriteLine("Update installed");
        }
        catch (Exception e)
        {
            Console.WriteLine("Update error: " + e.Message);
        }
    }

    static void RunProxy()
    {
        if (!File.Exists(exePath))
        {
            Console.WriteLine("Proxy not installed yet");
            return;
        }

        Console.WriteLine("Starting proxy...");

        var psi = new ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = appDir,
            UseShellExecute = false
        };

        try
        {
            // The proxy is not awaited; it keeps running after this process exits.
            Process.Start(psi);
        }
        catch (Exception e)
        {
            Console.WriteLine(
                "Failed to start proxy: " +
                e.Message);
        }
    }
}
