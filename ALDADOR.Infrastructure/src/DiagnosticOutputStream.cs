namespace ALDADOR.Infrastructure;

public sealed class DiagnosticUploadRejectedException(string code) : Exception($"Diagnosepaket abgelehnt ({code}).")
{
    /// <summary>
    /// One of the failure codes RemoteDiagnosticsClient.FailAsync accepts.
    /// </summary>
    public string Code { get; } = code;
}

public sealed class DiagnosticPackageTooLargeException() : Exception("Diagnosepaket ist zu groß.");

/// <summary>
/// The uncompressed size shared by all entries of one export.
/// </summary>
public sealed class DiagnosticWriteBudget(long bytes)
{
    private long remaining = bytes;
    public void Take(long count) { if (Interlocked.Add(ref remaining, -count) < 0) throw new DiagnosticPackageTooLargeException(); }
}

/// <summary>
/// Write-only pass-through that checks the token before every write and throws
/// DiagnosticPackageTooLargeException past maximumBytes or once the shared budget runs out.
/// Disposing it disposes the inner stream.
/// </summary>
public sealed class DiagnosticOutputStream(Stream inner, long? maximumBytes, CancellationToken ct, DiagnosticWriteBudget? budget = null) : Stream
{
    private long written;
    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => written; set => throw new NotSupportedException(); }
    public override void Write(byte[] buffer, int offset, int count)
    {
        ct.ThrowIfCancellationRequested();
        written += count;
        if (written > maximumBytes) throw new DiagnosticPackageTooLargeException();
        budget?.Take(count);
        inner.Write(buffer, offset, count);
    }
    public override void Flush() => inner.Flush();
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }
}
