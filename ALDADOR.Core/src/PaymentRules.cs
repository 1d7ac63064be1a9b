/*
 * Turns a stored payment record and a device snapshot into a payment state. It also holds small
 * decisions built on that state: whether a record can be archived, whether screen actions may run,
 * the confirmation outcome, and whether an exception leaves the device result unknown. Classify
 * first rejects inconsistent snapshots, then branches on the sign of the amount and the device's
 * state letter.
 */
using System;

namespace ALDADOR.Core;

public static class PaymentRules
{
    public static PaymentState Classify(PaymentRecord record, DeviceSnapshot snapshot)
    {
        // A snapshot must belong to this operation, report Total equal to the absolute amount (for
        // example -500 needs Total 500), and keep TotalIn non-negative and TotalOut non-positive;
        // long.MinValue is excluded because Math.Abs of it throws.
        if (record.AmountCents == 0 || record.AmountCents == long.MinValue ||
            snapshot.OperationId != record.OperationId ||
            snapshot.Total != Math.Abs(record.AmountCents) ||
            snapshot.TotalIn < 0 || snapshot.TotalOut > 0 || snapshot.TotalOut == long.MinValue ||
            snapshot.ChangeUnavailable < 0)
            return PaymentState.NeedsAttention;
        if (snapshot.WithError) return PaymentState.NeedsAttention;

        // A negative amount is a refund, so nothing may be taken in. Once finished, amount -500
        // with TotalOut -500 is Paid, TotalOut 0 is Cancelled, and any other value needs
        // attention.
        if (record.AmountCents < 0)
        {
            if (snapshot.TotalIn != 0) return PaymentState.NeedsAttention;

            if (snapshot.State == "I") return PaymentState.AwaitingAcknowledge;
            if (snapshot.State == "Q") return PaymentState.Queued;
            if (snapshot.State == "E") return PaymentState.Dispensing;
            if (snapshot.State != "F" || snapshot.ChangeUnavailable != 0) return PaymentState.NeedsAttention;

            if (snapshot.TotalOut == record.AmountCents) return PaymentState.Paid;
            if (snapshot.TotalOut != 0) return PaymentState.NeedsAttention;
            return PaymentState.Cancelled;
        }

        if (snapshot.State == "I") return PaymentState.AwaitingAcknowledge;
        if (snapshot.State == "Q") return PaymentState.Queued;

        // While executing, a payment without a cancel intent is still accepting cash until the
        // full amount is in; after that, a cancel intent outranks dispensing.
        if (snapshot.State == "E")
        {
            if (!record.CancelIntent && snapshot.TotalIn < record.AmountCents)
                return PaymentState.AcceptingCash;

            return record.CancelIntent ? PaymentState.CancelRequested : PaymentState.Dispensing;
        }
        if (snapshot.State != "F" || snapshot.ChangeUnavailable != 0)
            return PaymentState.NeedsAttention;

        // TotalIn plus the non-positive TotalOut is the net amount kept, and checked makes an
        // overflow throw. A net of zero counts as Cancelled whether or not a cancel was intended.
        long handled = checked(snapshot.TotalIn + snapshot.TotalOut);
        if (handled == 0) return PaymentState.Cancelled;

        // Here handled is already nonzero, so a cancel intent yields NeedsAttention.
        if (record.CancelIntent)
            return handled == 0 ? PaymentState.Cancelled : PaymentState.NeedsAttention;

        // With amount 1000, TotalIn 2000 and TotalOut -1000, handled is 1000 and the payment is
        // Paid; TotalOut -900 leaves 1100 and needs attention.
        return snapshot.TotalIn >= record.AmountCents && handled == record.AmountCents
            ? PaymentState.Paid
            : PaymentState.NeedsAttention;
    }

    /// <summary>
    /// Failed records can always be archived; Cancelled or Completed ones only when Imported is
    /// set.
    /// </summary>
    public static bool CanArchive(PaymentRecord r) =>
        r.State == PaymentState.Failed ||
        (r.Imported && r.State is PaymentState.Cancelled or PaymentState.Completed);

    public static bool PosActionsAllowed(bool cancelled) => !cancelled;

    /// <summary>
    /// True once the device finished the operation, or while executing has taken the whole amount
    /// (a refund, with a negative amount, dispenses from the start).
    /// </summary>
    public static bool DispenseStarted(DeviceSnapshot s, long amountCents) =>
        s.State == "F" || (s.State == "E" && (amountCents < 0 || s.TotalIn >= amountCents));

    /// <summary>
    /// Only Paid is confirmed; every other state goes to an operator.
    /// </summary>
    public static ALDADOR.Core.Confirmation Confirmation(PaymentState state) =>
        state == PaymentState.Paid ? ALDADOR.Core.Confirmation.Confirmed : ALDADOR.Core.Confirmation.NeedsOperator;

    /// <summary>
    /// A device refusal (a BriraRixException with a code) and the program's own
    /// InvalidOperationException are certain; a timeout, an unreachable device, an unreadable
    /// answer or any other exception leaves the device outcome unknown.
    /// </summary>
    public static bool ResultIsAmbiguous(Exception ex) =>
        ex is BriraRixException { Code: null } || ex is not (BriraRixException or InvalidOperationException);
}

public enum Confirmation { Confirmed, NeedsOperator }
