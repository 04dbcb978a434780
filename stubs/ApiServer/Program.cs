// Starts the backend stand-in: ApiServer <port> [installer artifact file]
ApiServer.BackendStandIn.Create(int.Parse(args[0]), args.Length > 1 ? args[1] : null, Console.Out).Run();
