// Stand-in for the vendor's update server. Start it with
//   dotnet run --project stubs/update-server -- <folder> <port>
// and point the program at it with GALBEVEL_UPDATE_MANIFEST_URL=http://127.0.0.1:<port>/update.json.
// The folder holds update-template.json (the manifest without downloadUrl and sha256, plus
// "package": the installer's file name) and the installer files.
using UpdateServerStub;

if (args.Length != 2 || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("usage: update-server <folder> <port>");
    return 2;
}

using var server = new UpdateServer(args[0], port);
server.Start();
Console.WriteLine($"Serving {Path.GetFullPath(args[0])} at {server.ManifestUrl} (Ctrl+C stops)");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
return 0;
