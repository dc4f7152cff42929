/*
 * Starts the stand-in for the support service ("Диспетчер"), which cannot be had here:
 * dotnet run --project stubs/SupportService [-- --urls http://127.0.0.1:5080]
 * [--token-lifetime SECONDS] [--ping-interval SECONDS]. Without --urls it listens on
 * http://127.0.0.1:5080.
 */
CalsaZa.Stubs.SupportService.SupportServiceStub.Build(args).Run();
