/*
 * One connection event with its time and a type string.
 */
using System;

namespace Models.Dto;

public class CWConnectionEvent
{
    public DateTime EventTime { get; set; }
    public string EventType { get; set; }
}
