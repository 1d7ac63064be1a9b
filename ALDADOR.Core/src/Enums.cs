/*
 * Enumerations for a payment's lifecycle states, the side of the screen a payment window uses, and
 * kinds of on-screen action.
 */
namespace ALDADOR.Core;

public enum PaymentState
{
    Starting,
    AwaitingAcknowledge,
    Queued,
    AcceptingCash,
    Dispensing,
    CancelRequested,
    OutcomeUnknown,
    NeedsAttention,
    Paid,
    Cancelled,
    Failed,
    ActionsRunning,
    ActionsUncertain,
    Completed
}

public enum PaymentWindowPosition { Left, Center, Right }

public enum ActionKind { Click, DoubleClick, Delay }
