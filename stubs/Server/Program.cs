// Starts the store server stand-in: StoreServer <port> [version]; version is the current app
// version that misc/versions answers for every platform (default 1).
using System;
using System.Threading;

int port = int.Parse(args[0]);
int version = args.Length > 1 ? int.Parse(args[1]) : 1;
StoreServer server = new StoreServer(port, version);
server.Start();
Console.WriteLine("Store server stand-in listening on " + server.Url + " (app version " + version + ")");
Thread.Sleep(Timeout.Infinite);
