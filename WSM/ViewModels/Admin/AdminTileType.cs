/*
 * Lists the kinds of admin tile, as read from AdminTile.TileType.
 */
namespace WSM.ViewModels.Admin;

public enum AdminTileType
{
    IconTile,
    NumericWProgress
}
