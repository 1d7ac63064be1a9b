/*
 * Immutable record grouping payment history entries, log text and a count of unreadable files.
 */
using ALDADOR.Core;

namespace ALDADOR.Infrastructure;

public sealed record DiagnosticsSnapshot(IReadOnlyList<PaymentHistoryEntry> Payments, string Logs, int UnreadableFiles);
