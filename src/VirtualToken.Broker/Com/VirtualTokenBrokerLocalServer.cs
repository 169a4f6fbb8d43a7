/*
 * Publishes one broker instance as an out-of-process COM server. Start initializes COM on the
 * calling thread as a single-threaded apartment and registers a class factory for the broker CLSID
 * in suspended state. It then resumes class objects, so activation requests are served only after
 * registration is complete. Every activation receives the same broker object, so all clients share
 * its request and session state. Dispose revokes the registration and uninitializes COM only if
 * Start had initialized it.
 */
using System.Runtime.InteropServices;

namespace VirtualToken.Broker.Com;

internal sealed class VirtualTokenBrokerLocalServer : IDisposable
{
    private readonly Action<string> _log;
    private readonly BrokerClassFactory _classFactory;
    /// <summary>
    /// Cookie returned by CoRegisterClassObject and needed to revoke the registration.
    /// </summary>
    private uint _registrationCookie;
    private bool _started;
    private bool _comInitialized;

    public VirtualTokenBrokerLocalServer(VirtualTokenBrokerComServer brokerInstance, Action<string> log)
    {
        _log = log;
        _classFactory = new BrokerClassFactory(brokerInstance, log);
    }

    public void Start()
    {
        if (_started)
        {
            return;
        }

        // Both S_OK and S_FALSE (already initialized on this thread) count as success and are
        // balanced by CoUninitialize in Dispose. A failing HRESULT is neither logged nor thrown,
        // and registration continues.
        var initHr = NativeMethods.CoInitializeEx(IntPtr.Zero, CoInit.ApartmentThreaded);
        if (initHr >= 0)
        {
            _comInitialized = true;
            _log($"COM initialized for local server. HRESULT=0x{initHr:X8}");
        }

        var clsid = new Guid(VirtualTokenBrokerComServer.ClassId);
        // A failing HRESULT throws here and leaves _started false, so Dispose returns without
        // revoking.
        Marshal.ThrowExceptionForHR(NativeMethods.CoRegisterClassObject(
            ref clsid,
            _classFactory,
            ClsCtx.LocalServer,
            RegCls.MultipleUse | RegCls.Suspended,
            out _registrationCookie));
        // Registering with Suspended keeps the factory hidden from clients until this call.
        Marshal.ThrowExceptionForHR(NativeMethods.CoResumeClassObjects());
        _started = true;
    }

    public void Dispose()
    {
        if (!_started)
        {
            return;
        }

        // The revoke HRESULT is ignored.
        NativeMethods.CoRevokeClassObject(_registrationCookie);
        _started = false;
        _log("COM local server registration revoked.");

        if (_comInitialized)
        {
            NativeMethods.CoUninitialize();
            _comInitialized = false;
            _log("COM uninitialized for local server.");
        }
    }

    private static class NativeMethods
    {
        [DllImport("ole32.dll")]
        public static extern int CoInitializeEx(IntPtr pvReserved, CoInit dwCoInit);

        [DllImport("ole32.dll")]
        public static extern int CoRegisterClassObject(
            ref Guid rclsid,
            [MarshalAs(UnmanagedType.Interface)] IClassFactory pUnk,
            ClsCtx dwClsContext,
            RegCls flags,
            out uint lpdwRegister);

        [DllImport("ole32.dll")]
        public static extern int CoResumeClassObjects();

        [DllImport("ole32.dll")]
        public static extern int CoRevokeClassObject(uint dwRegister);

        [DllImport("ole32.dll")]
        public static extern void CoUninitialize();
    }

    /// <summary>
    /// These values mirror the ole32 CLSCTX, COINIT and REGCLS constants; only the members used
    /// here are declared.
    /// </summary>
    [Flags]
    private enum ClsCtx : uint
    {
        LocalServer = 0x4,
    }

    private enum CoInit : uint
    {
        ApartmentThreaded = 0x2
    }

    [Flags]
    private enum RegCls : uint
    {
        MultipleUse = 0x1,
        Suspended = 0x4,
    }

    /// <summary>
    /// Declares the standard COM IClassFactory; the method order must match its vtable after
    /// IUnknown.
    /// </summary>
    [ComImport]
    [Guid("00000001-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IClassFactory
    {
        void CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);

        void LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock);
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class BrokerClassFactory : IClassFactory
    {
        private readonly VirtualTokenBrokerComServer _brokerInstance;
        private readonly Action<string> _log;

        public BrokerClassFactory(VirtualTokenBrokerComServer brokerInstance, Action<string> log)
        {
            _brokerInstance = brokerInstance;
            _log = log;
        }

        /// <summary>
        /// Rejects aggregation with a COMException that carries the HRESULT. The broker interface
        /// is handed out directly. Any other IID, such as IUnknown or IDispatch, goes through
        /// QueryInterface, which throws for an unsupported one.
        /// </summary>
        public void CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            _log($"Class factory CreateInstance requested IID={riid:B}");

            if (pUnkOuter != IntPtr.Zero)
            {
                throw new COMException("Aggregation is not supported.", unchecked((int)0x80040110));
            }

            if (riid == typeof(IVirtualTokenBroker).GUID)
            {
                _log("Class factory returning IVirtualTokenBroker directly.");
                ppvObject = Marshal.GetComInterfaceForObject(_brokerInstance, typeof(IVirtualTokenBroker));
                return;
            }

            // GetIUnknownForObject adds a reference that the finally block releases. The pointer
            // returned by QueryInterface holds its own reference for the caller.
            var unknown = Marshal.GetIUnknownForObject(_brokerInstance);
            try
            {
                _log("Class factory falling back to QueryInterface on IUnknown.");
                Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unknown, in riid, out ppvObject));
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }

        /// <summary>
        /// Lock requests are accepted and ignored; no lock count is kept.
        /// </summary>
        public void LockServer(bool fLock)
        {
        }
    }
}
