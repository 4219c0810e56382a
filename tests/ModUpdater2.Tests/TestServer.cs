/*
 * Gives the test assembly a private config folder and a local HTTP stub. TestProfile runs once
 * when the assembly loads and points XDG_CONFIG_HOME at a fresh temp folder, so SessionStore reads
 * and writes there. TestServer then serves canned answers on a free loopback port and saves its
 * URL as api_base.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using ModUpdater2.Services;

namespace ModUpdater2.Tests;

/// <summary>Points SessionStore at a throwaway profile before any test touches it.</summary>
internal static class TestProfile
{
    /// <summary>
    /// The GUID makes the folder unique to each test run.
    /// </summary>
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "mu2-tests-" + Guid.NewGuid().ToString("N"));
    public static string AppDir => Path.Combine(ConfigHome, "ModUpdater2");

    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath gives "" for a folder that does not exist, so it is created first.
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
    }
}

/// <summary>
/// The community API on 127.0.0.1: answers each path from Routes and records every request. The
/// api_base setting is pointed at it.
/// </summary>
internal sealed class TestServer : IDisposable
{
    public record Request(string Method, string Path, string? Authorization, string Body);

    private readonly HttpListener _listener = new();
    public string Url { get; }
    public Dictionary<string, (int Status, string Body)> Routes { get; } = new();
    public List<Request> Requests { get; } = new();

    public TestServer()
    {
        // Binding to port 0 lets the system pick a free port, which is read back and released so
        // that HttpListener, which needs a fixed prefix, can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
        SessionStore.SaveSettings(new Dictionary<string, object> { ["api_base"] = Url });
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // Closing the listener in Dispose makes GetContextAsync throw, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var path = ctx.Request.Url!.AbsolutePath;
            var body = await reader.ReadToEndAsync();
            // Locked because this loop runs on a pool thread while tests read Requests.
            lock (Requests) Requests.Add(new Request(ctx.Request.HttpMethod, path, ctx.Request.Headers["Authorization"], body));
            // Routes are matched on the path alone, without the query string; an unknown path gets
            // 404 with an empty body.
            var (status, answer) = Routes.TryGetValue(path, out var r) ? r : (404, "");
            var bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
