/*
 * Positional record for one payment history row, with the amount in integer cents.
 */
namespace ALDADOR.Infrastructure;

public sealed record PaymentHistoryEntry(
  string LocalId,
  DateTimeOffset CreatedAt,
  long AmountCents,
  string Status,
  string? Mode,
  string? OperationId,
  string? Message,
  float? OcrConfidence);
