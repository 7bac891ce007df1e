// Drives the control API as a caller would. On Windows this line is `new ControlApi()`; this OS
// has no COM, so the stand-in of the server in stubs/ takes its place.
using System;
using RdcServerLib;

ControlApi api = new RdcServer.StandInServer();
api.OnStateChange += (newState, stateInfo) => Console.WriteLine($"state change: {newState} ({stateInfo})");

api.GetServerSettings(out ServerSettings settings);
settings.userName = args.Length > 0 ? args[0] : "";
settings.password = args.Length > 1 ? args[1] : "";
settings.allowRdp = 1;
api.SetServerSettings(settings);
api.GetServerSettings(out settings);
Console.WriteLine($"settings: user {settings.userName}, password {new string('*', settings.password.Length)}, allowRdp {settings.allowRdp}");

api.Connect();
api.GetState(out ServerState state, out string info);
Console.WriteLine($"state: {state} ({info})");
Console.WriteLine($"server name: {api.GetServerName()}");
Console.WriteLine($"XMPP server: {api.GetXmppServerHostname()}");
Console.WriteLine($"RDP port: {api.GetRdpPortNumber()}");
Console.WriteLine($"target address: {api.GetTargetAddress()}");

api.Disconnect();
api.GetState(out state, out info);
Console.WriteLine($"state: {state} ({info})");
