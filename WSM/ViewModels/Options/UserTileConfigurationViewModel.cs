/*
 * Carries an optional user tile configuration to and from an options view.
 */
using Models;

namespace WSM.ViewModels.Options;

public class UserTileConfigurationViewModel
{
    public UserTileConfiguration? TileConfiguration { get; set; }
}
