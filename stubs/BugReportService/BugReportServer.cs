// Stand-in for the bug-report upload service that brivezo.utils.LogUploadService talks to (not reachable
// here). A small HTTP server on loopback doing the three steps for real: prefetch hands out a put URL on
// itself, PUT stores the body, report/create accepts only a stored, unexpired upload with the same md5.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace BugReportService;

public sealed class BugReportServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, (string Md5, DateTime Issued)> _prefetched = new();

    public string BaseUrl { get; }
    public TimeSpan PutUrlLifetime { get; set; } = TimeSpan.FromMinutes(10);
    public TimeSpan UploadLifetime { get; set; } = TimeSpan.FromHours(1);
    public ConcurrentDictionary<string, (byte[] Body, DateTime Stored)> Uploads { get; } = new();
    public ConcurrentQueue<Dictionary<string, string?>> Reports { get; } = new();

    public BugReportServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try { await HandleAsync(ctx); }
            catch { ctx.Response.StatusCode = 500; }
            ctx.Response.Close();
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        using var body = new MemoryStream();
        await req.InputStream.CopyToAsync(body);
        string path = req.Url!.AbsolutePath;

        if (req.HttpMethod == "POST" && path == "/ai/file/device/prefetch/put")
        {
            var fields = Fields(body.ToArray());
            string service = fields.GetValueOrDefault("service") ?? "";
            if (service.Length == 0 || service.Length >= 33 || string.IsNullOrEmpty(fields.GetValueOrDefault("md5")))
            {
                await Json(ctx, new { code = 1001, error_message = "service must be 1 to 32 characters and md5 given" });
                return;
            }
            string key = $"bugs/{fields.GetValueOrDefault("cid")}/{Guid.NewGuid():N}.{fields.GetValueOrDefault("ext")}";
            _prefetched[key] = (fields["md5"]!, DateTime.UtcNow);
            await Json(ctx, new { code = 1000, data = new { bucket_name = "bug-reports", object_key = key, put_url = $"{BaseUrl}/upload/{key}" } });
        }
        else if (req.HttpMethod == "PUT" && path.StartsWith("/upload/"))
        {
            string key = path["/upload/".Length..];
            if (!_prefetched.TryGetValue(key, out var issued) || DateTime.UtcNow - issued.Issued > PutUrlLifetime)
            {
                ctx.Response.StatusCode = 403;
                return;
            }
            Uploads[key] = (body.ToArray(), DateTime.UtcNow);
        }
        else if (req.HttpMethod == "POST" && path == "/ai/bugs/report/create")
        {
            var fields = Fields(body.ToArray());
            string key = fields.GetValueOrDefault("object_key") ?? "";
            if (!Uploads.TryGetValue(key, out var upload) || DateTime.UtcNow - upload.Stored > UploadLifetime)
                await Json(ctx, new { code = 1002, error_message = "no such upload" });
            else if (_prefetched[key].Md5 != fields.GetValueOrDefault("md5"))
                await Json(ctx, new { code = 1003, error_message = "md5 mismatch" });
            else
            {
                Reports.Enqueue(fields);
                await Json(ctx, new { code = 1000 });
            }
        }
        else ctx.Response.StatusCode = 404;
    }

    private static Dictionary<string, string?> Fields(byte[] json) =>
        JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!
            .ToDictionary(kv => kv.Key, kv => kv.Value.ValueKind == JsonValueKind.Null ? null : kv.Value.ToString());

    private static async Task Json(HttpListenerContext ctx, object value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value));
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose() => _listener.Close();
}
