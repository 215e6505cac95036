/*
 * Summary of one user's workspace: ids, registration code, state, a secondary flag, and nullable
 * created, last activity and termination dates.
 */
using System;

namespace Models.Dto;

public class UserInfoDto
{
    public string ComputerName { get; set; }
    public DateTime? CreatedDate { get; set; }
    public DateTime? LastActivity { get; set; }
    public string RegistrationCode { get; set; }
    public bool SecondaryWorkSpace { get; set; }
    public string State { get; set; }
    public DateTime? TerminationDate { get; set; }
    public string UserName { get; set; }
    public string WorkSpaceId { get; set; }
}
