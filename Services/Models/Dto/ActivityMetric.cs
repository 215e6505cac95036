/*
 * One activity with its start time, its type and a duration that may be null.
 */
using System;

namespace Models.Dto;

public class ActivityMetric
{
    public DateTime ActivityStart { get; set; }
    public string ActivityType { get; set; }
    public TimeSpan? Duration { get; set; }
}
