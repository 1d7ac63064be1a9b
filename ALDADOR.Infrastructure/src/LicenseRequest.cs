/*
 * Immutable record holding a license key, identifiers, PC name, app version and a nonce.
 */
namespace ALDADOR.Infrastructure;

public sealed record LicenseRequest(string licenseKey, string installationId, string brirarixSerial, string pcName, string appVersion, string nonce);
