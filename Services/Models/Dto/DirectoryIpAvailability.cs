/*
 * Holds an available IP count together with the number of directories it covers.
 */
namespace Models.Dto;

public class DirectoryIpAvailability
{
    public int AvailableIpCount { get; set; }
    public int DirectoryCount { get; set; }
}
