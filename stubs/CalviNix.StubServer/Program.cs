// Stand-in for the CalviNix server, which cannot be had here. Run:
//   dotnet run --project stubs/CalviNix.StubServer -- --urls http://127.0.0.1:5080
CalviNix.StubServer.StubHost.Build(args).Run();
