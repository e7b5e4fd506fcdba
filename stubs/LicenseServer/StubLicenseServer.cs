// Stand-in for the licence backend (the Edge Functions under /functions/v1/ that LicenseService
// calls). It listens on loopback only and refuses every call: no licence, no trial, no session.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RalviLia.Stubs.LicenseServer;

public sealed class StubLicenseServer : IDisposable
{
    /// <summary>The one answer to every request.</summary>
    public const string Refusal = "{\"ok\":false,\"reason\":\"no_license\"}";

    private readonly HttpListener _listener;
    private readonly Task _loop;

    /// <summary>Base address, e.g. http://127.0.0.1:5123 (no trailing slash).</summary>
    public string Address { get; }

    /// <summary>Called with "METHOD path" for each request served.</summary>
    public Action<string>? Log { get; set; }

    private StubLicenseServer(HttpListener listener, string address)
    {
        _listener = listener;
        Address = address;
        _loop = Task.Run(ServeAsync);
    }

    /// <summary>Starts on 127.0.0.1:<paramref name="port"/>; 0 picks a free port.</summary>
    public static StubLicenseServer Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var address = $"http://127.0.0.1:{port}";
        var listener = new HttpListener();
        listener.Prefixes.Add(address + "/");
        listener.Start();
        return new StubLicenseServer(listener, address);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; } // stopped
            try
            {
                using (var reader = new StreamReader(ctx.Request.InputStream))
                    await reader.ReadToEndAsync();
                Log?.Invoke($"{ctx.Request.HttpMethod} {ctx.Request.Url?.AbsolutePath}");
                var body = Encoding.UTF8.GetBytes(Refusal);
                ctx.Response.StatusCode = 403;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
            catch { try { ctx.Response.Abort(); } catch { } }
        }
    }

    public void Stop() => Dispose();

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
        try { _loop.Wait(TimeSpan.FromSeconds(2)); } catch { }
    }
}
