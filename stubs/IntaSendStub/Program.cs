// Starts the IntaSend stand-in on its own: dotnet run --project stubs/IntaSendStub -- PORT PUBLIC_KEY
using System;
using IntaSendStub;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
string publicKey = args.Length > 1 ? args[1] : "ISPubKey_test_stub";

using var server = IntaSendStubServer.Start(publicKey, port);
Console.WriteLine($"IntaSend stand-in listening at {server.BaseUrl} (public key {publicKey}); every payment stays PENDING.");
Console.WriteLine($"Point the programs at it with INTASEND_API_URL={server.BaseUrl}. Press Enter to stop.");
Console.ReadLine();
