/*
 * Declares the managed view of a COM server-control component so .NET code can drive it and hear
 * its state changes. Creating ControlApi yields ControlApiClass, whose extern members the runtime
 * forwards to the COM object through IControlApi. State notifications arrive on the
 * _IControlApiEvents source interface, and _IControlApiEvents_SinkHelper passes each one to a
 * managed delegate. Settings cross the boundary as the ServerSettings struct, whose strings are
 * BSTRs.
 */
namespace RdcServerLib
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ClassInterface(ClassInterfaceType.None), TypeLibType(TypeLibTypeFlags.FHidden)]
    public sealed class _IControlApiEvents_SinkHelper : _IControlApiEvents
    {
        /// <summary>
        /// Invoked once for each OnStateChange callback; while null, callbacks are received but
        /// forwarded nowhere.
        /// </summary>
        public _IControlApiEvents_OnStateChangeEventHandler m_OnStateChangeDelegate;
        /// <summary>
        /// Set to 0 by the constructor and otherwise untouched in this class.
        /// </summary>
        public int m_dwCookie;

        /// <summary>
        /// Internal, so only this assembly can create sinks.
        /// </summary>
        internal _IControlApiEvents_SinkHelper()
        {
            this.m_dwCookie = 0;
            this.m_OnStateChangeDelegate = null;
        }

        /// <summary>
        /// The COM server calls this on each state change; the null check means an unsubscribed
        /// sink simply ignores the call.
        /// </summary>
        public void OnStateChange(ServerState newState, string stateInfo)
        {
            if (this.m_OnStateChangeDelegate != null)
            {
                this.m_OnStateChangeDelegate(newState, stateInfo);
            }
        }
    }

    /// <summary>
    /// The ComSourceInterfaces string is a list of interface names, each ended by a null character,
    /// with an extra null ending the list.
    /// </summary>
    [ComImport, Guid("034385B3-73C4-41AB-8455-94B89DC02035"), TypeLibType(TypeLibTypeFlags.FCanCreate), ClassInterface(ClassInterfaceType.None), ComSourceInterfaces("RdcServerLib._IControlApiEvents\0\0")]
    public class ControlApiClass : IControlApi, ControlApi, _IControlApiEvents_Event
    {
        /// <summary>
        /// InternalCall externs have no managed body; the runtime forwards each call to the COM
        /// object by the dispatch IDs shared with IControlApi, so the order of declarations here
        /// does not have to match.
        /// </summary>
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Connect();
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Disconnect();
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern string GetServerName();
        [DispId(5), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void GetServerSettings(out ServerSettings ServerSettings);
        [DispId(8), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern int GetRdpPortNumber();
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(9), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern string GetTargetAddress();
        /// <summary>
        /// Returns two values through out parameters; stateInfo is marshaled from a BSTR.
        /// </summary>
        [DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void GetState(out ServerState state, [MarshalAs(UnmanagedType.BStr)] out string stateInfo);
        [DispId(6), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void SetServerSettings([In] ServerSettings ServerSettings);
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(7), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern string GetXmppServerHostname();
        /// <summary>
        /// Adding a handler subscribes to the COM object's _IControlApiEvents source.
        /// </summary>
        public virtual extern event _IControlApiEvents_OnStateChangeEventHandler OnStateChange;
    }

    /// <summary>
    /// Through CoClass, new ControlApi() builds a ControlApiClass instance; it shares IControlApi's
    /// GUID.
    /// </summary>
    [ComImport, Guid("25255BF7-2721-4CDE-9268-74D2055B2259"), CoClass(typeof(ControlApiClass))]
    public interface ControlApi : IControlApi, _IControlApiEvents_Event
    {
    }

    [ComEventInterface(typeof(_IControlApiEvents), typeof(_IControlApiEvents_EventProvider)), TypeLibType(TypeLibTypeFlags.FHidden), ComVisible(false)]
    public interface _IControlApiEvents_Event
    {
        event _IControlApiEvents_OnStateChangeEventHandler OnStateChange;
    }

    /// <summary>
    /// As a dual interface it is called through its vtable, whose slots follow declaration order,
    /// so reordering these methods would call the wrong native functions.
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDispatchable), Guid("25255BF7-2721-4CDE-9268-74D2055B2259")]
    public interface IControlApi
    {
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        void Connect();
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        void Disconnect();
        [DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
        void GetState(out ServerState state, [MarshalAs(UnmanagedType.BStr)] out string stateInfo);
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
        string GetServerName();
        [DispId(5), MethodImpl(MethodImplOptions.InternalCall)]
        void GetServerSettings(out ServerSettings ServerSettings);
        [DispId(6), MethodImpl(MethodImplOptions.InternalCall)]
        void SetServerSettings([In] ServerSettings ServerSettings);
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(7), MethodImpl(MethodImplOptions.InternalCall)]
        string GetXmppServerHostname();
        [DispId(8), MethodImpl(MethodImplOptions.InternalCall)]
        int GetRdpPortNumber();
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(9), MethodImpl(MethodImplOptions.InternalCall)]
        string GetTargetAddress();
    }

    /// <summary>
    /// Values come from position: PROXY_NONE is 0 and PROXY_UNKNOWN is 3.
    /// </summary>
    public enum ProxyType
    {
        PROXY_NONE,
        PROXY_HTTPS,
        PROXY_SOCKS5,
        PROXY_UNKNOWN
    }

    /// <summary>
    /// Field order and 4-byte packing must match the native struct, because the marshaler copies
    /// fields in sequence; the sbyte fields are one byte wide.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=4)]
    public struct ServerSettings
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string userName;
        [MarshalAs(UnmanagedType.BStr)]
        public string password;
        public sbyte connectOnStartup;
        public sbyte acceptConnectionsFromAllContacts;
        public ProxyType proxy;
        [MarshalAs(UnmanagedType.BStr)]
        public string proxyHost;
        public int proxyPort;
        public sbyte proxyReqAuth;
        [MarshalAs(UnmanagedType.BStr)]
        public string proxyAuthUsername;
        [MarshalAs(UnmanagedType.BStr)]
        public string proxyAuthPassword;
        public int vncPort;
        public sbyte allowRdp;
    }

    /// <summary>
    /// Numbered by position, so LOGGED_IN is 3; the server sends these numbers.
    /// </summary>
    public enum ServerState
    {
        DISCONNECTED,
        CONNECTING,
        LOGGING_IN,
        LOGGED_IN
    }

    /// <summary>
    /// Dispatch-only: calls arrive through IDispatch by DispId, so only the ID 1 has to match.
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FDispatchable), Guid("CA7E58AF-A58A-42B1-9FB5-C6A84E24141F"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _IControlApiEvents
    {
        /// <summary>
        /// PreserveSig keeps the signature as written, with no HRESULT-to-exception translation.
        /// </summary>
        [DispId(1), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void OnStateChange([In] ServerState newState, [In, MarshalAs(UnmanagedType.BStr)] string stateInfo);
    }

    /// <summary>
    /// Its parameters match _IControlApiEvents.OnStateChange, so the sink can pass them straight
    /// through.
    /// </summary>
    [ComVisible(false)]
    public delegate void _IControlApiEvents_OnStateChangeEventHandler([In] ServerState newState, [In, MarshalAs(UnmanagedType.BStr)] string stateInfo);
}
