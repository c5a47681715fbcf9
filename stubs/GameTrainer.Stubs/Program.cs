// Stand-in for the servers SoloTweak talks to and that can't be had here: the community catalog,
// the licence server (it refuses every key), the telemetry collector and the update file host.
// Not the real services: a small local replacement for development and tests, bound to loopback.
using GameTrainer.Stubs;

var url = args.FirstOrDefault(a => a.StartsWith("http://", StringComparison.Ordinal)) ?? "http://127.0.0.1:5080";
var data = Environment.GetEnvironmentVariable("STANDIN_DATA") ?? Path.Combine(Path.GetTempPath(), "solotweak-standin");
var app = StandIn.Build(url, data);
Console.WriteLine($"SoloTweak stand-in listening on {url} (data in {data})");
app.Run();
