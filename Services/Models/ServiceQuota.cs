/*
 * For each account and region, holds total and free counts for standard, graphics, graphics pro
 * and standby workspaces; the graphics pro free field is named GraphicsWsProFree.
 */
namespace Models;

public class ServiceQuota
{
    public int Id { get; set; }
    public string Account { get; set; }
    public string Region { get; set; }
    public int StandardWs { get; set; }
    public int StandardWsFree { get; set; }
    public int GraphicsWs { get; set; }
    public int GraphicsWsFree { get; set; }
    public int GraphicsProWs { get; set; }
    public int GraphicsWsProFree { get; set; }
    public int StandbyWs { get; set; }
    public int StandbyWsFree { get; set; }
}
