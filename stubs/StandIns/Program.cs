// Stand-in servers for the outside parties MelreRix talks to, which can't be had here:
// the QQ official bot platform, the account server, the AI providers and the read-aloud TTS.
// Start: dotnet run --project stubs/StandIns -- --urls http://127.0.0.1:5080
StandIns.StandInHost.Build(args).Run();
