/*
 * Logs a timestamped exceeded flag and a jitter value for one account and region.
 */
using System;

namespace Models;

public class RateExceededLog
{
    public int Id { get; set; }
    public string Accountid { get; set; }
    public int DynamicJitter { get; set; }
    public bool Exceeded { get; set; }
    public string Regionid { get; set; }
    public DateTime TimeStamp { get; set; }
}
