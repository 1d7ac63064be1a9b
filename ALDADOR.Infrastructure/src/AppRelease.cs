/*
 * A release's version, download Uri, size and SHA-256 digest text.
 */
namespace ALDADOR.Infrastructure;

public sealed record AppRelease(string Version, Uri Download, long Size, string Sha256);
