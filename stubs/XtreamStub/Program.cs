// Stand-in for an Xtream Codes IPTV panel (the host this program signs in to): serves a folder
// of videos and images on loopback. Usage: XtreamStub <folder> <username> <password> [port]
using XtreamStub;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: XtreamStub <folder> <username> <password> [port]");
    return 1;
}

using var server = new XtreamServer(args[0], args[1], args[2]);
server.Start(args.Length > 3 ? int.Parse(args[3]) : 0);
Console.WriteLine($"Xtream stand-in serving {Path.GetFullPath(args[0])} at {server.Url} (Ctrl+C stops it)");
// Task.Delay never completes here, so the process runs until it is killed.
await Task.Delay(Timeout.Infinite);
return 0;
