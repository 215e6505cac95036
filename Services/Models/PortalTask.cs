/*
 * Records one portal job for a user: who started it, the user's name, contact and organisation
 * details, the directory, bundle and running mode, and flags for stages reached, such as
 * UserCreated, WorkSpaceCreated and EmailSent.
 */
using System;

namespace Models;

public class PortalTask
{
    public int Id { get; set; }
    public string Account { get; set; }
    public DateTime? ActionDateTime { get; set; }
    public string BundleId { get; set; }
    public string Company { get; set; }
    public bool Completed { get; set; }
    public bool CopyUser { get; set; }
    public string CreateOU { get; set; }
    public bool CreateUser { get; set; }
    public bool CreateWorkpace { get; set; }
    public bool DeleteComputerObject { get; set; }
    public string Department { get; set; }
    public string DirectoryId { get; set; }
    public string Email { get; set; }
    public bool EmailSent { get; set; }
    public bool EncryptRoot { get; set; }
    public bool EncryptUser { get; set; }
    public string FirstName { get; set; }
    public string Initiator { get; set; }
    public string InitiatorEmail { get; set; }
    public string JobTitle { get; set; }
    public string Password { get; set; }
    public string RunningMode { get; set; }
    /// <summary>
    /// Holds the job's numeric stage; the WorkspaceStep enum names the values used by the
    /// termination jobs.
    /// </summary>
    public int Step { get; set; }
    public string Surname { get; set; }
    public DateTime UpdateTime { get; set; }
    public bool UserCreated { get; set; }
    public string UserName { get; set; }
    public string UserToCopy { get; set; }
    public bool WorkSpaceCreated { get; set; }
    public int? WorkSpaceDirectoryId { get; set; }
    public string message { get; set; }
    public string originalcomputername { get; set; }
    public string workspaceid { get; set; }
}
