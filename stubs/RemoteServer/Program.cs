// Stand-in for the PRIDENEX LAN inference server, which is not part of this repository:
//   dotnet run --project stubs/RemoteServer -- <model.hmodel> [--port 47810] [--listen 127.0.0.1] [--name NAME]
// It loads the model with the project's local Gemma, prints the token a client types, announces itself to
// PRIDENEXBeacon searches and answers BrateNex's RemoteModel until Ctrl+C.
using System.Net;
using PRIDENEX.Remote;

string? option(string name) => Array.IndexOf(args, name) is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;
if (args.Length == 0 || !File.Exists(args[0]) && !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: RemoteServer <model.hmodel> [--port 47810] [--listen 127.0.0.1] [--name NAME]");
    return 2;
}
var endpoint = new IPEndPoint(IPAddress.Parse(option("--listen") ?? "127.0.0.1"), int.Parse(option("--port") ?? PRIDENEXLink.Port.ToString()));
var token = PRIDENEXLink.Fresh();
using var server = await RemoteServer.Server.StartAsync(args[0], token, endpoint, option("--name"));
Console.WriteLine($"Listening on {endpoint.Address}:{server.Port}, beacon on UDP {PRIDENEXBeacon.Port}.");
Console.WriteLine($"Token: {token}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
