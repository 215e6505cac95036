/*
 * Holds hourly and per-user prices for one instance type in one region.
 */
namespace Models;

public class WorkspacesWebInstancePrice
{
    public int Id { get; set; }
    public string InstanceType { get; set; }
    public decimal PriceHour { get; set; }
    public decimal PriceUser { get; set; }
    public string Region { get; set; }
}
