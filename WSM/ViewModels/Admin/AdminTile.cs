/*
 * Holds what one admin tile shows. TileType chooses between an icon tile and a numeric tile with
 * progress.
 */
namespace WSM.ViewModels.Admin;

public class AdminTile
{
    public string Description { get; set; }
    public string IconClass { get; set; }
    public double Percent { get; set; }
    public string TextClass { get; set; }
    public AdminTileType TileType { get; set; }
    public string Url { get; set; }
    public string Value { get; set; }
}
