/*
 * Carries a list of images and one optional selected image.
 */
using Models;

namespace WSM.ViewModels.Resource;

public class ImagesViewModel
{
    public List<Image> Images { get; set; }
    public Image? Image { get; set; }
}
