/*
 * Wrappers for a finite-float check, buffer zeroing the JIT will not optimise away, and an
 * overwriting file move.
 */
using System.Security.Cryptography;

namespace ALDADOR.Core;

public static class Compatibility
{
    public static bool IsFinite(float value) => float.IsFinite(value);

    public static void ZeroMemory(byte[] buffer) => CryptographicOperations.ZeroMemory(buffer);

    public static void MoveFile(string from, string to, bool overwrite) => File.Move(from, to, overwrite);
}
