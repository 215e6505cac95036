/*
 * Pairs a URL with the number of visits counted for it.
 */
namespace Models;

public class UrlVisitCount
{
    public int Count { get; set; }
    public string Url { get; set; }
}
