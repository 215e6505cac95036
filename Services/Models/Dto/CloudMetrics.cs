/*
 * Five integer counts by status: available, disconnected, stopped, unhealthy and connected.
 */
namespace Models.Dto;

public class CloudMetrics
{
    public int Available { get; set; }
    public int Disconnect { get; set; }
    public int Stopped { get; set; }
    public int Unhealthy { get; set; }
    public int UserConnected { get; set; }
}
