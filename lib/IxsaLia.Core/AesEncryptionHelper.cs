// The maker's IxsaLia.Core library, not served: only the members that the add-in and its libraries call.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IxsaLia.Core.Helpers;

public static class AesEncryptionHelper
{
    public static string Encrypt(string text, string key, string iv)
    {
        using Aes aes = Create(key, iv);
        using ICryptoTransform encryptor = aes.CreateEncryptor();
        byte[] plain = Encoding.UTF8.GetBytes(text);
        return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
    }

    public static string Decrypt(string encryptedText, string key, string iv)
    {
        using Aes aes = Create(key, iv);
        using ICryptoTransform decryptor = aes.CreateDecryptor();
        byte[] cipher = Convert.FromBase64String(encryptedText);
        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
    }

    // The key and the initialisation vector are given as strings: their SHA-256 hashes give the 256-bit key and the 128-bit IV.
    private static Aes Create(string key, string iv)
    {
        using SHA256 sha = SHA256.Create();
        Aes aes = Aes.Create();
        aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
        byte[] ivHash = sha.ComputeHash(Encoding.UTF8.GetBytes(iv));
        Array.Resize(ref ivHash, 16);
        aes.IV = ivHash;
        return aes;
    }
}
