/*
 * Pairs a list of hour records with a second list of the same type that holds recommendations.
 */
using System.Collections.Generic;

namespace Models;

public class AnalyserSummary
{
    public List<Hours> Hours { get; set; }
    public List<Hours> Recommendations { get; set; }
}
