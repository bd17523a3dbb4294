// Stand-in for the licence server: runs RefusingLicenseServer from the command line.
// Usage: dotnet run --project stubs/LicenseServer [url], default http://127.0.0.1:8090/
using LicenseServer;

var url = args.Length > 0 ? args[0] : RefusingLicenseServer.DefaultUrl;
using var listener = RefusingLicenseServer.Start(url);
Console.WriteLine($"Licence server stand-in listening on {url}; it refuses every request. Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);
