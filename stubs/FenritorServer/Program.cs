// STAND-IN: an in-memory replacement for the Fenritor data service, written from the client's
// calls (see README.md). It keeps everything in memory and listens on 127.0.0.1 only.
// Usage: dotnet run --project stubs/FenritorServer -- http://127.0.0.1:5080

var url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
var app = FenritorServer.StandIn.Build(url);
app.Run();
