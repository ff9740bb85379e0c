// STAND-IN: this is not the Mimeto marketplace server. It is a small replacement that serves every
// path the desk's Api and TrueMark call (plus «Честный ЗНАК» and the local marking module), from
// seed.json and in-memory state, so that the desk and its tests run without the real server.
// Start: dotnet run --project stubs/MimetoServer -- --urls http://127.0.0.1:5080
MimetoServer.Stub.Build(args).Run();
