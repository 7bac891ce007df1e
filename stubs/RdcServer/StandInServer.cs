// A stand-in of the COM server behind ControlApiClass, for this OS, which has no COM. It keeps the
// settings, walks the connection states and calls the advised sinks itself; it also does for the
// OnStateChange event what the COM runtime does for a COM object.
namespace RdcServer
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using RdcServerLib;

    public class StandInServer : ControlApi, IConnectionPointContainer, IConnectionPoint, IDisposable
    {
        private const int CONNECT_E_NOCONNECTION = unchecked((int)0x80040200);
        private readonly Dictionary<int, object> sinks = new Dictionary<int, object>();
        private int lastCookie;
        private ServerSettings settings;
        private ServerState state;
        private string stateInfo = "";
        private _IControlApiEvents_Event provider;

        public void GetServerSettings(out ServerSettings ServerSettings) => ServerSettings = settings;

        public void SetServerSettings(ServerSettings ServerSettings) => settings = ServerSettings;

        public void Connect()
        {
            Raise(ServerState.CONNECTING, "connecting");
            if (string.IsNullOrEmpty(settings.userName))
            {
                Raise(ServerState.DISCONNECTED, "the user name is missing");
                return;
            }
            Raise(ServerState.LOGGING_IN, "logging in as " + settings.userName);
            Raise(ServerState.LOGGED_IN, "logged in as " + settings.userName);
        }

        public void Disconnect() => Raise(ServerState.DISCONNECTED, "disconnected");

        public void GetState(out ServerState state, out string stateInfo)
        {
            state = this.state;
            stateInfo = this.stateInfo;
        }

        public string GetServerName() => Environment.MachineName;

        public string GetXmppServerHostname()
        {
            string user = settings.userName ?? "";
            int at = user.IndexOf('@');
            return at < 0 ? "" : user.Substring(at + 1);
        }

        public int GetRdpPortNumber() => settings.allowRdp != 0 ? 3389 : 0;

        public string GetTargetAddress() => settings.userName + "/" + GetServerName();

        private void Raise(ServerState newState, string info)
        {
            state = newState;
            stateInfo = info;
            foreach (object sink in new List<object>(sinks.Values))
                ((_IControlApiEvents)sink).OnStateChange(newState, info);
        }

        // The COM runtime hands a COM object's event to the provider that the ComEventInterface
        // attribute names, one provider per object, with the object as its connection point container.
        public event _IControlApiEvents_OnStateChangeEventHandler OnStateChange
        {
            add => Provider().OnStateChange += value;
            remove => Provider().OnStateChange -= value;
        }

        private _IControlApiEvents_Event Provider()
        {
            if (provider == null)
            {
                Type type = typeof(_IControlApiEvents_Event).GetCustomAttribute<ComEventInterfaceAttribute>().EventProvider;
                provider = (_IControlApiEvents_Event)Activator.CreateInstance(type, this);
            }
            return provider;
        }

        // Releasing the object: the runtime disposes its event provider.
        public void Dispose() => (provider as IDisposable)?.Dispose();

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (riid != typeof(_IControlApiEvents).GUID)
                throw new COMException("no such connection point", CONNECT_E_NOCONNECTION);
            ppCP = this;
        }

        /// <summary>
        /// Any object is accepted here, whereas a COM connection point refuses a sink that lacks
        /// the outgoing interface with CONNECT_E_CANNOTCONNECT; in this stub such a sink fails only
        /// later, at the cast in Raise.
        /// </summary>
        public void Advise(object pUnkSink, out int pdwCookie)
        {
            pdwCookie = ++lastCookie;
            sinks.Add(pdwCookie, pUnkSink);
        }

        public void Unadvise(int dwCookie)
        {
            if (!sinks.Remove(dwCookie))
                throw new COMException("no such connection", CONNECT_E_NOCONNECTION);
        }

        /// <summary>
        /// These four methods throw NotImplementedException in this stub, whereas a COM connection
        /// point gives its enumerators, its interface ID and its container.
        /// </summary>
        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) => throw new NotImplementedException();

        public void GetConnectionInterface(out Guid pIID) => throw new NotImplementedException();

        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) => throw new NotImplementedException();

        public void EnumConnections(out IEnumConnections ppEnum) => throw new NotImplementedException();
    }
}
