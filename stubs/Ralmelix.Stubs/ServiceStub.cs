// Stand-in for the local Windows service (RalmelixService, ralmelix-service.exe). It holds NO tunnel:
// it keeps the state a tunnel would have, checks a start request the way the service answers it, tests a
// server by a plain TCP connect and writes its log file. Routes and payloads: see the README.
// Run: Ralmelix.Stubs service <port> [logFolder]; tests create it in-process (Dispose stops it).
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Ralmelix.Stubs;

public sealed class ServiceStub : IDisposable
{
    public const string LogFileName = "ralmelix-service.log";

    private readonly HttpListener listener = new();
    private readonly TaskCompletionSource stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object sync = new();
    private readonly string logPath;
    private string state = "Disconnected";
    private DateTime? startDate;
    private string? nodeIdName;

    public ServiceStub(int port, string logFolder)
    {
        Directory.CreateDirectory(logFolder);
        logPath = Path.Combine(logFolder, LogFileName);
        Log($"starting RPC listener on 127.0.0.1:{port}");
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Serve();
    }

    public Task RunUntilCancelled()
    {
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; Dispose(); };
        Console.WriteLine($"service stand-in on {listener.Prefixes.First()}, log {logPath} (Ctrl+C stops)");
        return stopped.Task;
    }

    public void Dispose()
    {
        listener.Close();
        stopped.TrySetResult();
    }

    private void Log(string line)
    {
        lock (sync)
            File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}\n");
    }

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                return; // stopped
            }
            _ = Task.Run(() => Handle(context));
        }
    }

    private async Task Handle(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var request = context.Request;
            var text = await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync();
            var body = text.Length > 0 ? JObject.Parse(text) : new JObject();
            var route = request.HttpMethod + " " + request.Url!.AbsolutePath;
            Log(route);
            JObject? reply = route switch
            {
                "GET /status" => Status(null),
                "POST /start" => Start(body),
                "POST /stop" => Stop(),
                "POST /test" => await Test(body),
                "POST /log/clear" => ClearLog(),
                _ => null,
            };
            response.StatusCode = reply == null ? 404 : 200;
            response.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(reply?.ToString() ?? "{}");
            await response.OutputStream.WriteAsync(bytes);
        }
        catch (Exception e)
        {
            Log("request failed: " + e.Message);
            response.StatusCode = 500;
        }
        response.Close();
    }

    private JObject Status(string? error)
    {
        lock (sync)
            return new JObject { ["state"] = state, ["start_date"] = startDate, ["node_idname"] = nodeIdName, ["error"] = error };
    }

    // Synchronous like the service: the reply is Connected, or Disconnected with the error code.
    private JObject Start(JObject req)
    {
        var node = req["Node"] as JObject;
        var dns = req["DnsServer"] as JObject;
        string? error =
            string.IsNullOrEmpty((string?)node?["host"]) || (int?)node?["port"] is not (> 0 and < 65536) ? "invalid_node_address"
            : !IPAddress.TryParse((string?)dns?["PrimaryAddress"], out _) ? "invalid_dns_server"
            : (string?)req["VpnMode"] == "Socks" && !CanBindLoopback((int?)req["Socks5Port"] ?? 0) ? "socks_port_in_use"
            : null;
        lock (sync)
        {
            state = error == null ? "Connected" : "Disconnected";
            startDate = error == null ? DateTime.Now : null;
            nodeIdName = error == null ? (string?)node!["idname"] : null;
        }
        Log(error == null ? $"tunnel up (no tunnel in the stand-in): node={nodeIdName}" : "start failed: " + error);

        var reply = Status(error);
        if (error == null && (string?)req["RoutingMode"] == "Smart")
        {
            reply["smart_countries_applied"] = req["SmartCountries"];
            reply["smart_domain_suffix_enabled_applied"] = req["SmartDomainSuffixEnabled"];
        }
        return reply;
    }

    private JObject Stop()
    {
        lock (sync)
        {
            state = "Disconnected";
            startDate = null;
            nodeIdName = null;
        }
        return Status(null);
    }

    private static bool CanBindLoopback(int port)
    {
        try
        {
            var probe = new TcpListener(IPAddress.Loopback, port);
            probe.Start();
            probe.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static async Task<JObject> Test(JObject req)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            using var client = new TcpClient();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await client.ConnectAsync((string)req["Host"]!, (int)req["Port"]!, timeout.Token);
            return new JObject { ["ok"] = true, ["ms"] = watch.ElapsedMilliseconds };
        }
        catch (Exception)
        {
            return new JObject { ["ok"] = false, ["error"] = "unreachable" };
        }
    }

    private JObject ClearLog()
    {
        lock (sync)
            File.WriteAllText(logPath, "");
        return new JObject();
    }
}
