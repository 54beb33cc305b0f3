/*
 * Hosts the web app in memory and stands up a loopback HTTP listener in place of the commission
 * service. The listener records each request into a channel and answers an empty JSON array. The
 * constructor finds the repository root, moves the working directory to src/ and points the app at
 * the listener through environment variables. Tests upload sheets with Upload, then take each
 * captured post with NextPost or check for none with AssertNothingPosted. A post left unread would
 * be taken by the next test's NextPost.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace ExcelTest.OT.Tests;

/// <summary>
/// Every class marked [Collection("app")] shares this one fixture. xUnit runs those classes one
/// after another, so an environment change made in one test does not reach another running at the
/// same time.
/// </summary>
[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}

// The program as Program.cs joins it (started while the test's manifest is in reach), then run from src/ as README starts it, with a commission service on loopback.
public sealed class AppFixture : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly WebApplicationFactory<Program> _factory = new WebApplicationFactory<Program>();

    public HttpClient Client { get; }
    public string Root { get; }
    public string ServiceUrl { get; }
    private readonly Channel<(string Url, string? ApiKey, string Body)> _posts = Channel.CreateUnbounded<(string, string?, string)>();

    public AppFixture()
    {
        Client = _factory.CreateClient();
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries until a folder holds src/ExcelTest.OT.csproj, and that
        // folder becomes Root.
        while (!File.Exists(Path.Combine(dir.FullName, "src", "ExcelTest.OT.csproj")))
            dir = dir.Parent!;
        Root = dir.FullName;
        Directory.SetCurrentDirectory(Path.Combine(Root, "src"));
        ServiceUrl = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(ServiceUrl);
        _listener.Start();
        _ = Listen();
        Environment.SetEnvironmentVariable("ApiKey", "test-key");
        Environment.SetEnvironmentVariable("BackendAPIs_ServiceHost_URL", ServiceUrl);
    }

    /// <summary>
    /// Binding port 0 makes the OS choose a free port, which is released again before the caller
    /// uses it.
    /// </summary>
    public static int FreePort()
    {
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    private async Task Listen()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream);
            // Each request's path and query, its api-key header and its full body go into the
            // unbounded channel, which is never completed, so TryWrite keeps every one.
            _posts.Writer.TryWrite((context.Request.Url!.PathAndQuery, context.Request.Headers["api-key"], await reader.ReadToEndAsync()));
            await context.Response.OutputStream.WriteAsync("[]"u8.ToArray());
            context.Response.Close();
        }
    }

    public async Task<string> Upload(string page, byte[] sheet)
    {
        using var content = new MultipartFormDataContent { { new ByteArrayContent(sheet), "file", "upload.xlsx" } };
        var response = await Client.PostAsync(page, content);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public Task<string> Upload(string page, string dataSheet) =>
        Upload(page, File.ReadAllBytes(Path.Combine(Root, "tests", "ExcelTest.OT.Tests", "data", dataSheet)));

    public async Task<(string Url, string? ApiKey, string Body)> NextPost()
    {
        // If nothing arrives within 10 seconds, ReadAsync throws OperationCanceledException and
        // the test fails.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        return await _posts.Reader.ReadAsync(timeout.Token);
    }

    public async Task AssertNothingPosted()
    {
        // Gives the app one second to post before asserting that the channel is empty.
        await Task.Delay(1000);
        Assert.False(_posts.Reader.TryRead(out _));
    }

    public void Dispose()
    {
        Client.Dispose();
        _factory.Dispose();
        _listener.Close();
    }
}
