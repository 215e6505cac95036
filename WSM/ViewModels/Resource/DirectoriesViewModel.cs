/*
 * Holds the directories to list, two lists of image strings, and the MMR flag, which starts false.
 */
using Models;
using Directory = Models.Directory;

namespace WSM.ViewModels.Resource;

public class DirectoriesViewModel
{
    public bool MMR { get; set; } = false; 

    public List<Directory> Directories { get; set; }
    
    public List<string> LatencyImages { get; set; }

    public List<string> LaunchTimeImages { get; set; }
}
