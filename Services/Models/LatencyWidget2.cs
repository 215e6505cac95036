/*
 * Has the same shape as LatencyWidget and adds an end value; each metrics row is a list of
 * objects, so one row can mix strings with other values.
 */
using System.Collections.Generic;

namespace Models;

public class LatencyWidget2
{
    public string end { get; set; }
    public int height { get; set; }
    public bool liveData { get; set; }
    public List<List<object>> metrics { get; set; }
    public int period { get; set; }
    public bool stacked { get; set; }
    public string start { get; set; }
    public string title { get; set; }
    public string view { get; set; }
    public int width { get; set; }
}
