// Runs the releases stand-in (ReleasesServer.cs) until it is stopped:
//   mono Releases.exe <folder> <port>   then start the launcher with TORRINIX_RELEASES_API=http://127.0.0.1:<port>/releases/latest
using var server = new ReleasesServer(Path.GetFullPath(args[0]), int.Parse(args[1]));
Console.WriteLine("serving " + server.Api);
Thread.Sleep(Timeout.Infinite);
