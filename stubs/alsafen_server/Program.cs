// Stand-in of the outside server the program names with VIBEDAW_LICENSE_SERVER (see README.md).
// Usage, from this folder: dotnet run -- PORT
// It listens on 127.0.0.1:PORT, serves appcast.xml from the current folder and stores crash
// reports in its crash-reports/ folder.
using AlsaFen.Stubs;

if (args.Length < 1 || !int.TryParse(args[0], out var port) || port is < 1 or > 65535)
{
    Console.Error.WriteLine("Usage: dotnet run -- PORT   (run in stubs/alsafen_server)");
    return 2;
}
var folder = Directory.GetCurrentDirectory();
var app = ServerStandIn.Create(port, folder);
Console.WriteLine($"Server stand-in on http://127.0.0.1:{port}; appcast {ServerStandIn.AppcastPath(folder)}; crash reports in {ServerStandIn.CrashFolder(folder)}");
await app.RunAsync();
return 0;
