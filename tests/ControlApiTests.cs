/*
 * Tests ControlApi's state reporting, its settings round trip, its name and address queries and
 * its OnStateChange subscriptions, each on a fresh StandInServer object used through the
 * ControlApi type. Every test calls Api first, so settings are in place before Connect or any
 * query reads them. Event tests record what handlers receive after Connect or Disconnect. Two of
 * them expect an exception while a handler is being removed, then check that the removal still
 * took effect.
 */
using System;
using System.Collections.Generic;
using RdcServer;
using RdcServerLib;
using Xunit;

public class ControlApiTests
{
    // In place of `new ControlApi()`, which needs COM: the stand-in server, with a user set.
    private static ControlApi Api(string userName = "alice@example.org")
    {
        ControlApi api = new StandInServer();
        // allowRdp is 1 here, which the RDP port queries in later tests rely on.
        api.SetServerSettings(new ServerSettings { userName = userName, allowRdp = 1 });
        return api;
    }

    private static string States(ControlApi api)
    {
        // Joining state and info lets one assertion check the state and the reason for it.
        api.GetState(out ServerState state, out string stateInfo);
        return state + " " + stateInfo;
    }

    [Fact]
    public void ConnectLogsInAndDisconnectGoesBack()
    {
        ControlApi api = Api();
        api.Connect();
        Assert.Equal("LOGGED_IN logged in as alice@example.org", States(api));
        api.Disconnect();
        Assert.Equal("DISCONNECTED disconnected", States(api));
    }

    [Fact]
    public void GetStateTellsWhyAConnectFailed()
    {
        // An empty user name makes Connect end in DISCONNECTED with a reason, rather than
        // throwing.
        ControlApi api = Api("");
        api.Connect();
        Assert.Equal("DISCONNECTED the user name is missing", States(api));
    }

    [Fact]
    public void NameAndAddressQueriesFollowTheSettings()
    {
        ControlApi api = Api();
        Assert.Equal(Environment.MachineName, api.GetServerName());
        // The host name is the part of the user name after the at sign.
        Assert.Equal("example.org", api.GetXmppServerHostname());
        Assert.Equal(3389, api.GetRdpPortNumber());
        // The target address is the user name, a slash, then the machine name.
        Assert.Equal("alice@example.org/" + Environment.MachineName, api.GetTargetAddress());
    }

    [Fact]
    public void SettingsAreReadBackAsSet()
    {
        ControlApi api = Api();
        var settings = new ServerSettings { userName = "bob@example.org", password = "pw", proxy = ProxyType.PROXY_SOCKS5, proxyHost = "proxy.example.org", proxyPort = 1080, proxyReqAuth = 1, vncPort = 5900 };
        api.SetServerSettings(settings);
        api.GetServerSettings(out ServerSettings read);
        Assert.Equal(settings, read);
        // These settings leave allowRdp at its default of 0, so the RDP port reads 0 instead of
        // the 3389 seen when Api sets allowRdp to 1.
        Assert.Equal(0, api.GetRdpPortNumber());
    }

    // The provider asks the container for the connection point of _IControlApiEvents by its IID;
    // the stand-in refuses any other, so this also fails when that IID is wrong.
    [Fact]
    public void EachStateChangeReachesTheHandler()
    {
        ControlApi api = Api();
        var seen = new List<string>();
        api.OnStateChange += (state, info) => seen.Add(state + " " + info);
        api.Connect();
        api.Disconnect();
        // Connect passes through connecting and logging in before logged in, and each step reaches
        // the handler in that order.
        Assert.Equal(new[] { "CONNECTING connecting", "LOGGING_IN logging in as alice@example.org", "LOGGED_IN logged in as alice@example.org", "DISCONNECTED disconnected" }, seen);
    }

    [Fact]
    public void RemovingOneHandlerLeavesTheOtherAndTheLastIsUnadvised()
    {
        ControlApi api = Api();
        var seen = new List<string>();
        _IControlApiEvents_OnStateChangeEventHandler first = (state, info) => seen.Add("first " + state);
        _IControlApiEvents_OnStateChangeEventHandler second = (state, info) => seen.Add("second " + state);
        api.OnStateChange += first;
        api.OnStateChange += second;
        api.OnStateChange -= first;
        api.Disconnect();
        // Only the handler still subscribed is told.
        Assert.Equal(new[] { "second DISCONNECTED" }, seen);

        // The last sink is unadvised first; the exception after it is Marshal.ReleaseComObject's,
        // which the absent COM runtime does not support on this OS.
        Assert.Throws<PlatformNotSupportedException>(() => api.OnStateChange -= second);
        api.Disconnect();
        // With no handler left, Disconnect adds nothing and seen keeps its one entry.
        Assert.Single(seen);
        api.OnStateChange += first;
        api.Disconnect();
        // A handler added after the last one was unadvised is told again.
        Assert.Equal(new[] { "second DISCONNECTED", "first DISCONNECTED" }, seen);
    }

    [Fact]
    public void RemovingAHandlerNeverAddedChangesNothing()
    {
        ControlApi api = Api();
        var seen = new List<string>();
        _IControlApiEvents_OnStateChangeEventHandler never = (state, info) => seen.Add("never");
        api.OnStateChange -= never;
        api.OnStateChange += (state, info) => seen.Add("added");
        // Removing an unknown handler after a real one was added leaves the real one in place.
        api.OnStateChange -= never;
        api.Disconnect();
        Assert.Equal(new[] { "added" }, seen);
    }

    [Fact]
    public void AHandlerAddedTwiceIsToldTwiceUntilRemovedOnce()
    {
        ControlApi api = Api();
        int told = 0;
        _IControlApiEvents_OnStateChangeEventHandler handler = (state, info) => told++;
        api.OnStateChange += handler;
        api.OnStateChange += handler;
        api.Disconnect();
        // The same handler added twice is told twice per change, so told goes from 0 to 2.
        Assert.Equal(2, told);
        api.OnStateChange -= handler;
        api.Disconnect();
        // One removal leaves one registration, so told rises by one, from 2 to 3.
        Assert.Equal(3, told);
    }

    [Fact]
    public void DisposeUnadvisesEverySink()
    {
        var server = new StandInServer();
        ControlApi api = server;
        int told = 0;
        api.OnStateChange += (state, info) => told++;
        api.OnStateChange += (state, info) => told++;
        // Every sink is unadvised first; the exception after it is the absent COM runtime's.
        Assert.Throws<PlatformNotSupportedException>(() => server.Dispose());
        api.Disconnect();
        // Neither handler runs after Dispose, so told stays 0.
        Assert.Equal(0, told);
    }
}
