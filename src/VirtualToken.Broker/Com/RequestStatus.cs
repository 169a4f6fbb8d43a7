/*
 * Lifecycle states of a queued COM signing request.
 */
namespace VirtualToken.Broker.Com;

internal enum RequestStatus
{
    Pending = 0,
    WaitingForOtp = 1,
    Signing = 2,
    Completed = 3,
    Failed = 4
}
