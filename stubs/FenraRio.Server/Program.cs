// Stand-in for the relay server, which is not part of this code: just enough for the client to run.
FenraRio.Server.RelayServer.Build(args).Run();
