// Console host of the Gemini stand-in (GeminiStandInServer.cs): a local imitation of the cloud AI
// API's generateContent and models endpoints, bound to 127.0.0.1 only.
//   dotnet run --project stubs/GeminiStandIn -- [port]
// The port comes from the first argument, else GEMINI_STANDIN_PORT, else 8790. When
// GEMINI_STANDIN_KEY is set only that key is accepted; otherwise any non-blank key is.
using GeminiStandIn;

var portText = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("GEMINI_STANDIN_PORT");
using var server = new GeminiStandInServer(int.TryParse(portText, out var port) ? port : 8790, Environment.GetEnvironmentVariable("GEMINI_STANDIN_KEY"));
Console.WriteLine($"Gemini stand-in listening on {server.BaseUrl} (models: {string.Join(", ", server.Models)}); Ctrl+C stops it.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
