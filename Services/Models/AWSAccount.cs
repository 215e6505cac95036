/*
 * Describes one AWS account as boolean switches and text settings, with its password kept only in
 * encrypted form in the Password column.
 */
using Models.Encryption;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models;

public class AWSAccount
{
    public int Id { get; set; }
    public bool ADIntegrated { get; set; }
    public string Account { get; set; }
    public string AccountId { get; set; }
    public string AliasName { get; set; }
    public bool AppStream { get; set; }
    public string AppStreamBucket { get; set; }
    public string AppStreamGrpContext { get; set; }
    public string AppStreamSettings { get; set; }
    public string CostBucket { get; set; }
    public bool CostOptimizer { get; set; }
    public string DefaultRegion { get; set; }
    public bool DryRun { get; set; }
    public string LogGroup { get; set; }
    public bool MasterAccount { get; set; }
    public string Password { get; set; }
    [NotMapped]
    public string PasswordDecrypted
    {
        // Reads decrypt the stored value, or return null when none is stored; being NotMapped,
        // only the encrypted Password is persisted.
        get { return Password != null ? StringCipher.Decrypt(Password) : null; }
        // Assigning null is ignored, which leaves any stored password unchanged.
        set { if (value != null) Password = StringCipher.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER"); }
    }
    public string RoleToAssum { get; set; }
    public bool WorkSpaces { get; set; }
}
