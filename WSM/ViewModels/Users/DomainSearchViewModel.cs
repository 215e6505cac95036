/*
 * Holds a user search within a chosen forest and domain, the domain list, and the directory users
 * found.
 */
using Models.AD;

namespace WSM.ViewModels.Users;

public class DomainSearchViewModel
{
    public string Domain { get; set; }
    public List<string> Domains { get; set; }
    public string Forest { get; set; }
    public string Search { get; set; }
    public List<ActiveDirectoryUser> Users { get; set; }
}
