/*
 * Holds one chart widget's size, title, view, start, period, stacking and live-data flags, with
 * its metrics as rows of strings.
 */
using System.Collections.Generic;

namespace Models;

public class LatencyWidget
{
    public int height { get; set; }
    public bool liveData { get; set; }
    public List<List<string>> metrics { get; set; }
    public int period { get; set; }
    public bool stacked { get; set; }
    public string start { get; set; }
    public string title { get; set; }
    public string view { get; set; }
    public int width { get; set; }
}
