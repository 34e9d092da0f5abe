using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

// Tests point XDG_DATA_HOME, the local application data folder on Linux, at folders of their own,
// so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NewsDesk.Tests;

/// <summary>
/// A temporary folder of its own; Use() makes it the local application data folder, which
/// DatabaseService and SettingsManager read when they pick their paths.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("newsdesk-").FullName;

    public TempFolder Use()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path);
        return this;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }

    /// <summary>
    /// On a two-core machine the thread pool stalled now and then for over half a second, so a
    /// device's queued file write ran after the other device's watcher had read the file empty.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void WidenThreadPool() => ThreadPool.SetMinThreads(16, 16);

    public static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        for (int i = 0; i < 100 && !await condition(); i++) await Task.Delay(100);
        Assert.True(await condition());
    }
}

/// <summary>
/// Serves fixed documents by path on 127.0.0.1 at a free port; unknown paths answer 404.
/// </summary>
public sealed class TestHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string BaseUrl { get; }

    public TestHttpServer(Dictionary<string, string> documents)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                if (documents.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body))
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
