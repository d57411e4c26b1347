// Stand-in web APIs for Selrilix on 127.0.0.1 (see StandInServer). Started by hand with
// `dotnet run --project stubs/StandIns [url]`; the tests start it in-process.
using Selrilix.StandIns;

var app = StandInServer.Create(args.Length > 0 ? args[0] : "http://127.0.0.1:5199");
app.Run();
