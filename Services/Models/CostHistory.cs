/*
 * Report result holding a message, a list of metric names and a list of year views.
 */
using System.Collections.Generic;

namespace Models;

public class CostHistory
{
    public string Message { get; set; }
    public List<string> Metrics { get; set; }
    public List<YearView> YearView { get; set; }
}
