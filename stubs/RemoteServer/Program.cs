// Stand-in for the PRIDENEX LAN inference server: `dotnet run --project stubs/RemoteServer -- <model.hmodel> [--port 47810]`.
return 0;
