// Stand-in for the tax agency's invoice registry Web-API (適格請求書発行事業者公表システム Web-API) as
// TaxCalculator.VerifyTNumberViaNtaWebApiAsync calls it, written from that caller. It listens on
// 127.0.0.1 and serves
//   GET /1/num?id=APP_ID&number=T1234567890123[,T…]&type=21&history=0|1
// from a registry file in the public API's JSON shape (registry.json beside the assembly): the rows
// whose registratedNumber is asked for (history=0: only rows with latest "1"), renumbered, with
// count/divideNumber/divideSize; an unknown number gives count "0" and an empty announcement list.
// A missing or blank id (or one other than the accepted id) gets 403; a malformed number, a type
// other than 21 (JSON) or a history other than 0/1 gets 400; any other route 404.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NtaWebApiStandIn;

public sealed class NtaWebApiStandInServer : IDisposable
{
    private static readonly Regex NumberRegex = new(@"^T\d{13}$");
    private static readonly JsonSerializerOptions WriteOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly HttpListener _listener = new();
    private readonly string? _acceptedAppId;
    private readonly JsonObject _registry;

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    public string RegistryPath { get; }

    /// <summary>Starts serving at once. Port 0 picks a free port; a null id accepts any non-blank id.</summary>
    public NtaWebApiStandInServer(int port = 0, string? acceptedAppId = null, string? registryPath = null)
    {
        RegistryPath = registryPath ?? Path.Combine(AppContext.BaseDirectory, "registry.json");
        _registry = JsonNode.Parse(File.ReadAllText(RegistryPath), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.AsObject();
        _acceptedAppId = string.IsNullOrWhiteSpace(acceptedAppId) ? null : acceptedAppId;
        Port = port > 0 ? port : FreePort();
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var q = ctx.Request.QueryString;
        var id = q["id"];
        var numbers = (q["number"] ?? string.Empty).Split(',', StringSplitOptions.TrimEntries);
        var history = q["history"] ?? "0";
        var (status, body) =
            ctx.Request.HttpMethod != "GET" || ctx.Request.Url!.AbsolutePath.TrimEnd('/') != "/1/num" ? Error(404, "指定されたURLは存在しません。")
            : string.IsNullOrWhiteSpace(id) || (_acceptedAppId != null && id.Trim() != _acceptedAppId) ? Error(403, "アプリケーションIDが正しくありません。")
            : numbers.Length is 0 or > 10 || !numbers.All(NumberRegex.IsMatch) ? Error(400, "登録番号の指定が正しくありません。")
            : q["type"] != "21" ? Error(400, "このスタンドインが返せる応答形式は 21 (JSON) だけです。")
            : history is not ("0" or "1") ? Error(400, "履歴等取得条件の指定が正しくありません。")
            : (200, Lookup(numbers, history == "1"));

        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString(WriteOptions));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=UTF-8";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    private JsonObject Lookup(string[] numbers, bool withHistory)
    {
        var rows = _registry["announcement"]!.AsArray().OfType<JsonObject>().ToList();
        var found = new JsonArray();
        foreach (var number in numbers)
        {
            foreach (var row in rows.Where(r => (string?)r["registratedNumber"] == number && (withHistory || (string?)r["latest"] == "1")))
            {
                var copy = row.DeepClone().AsObject();
                copy["sequenceNumber"] = (found.Count + 1).ToString();
                found.Add(copy);
            }
        }
        return new JsonObject
        {
            ["lastUpdateDate"] = (string?)_registry["lastUpdateDate"] ?? DateTime.Today.ToString("yyyy-MM-dd"),
            ["count"] = found.Count.ToString(),
            ["divideNumber"] = "1",
            ["divideSize"] = "1",
            ["announcement"] = found
        };
    }

    private static (int, JsonObject) Error(int code, string message) =>
        (code, new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["code"] = code.ToString(), ["message"] = message }) });

    public void Dispose() => _listener.Close();
}
