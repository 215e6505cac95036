/*
 * One timestamped sample of memory and processor figures, as integers, for a user's computer.
 */
using System;

namespace Models.Dto;

public class UserInfo24Dto
{
    public string ComputerName { get; set; }
    public int Memory { get; set; }
    public int Processor { get; set; }
    public DateTime Timestamp { get; set; }
    public string UserName { get; set; }
}
