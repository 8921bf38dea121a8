// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into the tests
// only: AES with a key taken from the current user's name, so the stored bytes are not the plain
// text and only Unprotect, for the same user, gives it back.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser
}

public static class ProtectedData
{
    private const int IvLength = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        using var aes = CreateAes(optionalEntropy);
        return aes.IV.Concat(aes.EncryptCbc(userData, aes.IV)).ToArray();
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        using var aes = CreateAes(optionalEntropy);
        return aes.DecryptCbc(encryptedData.AsSpan(IvLength), encryptedData.AsSpan(0, IvLength));
    }

    private static Aes CreateAes(byte[]? optionalEntropy)
    {
        var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName).Concat(optionalEntropy ?? Array.Empty<byte>()).ToArray());
        return aes;
    }
}
