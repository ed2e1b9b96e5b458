// Test-only stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only into the
// Linux test project, never into the Windows app. NOT encryption: a marker plus a reversible XOR transform,
// so that SteamAuthStorage can save and load %APPDATA%/QuataTo/steam_auth.bin under test.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private static readonly byte[] Marker = "QTDPAPI-STANDIN:"u8.ToArray();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var result = new byte[Marker.Length + 1 + userData.Length];
        Marker.CopyTo(result, 0);
        result[Marker.Length] = (byte)scope;
        Transform(userData, result.AsSpan(Marker.Length + 1), optionalEntropy, scope);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length <= Marker.Length
            || !encryptedData.AsSpan(0, Marker.Length).SequenceEqual(Marker)
            || encryptedData[Marker.Length] != (byte)scope)
            throw new CryptographicException("The data was not protected by this stand-in (or with another scope).");
        var result = new byte[encryptedData.Length - Marker.Length - 1];
        Transform(encryptedData.AsSpan(Marker.Length + 1), result, optionalEntropy, scope);
        return result;
    }

    // XOR с ключевым потоком из маркера, области и энтропии; применяется одинаково в обе стороны.
    private static void Transform(ReadOnlySpan<byte> source, Span<byte> destination, byte[]? entropy, DataProtectionScope scope)
    {
        byte[] key = [.. Marker, (byte)scope, .. entropy ?? []];
        for (int i = 0; i < source.Length; i++)
            destination[i] = (byte)(source[i] ^ key[i % key.Length] ^ (byte)i);
    }
}
