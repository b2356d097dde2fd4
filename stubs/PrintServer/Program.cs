// Stand-in for the asset-register server, which can't be had here: the device API the print agent
// calls (pairing, bootstrap, print jobs, progress, completion) and the update manifest, with its
// state in memory from seed.json. Not the real server.
// Start: dotnet run --project stubs/PrintServer -- --urls http://127.0.0.1:5080
PrintServer.StubServer.Build(args).Run();
