/*
 * Flat record joining a workspace to its bundle, image, directory, account and region, all as
 * plain strings.
 */
namespace Models;

public class BundleImage
{
    public string Account { get; set; }
    public string Bundle { get; set; }
    public string Directory { get; set; }
    public string Image { get; set; }
    public string Region { get; set; }
    public string WorkSpace { get; set; }
}
