// Console host of the invoice registry Web-API stand-in (NtaWebApiStandInServer.cs): a local
// imitation of the tax agency's /1/num lookup, bound to 127.0.0.1 only, answering from registry.json.
//   dotnet run --project stubs/NtaWebApiStandIn -- [port]
// The port comes from the first argument, else NTA_STANDIN_PORT, else 8791. When NTA_STANDIN_APP_ID
// is set only that application id is accepted; otherwise any non-blank id is. Point the program at
// it with AIACCOUNTING_NTA_WEBAPI_URL=http://127.0.0.1:<port>.
using NtaWebApiStandIn;

var portText = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("NTA_STANDIN_PORT");
using var server = new NtaWebApiStandInServer(int.TryParse(portText, out var port) ? port : 8791, Environment.GetEnvironmentVariable("NTA_STANDIN_APP_ID"));
Console.WriteLine($"Invoice registry Web-API stand-in listening on {server.BaseUrl} ({server.RegistryPath}); Ctrl+C stops it.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
