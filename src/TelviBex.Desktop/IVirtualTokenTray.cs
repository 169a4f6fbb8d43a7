/*
 * Mirrors the three tray callbacks as a COM-visible dual interface, so both vtable and late-bound
 * callers can reach them; strings cross as BSTRs, and the signature request arrives as JSON text
 * rather than a typed object.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using VirtualToken.Contracts;

namespace VirtualToken.Desktop;

[ComVisible(true)]
[Guid("C1D2205F-93BC-484F-950D-15460F12F0C4")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IVirtualTokenTray
{
    /// <summary>
    /// Fixed dispatch ids let late-bound callers invoke each member by number.
    /// </summary>
    [DispId(1)]
    void NotifySignatureRequested([MarshalAs(UnmanagedType.BStr)] string requestJson);

    [DispId(2)]
    void NotifySigningFailure(
        [MarshalAs(UnmanagedType.BStr)] string sessionId,
        [MarshalAs(UnmanagedType.BStr)] string message);

    [DispId(3)]
    void NotifySigningSucceeded([MarshalAs(UnmanagedType.BStr)] string sessionId);
}
