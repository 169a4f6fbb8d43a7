/*
 * Exposes the tray notification entry points as a COM class with a fixed CLSID and ProgIDs,
 * forwarding each call to the tray host it was built with. Signature requests arrive as JSON and
 * are first deserialized into a SignatureApprovalRequest; the other two calls pass their strings
 * straight through.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using VirtualToken.Contracts;

namespace VirtualToken.Desktop;

[ComVisible(true)]
[Guid(ClassId)]
[ProgId(ProgId)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class VirtualTokenTrayComServer : IVirtualTokenTray
{
    public const string ClassId = "E3EFA05A-DAFD-48F4-B7C3-AEFA1EC04A5B";
    public const string ProgId = "VirtualToken.Tray";
    public const string VersionedProgId = "VirtualToken.Tray.1";

    private readonly ITrayNotificationHost _trayHost;

    internal VirtualTokenTrayComServer(ITrayNotificationHost trayHost, Action<string> log)
    {
        _trayHost = trayHost;
    }

    public void NotifySignatureRequested(string requestJson)
    {
        // A JSON null deserializes to null and is turned into an exception; malformed JSON throws
        // from the serializer itself.
        SignatureApprovalRequest request = JsonSerializer.Deserialize<SignatureApprovalRequest>(requestJson, JsonDefaults.Options)
            ?? throw new InvalidOperationException("Unable to deserialize signature approval request.");

        _trayHost.NotifySignatureRequested(request);
    }

    public void NotifySigningFailure(string sessionId, string message)
    {
        _trayHost.NotifySigningFailure(sessionId, message);
    }

    public void NotifySigningSucceeded(string sessionId)
    {
        _trayHost.NotifySigningSucceeded(sessionId);
    }
}
