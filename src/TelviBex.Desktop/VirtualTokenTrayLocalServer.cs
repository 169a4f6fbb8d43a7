/*
 * Hosts the tray COM object as a local server. Start initializes a single-threaded COM apartment
 * on the calling thread, registers a class factory for the tray CLSID, then lets activation
 * requests through. Every activation the factory answers refers to the single tray instance given
 * to the constructor, so all clients share it. Dispose revokes the registration and balances the
 * COM initialization, and the started flag makes repeated Start or Dispose calls do nothing.
 */
using System.Runtime.InteropServices;

namespace VirtualToken.Desktop;

internal sealed class VirtualTokenTrayLocalServer : IDisposable
{
    private readonly Action<string> _log;
    private readonly TrayClassFactory _classFactory;
    /// <summary>
    /// Cookie returned by CoRegisterClassObject, the only handle Dispose needs to revoke the
    /// registration.
    /// </summary>
    private uint _registrationCookie;
    private bool _started;
    private bool _comInitialized;

    public VirtualTokenTrayLocalServer(VirtualTokenTrayComServer trayInstance, Action<string> log)
    {
        _log = log;
        _classFactory = new TrayClassFactory(trayInstance, log);
    }

    public void Start()
    {
        if (_started)
        {
            _log("Tray COM local server host start skipped because it is already running.");
            return;
        }

        _log("Initializing COM apartment for tray local server.");
        int initResult = NativeMethods.CoInitializeEx(IntPtr.Zero, CoInit.ApartmentThreaded);
        // Both success and an already initialized apartment of the same mode return non-negative
        // results and need a matching CoUninitialize, so either sets the flag. A negative HRESULT,
        // such as a different threading mode already set on this thread, is thrown.
        if (initResult >= 0)
        {
            _comInitialized = true;
            _log($"COM initialized for tray local server. HRESULT=0x{initResult:X8}");
        }
        else
        {
            Marshal.ThrowExceptionForHR(initResult);
        }

        Guid classId = new(VirtualTokenTrayComServer.ClassId);
        _log($"Registering tray COM class object for CLSID {classId:B}.");
        // Registering suspended and then calling CoResumeClassObjects keeps clients from reaching
        // the factory until registration is finished. MultipleUse lets the one registered factory
        // serve any number of activations.
        Marshal.ThrowExceptionForHR(
            NativeMethods.CoRegisterClassObject(ref classId, _classFactory, ClsCtx.LocalServer, RegCls.MultipleUse | RegCls.Suspended, out _registrationCookie));
        _log($"Tray COM class object registered. Cookie={_registrationCookie}.");

        _log("Resuming tray COM class objects.");
        Marshal.ThrowExceptionForHR(NativeMethods.CoResumeClassObjects());

        _started = true;
        _log("Tray COM local server host started.");
    }

    public void Dispose()
    {
        if (!_started)
        {
            return;
        }

        NativeMethods.CoRevokeClassObject(_registrationCookie);
        _started = false;
        _log("Tray COM local server registration revoked.");

        // Uninitialization comes after revocation, so the class object is removed while COM is
        // still initialized on this thread.
        if (_comInitialized)
        {
            NativeMethods.CoUninitialize();
            _comInitialized = false;
            _log("Tray COM uninitialized.");
        }
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class TrayClassFactory : IClassFactory
    {
        private readonly VirtualTokenTrayComServer _trayInstance;
        private readonly Action<string> _log;

        public TrayClassFactory(VirtualTokenTrayComServer trayInstance, Action<string> log)
        {
            _trayInstance = trayInstance;
            _log = log;
        }

        public void CreateInstance(nint pUnkOuter, ref Guid riid, out nint ppvObject)
        {
            _log($"Tray class factory CreateInstance requested IID={riid:B}");
            // Aggregation is refused with a COM error HRESULT, which interop hands back to the
            // caller as that HRESULT.
            if (pUnkOuter != IntPtr.Zero)
            {
                throw new COMException("Aggregation is not supported.", unchecked((int)0x80040110));
            }

            if (riid == typeof(IVirtualTokenTray).GUID)
            {
                ppvObject = Marshal.GetComInterfaceForObject(_trayInstance, typeof(IVirtualTokenTray));
                return;
            }

            // Other interface IDs go through QueryInterface on the object's IUnknown. The
            // temporary IUnknown reference is released in finally, while the reference placed in
            // ppvObject belongs to the caller, and an unsupported IID makes QueryInterface fail
            // and throw.
            nint unk = Marshal.GetIUnknownForObject(_trayInstance);
            try
            {
                Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unk, in riid, out ppvObject));
            }
            finally
            {
                Marshal.Release(unk);
            }
        }

        public void LockServer(bool fLock)
        {
        }
    }

    /// <summary>
    /// These values mirror the matching Windows COM constants and must keep those exact numbers
    /// when passed to ole32.
    /// </summary>
    [Flags]
    private enum ClsCtx : uint
    {
        LocalServer = 0x4
    }

    [Flags]
    private enum RegCls : uint
    {
        MultipleUse = 1,
        Suspended = 4
    }

    private enum CoInit : uint
    {
        ApartmentThreaded = 0x2
    }

    [ComImport]
    [Guid("00000001-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IClassFactory
    {
        void CreateInstance(
            nint pUnkOuter,
            ref Guid riid,
            out nint ppvObject);

        void LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock);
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
}
