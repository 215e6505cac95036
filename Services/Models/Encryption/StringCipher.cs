/*
 * Turns strings into passphrase-encrypted Base64 and back; DirectoryAccount uses it for its stored
 * password.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Models.Encryption;

// AES-256-CBC with a PBKDF2 key from the passphrase; Base64 of salt (16) + IV (16) + ciphertext.
public static class StringCipher
{
    /// <summary>
    /// A new random salt per call gives a new key, and Aes.Create supplies a random IV, so the same
    /// text encrypts differently each time; for example, 5 bytes of text pad to one 16-byte block,
    /// giving 48 bytes, or 64 Base64 characters.
    /// </summary>
    public static string Encrypt(string plainText, string passPhrase)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        using var aes = Aes.Create();
        aes.Key = Key(passPhrase, salt);
        return Convert.ToBase64String([.. salt, .. aes.IV, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV)]);
    }

    public static string Decrypt(string cipherText, string passPhrase = "ENCRYPTION_KEY_PLACEHOLDER")
    {
        var data = Convert.FromBase64String(cipherText);
        using var aes = Aes.Create();
        // Reads the salt back from the first 16 bytes so the same passphrase rebuilds the same
        // key; a wrong passphrase or damaged data usually makes DecryptCbc throw on bad padding.
        aes.Key = Key(passPhrase, data[..16]);
        return Encoding.UTF8.GetString(aes.DecryptCbc(data[32..], data[16..32]));
    }

    /// <summary>
    /// 10000 iterations yielding 32 bytes, the key length AES takes for its 256-bit mode.
    /// </summary>
    private static byte[] Key(string passPhrase, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(passPhrase, salt, 10000, HashAlgorithmName.SHA256, 32);
}
