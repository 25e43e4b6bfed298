/*
 * Encrypts and decrypts strings with Triple DES, using key and IV bytes loaded from string
 * resources. InitializeKey and InitializeIv read a resource string, turn each char into one byte
 * and pass the bytes to TripleDesCipher, which keeps them in static delegates shared by all
 * callers. Both must run before Encrypt or Decrypt, which otherwise throw
 * InvalidOperationException. Encrypt goes UTF-8, Triple DES, then Base64, and Decrypt reverses
 * that order.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

internal static class KeyMaterialSetup
{
    internal static void InitializeKey()
    {
        string keyText = StringResources.GetString(38168);
        // Casting each char to byte keeps only its low eight bits, and the resulting length must
        // be a legal Triple DES key size or CreateEncryptor will throw.
        TripleDesCipher.SetKey(keyText.Select(c => (byte)c).ToArray());
    }
    internal static void InitializeIv()
    {
        string ivText = StringResources.GetString(38385);
        TripleDesCipher.SetIv(ivText.Select(c => (byte)c).ToArray());
    }
}
internal static class TripleDesCipher
{
    private static Func<byte[]> _getKey;
    private static Func<byte[]> _getIv;
    internal static void SetKey(byte[] key)
    {
        _getKey = () => key;
    }
    internal static void SetIv(byte[] iv)
    {
        _getIv = () => iv;
    }
    internal static string Encrypt(string text)
    {
        EnsureInitialized();
        using (TripleDES tripleDes = TripleDES.Create())
        using (ICryptoTransform encryptor = tripleDes.CreateEncryptor(_getKey(), _getIv()))
        {
            byte[] plainBytes = Encoding.UTF8.GetBytes(text);
            // With the default CBC mode and PKCS7 padding, a 5-byte input is padded to one 8-byte
            // block, which Base64 turns into 12 characters.
            byte[] encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
            return Convert.ToBase64String(encryptedBytes);
        }
    }
    internal static string Decrypt(string text)
    {
        EnsureInitialized();
        using (TripleDES tripleDes = TripleDES.Create())
        using (ICryptoTransform decryptor = tripleDes.CreateDecryptor(_getKey(), _getIv()))
        {
            byte[] encryptedBytes = Convert.FromBase64String(text);
            // Text that is not valid Base64 throws FormatException before decryption, while a
            // wrong key or damaged data usually fails during padding removal with a
            // CryptographicException.
            byte[] plainBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
            return Encoding.UTF8.GetString(plainBytes);
        }
    }
    private static void EnsureInitialized()
    {
        if (_getKey == null || _getIv == null)
            throw new InvalidOperationException(StringResources.GetString(38184));
    }
}
