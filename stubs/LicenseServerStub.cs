// Stand-in for the Beta licence server, for the tests only: it is not the real server, and it
// refuses every key. It never answers ok.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace CyvoBex;

/// <summary>
/// Listens on 127.0.0.1 and a free port, reads each posted activation request and refuses it with
/// the code given at creation.
/// </summary>
public sealed class LicenseServerStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _refusalCode;

    public LicenseServerStub(string refusalCode = "key_not_found")
    {
        _refusalCode = refusalCode;
        Url = $"http://127.0.0.1:{FindFreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }

    /// <summary>
    /// The license_key and machine_hash of each request, in arrival order.
    /// </summary>
    public ConcurrentQueue<(string LicenseKey, string MachineHash)> Requests { get; } = new();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            using (var request = JsonDocument.Parse(await reader.ReadToEndAsync()))
            {
                Requests.Enqueue((
                    request.RootElement.GetProperty("license_key").GetString() ?? "",
                    request.RootElement.GetProperty("machine_hash").GetString() ?? ""));
            }

            byte[] body = JsonSerializer.SerializeToUtf8Bytes(new
            {
                ok = false,
                code = _refusalCode,
                message = "Licencia rechazada por el servidor de pruebas."
            });

            context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    /// <summary>
    /// A port that was free a moment ago on 127.0.0.1.
    /// </summary>
    public static int FindFreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        _listener.Close();
    }
}
