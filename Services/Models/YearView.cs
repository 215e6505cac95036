/*
 * Holds a cost for one month of a year, with a date and an Order value.
 */
using System;

namespace Models;

public class YearView
{
    public decimal Cost { get; set; }
    public DateTime Date { get; set; }
    public int Month { get; set; }
    public int Order { get; set; }
    public int Year { get; set; }
}
