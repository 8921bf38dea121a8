using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Galmenix.ExternalIpMonitor.App.Models;
using Galmenix.ExternalIpMonitor.App.Services;
using Xunit;

// The tests share the process-wide profile variables and the in-memory registry, so they run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galmenix.ExternalIpMonitor.Tests;

/// <summary>
/// Gives each test its own temporary profile (XDG_CONFIG_HOME, XDG_DATA_HOME), base folder and IP
/// provider server on 127.0.0.1, and drives MonitorService the way MainWindow does.
/// </summary>
public abstract class MonitorTestBase : IDisposable
{
    protected const string A = "198.51.100.10";
    protected const string B = "198.51.100.20";
    protected const string T = "203.0.113.30";
    protected const string T2 = "203.0.113.40";
    protected readonly string Root;
    protected readonly string BaseFolder;
    protected readonly IpProviderServer Providers = new();
    protected readonly SettingsService SettingsService;
    protected readonly AppSettings Settings;

    protected MonitorTestBase()
    {
        // The instance lock is named after the Base64 of the state file's path, and on Linux a
        // named mutex whose name holds '/' throws.
        do
        {
            Root = Path.Combine(Path.GetTempPath(), "gx" + Guid.NewGuid().ToString("N")[..10]);
            BaseFolder = Path.Combine(Root, "base");
        }
        while (Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.Combine(BaseFolder, "ExternalIP_Current.txt"))).Contains('/'));

        // The profile folders exist on a real machine; GetFolderPath gives "" for a missing one.
        foreach (var (variable, folder) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data") })
        {
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(Root, folder)).FullName);
        }

        SettingsService = new SettingsService();
        Settings = SettingsService.Load();
        Settings.General.BaseFolderLocation = BaseFolder;
        Settings.General.CheckIntervalSeconds = 15;
        Settings.General.DisableAntiIdle = true;
        Settings.Providers.ActualExternalProviders = new() { Providers.Url("actual") };
        Settings.Providers.TunnelExternalProviders = new() { Providers.Url("tunnel") };
    }

    protected string BaseFile(string name) => Path.Combine(BaseFolder, name);

    protected string ReadBaseFile(string name) => File.ReadAllText(BaseFile(name));

    protected void WriteBaseFile(string name, string text)
    {
        Directory.CreateDirectory(BaseFolder);
        File.WriteAllText(BaseFile(name), text);
    }

    protected void AnswerBothViews(string? actual, string? tunnel)
    {
        Providers.Answer("actual", actual);
        Providers.Answer("tunnel", tunnel);
    }

    protected MonitorService CreateMonitor() => new(Settings, SettingsService);

    /// <summary>
    /// Starts the monitor, waits for its first pass to write the runtime status file, stops it and
    /// returns the status that pass wrote. Later passes wait 15 s or more, so each call runs one.
    /// </summary>
    protected async Task<string> RunPassAsync(MonitorService monitor)
    {
        var statusFile = BaseFile("ExternalIP_RuntimeStatus.txt");
        File.WriteAllText(statusFile, string.Empty);
        await monitor.StartAsync();
        string? status = null;
        await WaitUntilAsync(() =>
        {
            var lines = File.ReadAllLines(statusFile);
            status = lines.FirstOrDefault(l => l.StartsWith("Status="))?["Status=".Length..];
            return lines.Any(l => l.StartsWith("OutageEndTime="));
        });
        await monitor.StopAsync();
        return status!;
    }

    protected static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 300; i++)
        {
            try
            {
                if (condition()) return;
            }
            catch (IOException)
            {
            }
            await Task.Delay(100);
        }
        throw new TimeoutException("The monitor did not reach the expected state.");
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public virtual void Dispose()
    {
        Providers.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>
/// A plain-text IP provider on 127.0.0.1: each path answers the address a test sets for it, and a
/// path with no address answers 500.
/// </summary>
public sealed class IpProviderServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, string> _answers = new();
    private readonly string _prefix = $"http://127.0.0.1:{MonitorTestBase.FreePort()}/";
    private int _requests;

    public IpProviderServer()
    {
        _listener.Prefixes.Add(_prefix);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int Requests => _requests;

    public string Url(string path) => _prefix + path;

    public void Answer(string path, string? ip)
    {
        if (ip is null) _answers.TryRemove(path, out _);
        else _answers[path] = ip;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            Interlocked.Increment(ref _requests);
            if (_answers.TryGetValue(context.Request.Url!.AbsolutePath.Trim('/'), out var ip))
            {
                var body = Encoding.UTF8.GetBytes(ip + "\n");
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
