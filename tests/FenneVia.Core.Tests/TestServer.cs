/*
 * Runs a throwaway HTTP server for tests. The constructor finds a free loopback port, starts an
 * HttpListener on it and leaves the request loop running on the thread pool. Each request's path
 * and URL-decoded body are recorded before the test's handler answers it. Dispose closes the
 * listener, which ends the loop, and the api collection keeps tests that share HIMNARIO_API_URL
 * from running at once.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FenneVia.Core.Tests;

/// <summary>An HttpListener on 127.0.0.1 that answers with the test's own handler and records
/// each request's path and form body.</summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<string, string, (int Status, byte[] Body)> _answer;
    public List<(string Path, string Body)> Requests { get; } = new();
    public string Url { get; }

    public TestServer(Func<string, string, (int, byte[])> answer)
    {
        _answer = answer;
        // Port 0 lets the system choose a free port, which is released again before HttpListener
        // claims it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public static TestServer Text(Func<string, string, (int, string)> answer) =>
        new((path, body) => { var (status, text) = answer(path, body); return (status, Encoding.UTF8.GetBytes(text)); });

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener makes GetContextAsync throw, and that ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(context.Request.InputStream);
            // Decoding lets tests look for plain pairs such as words=[1,2.5].
            var body = WebUtility.UrlDecode(await reader.ReadToEndAsync());
            var path = context.Request.Url!.PathAndQuery;
            // The loop adds requests on a pool thread while a test may read the list, hence the
            // lock.
            lock (Requests) Requests.Add((path, body));
            var (status, bytes) = _answer(path, body);
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>Tests that point HIMNARIO_API_URL at their own server run one at a time.</summary>
[CollectionDefinition("api", DisableParallelization = true)]
public sealed class ApiCollection;
