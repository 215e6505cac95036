/*
 * Stored directory service account with domain, OU, bucket and KMS settings; its password stays
 * encrypted in Password and is read or written as plain text through PasswordDecrypted.
 */
using Models.Encryption;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models;

public class DirectoryAccount
{
    public int Id { get; set; }
    public bool ADIntegrated { get; set; }
    public string Account { get; set; }
    public string COBucket { get; set; }
    public string DefaultOu { get; set; }
    public string DirectoryId { get; set; }
    public string Domain { get; set; }
    public bool DryRun { get; set; }
    public bool Hide { get; set; }
    public string KMSKey { get; set; }
    public string NetBios { get; set; }
    public string Password { get; set; }
    /// <summary>
    /// NotMapped keeps this computed property out of the database, so only the encrypted Password
    /// column is stored.
    /// </summary>
    [NotMapped]
    public string PasswordDecrypted
    {
        // Decrypts on every read with Decrypt's default passphrase, the same literal the setter
        // encrypts with, so the round trip matches; a null Password reads as null.
        get { return Password != null ? StringCipher.Decrypt(Password) : null; }
        // A null assignment leaves Password unchanged instead of clearing it; each set draws a new
        // random salt, so the same text gives a different Password every time.
        set { if (value != null) Password = StringCipher.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER"); }
    }
    public string SyncCookie { get; set; }
}
