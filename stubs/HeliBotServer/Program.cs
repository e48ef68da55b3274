// Stand-in for the HELIBOT web service: `dotnet run --project stubs/HeliBotServer -- --models DIR --releases DIR [--port 5080]`.
HeliBotServer.Service.Build(args).Run();
