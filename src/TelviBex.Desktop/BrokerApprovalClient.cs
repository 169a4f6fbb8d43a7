/*
 * Forwards approval or rejection of a pending signature to a separate broker through late-bound
 * COM calls. Each call resolves the broker's ProgID, creates a fresh COM instance and invokes a
 * method by name. The instance is released when the using block ends.
 */
using System;

namespace VirtualToken.Desktop;

internal sealed class BrokerApprovalClient
{
    private const string BrokerProgId = "VirtualToken.Broker";

    public void ApprovePendingSignature(string sessionId, string otp)
    {
        using var broker = CreateBrokerInvoker();
        // nameof ties the COM method name to this C# method, so renaming the C# method changes
        // which broker method is called.
        broker.Invoke(nameof(ApprovePendingSignature), sessionId, otp);
    }

    public void RejectPendingSignature(string sessionId)
    {
        using var broker = CreateBrokerInvoker();
        broker.Invoke(nameof(RejectPendingSignature), sessionId);
    }

    private static ComInvoker CreateBrokerInvoker()
    {
        // With throwOnError true, an unregistered ProgID throws here rather than returning null.
        var type = Type.GetTypeFromProgID(BrokerProgId, throwOnError: true)
            ?? throw new InvalidOperationException($"Unable to resolve COM ProgID '{BrokerProgId}'.");
        var instance = Activator.CreateInstance(type) ?? throw new InvalidOperationException("Unable to create Broker COM instance.");
        return new ComInvoker(type, instance);
    }

    private sealed class ComInvoker : IDisposable
    {
        private readonly Type _type;
        private readonly object _instance;

        public ComInvoker(Type type, object instance)
        {
            _type = type;
            _instance = instance;
        }

        public object? Invoke(string methodName, params object[] args)
        {
            return _type.InvokeMember(methodName, System.Reflection.BindingFlags.InvokeMethod, binder: null, target: _instance, args: args);
        }

        public void Dispose()
        {
            // Only a runtime callable wrapper has a COM reference count to release; other objects
            // are left to the garbage collector.
            if (System.Runtime.InteropServices.Marshal.IsComObject(_instance))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(_instance);
            }
        }
    }
}
