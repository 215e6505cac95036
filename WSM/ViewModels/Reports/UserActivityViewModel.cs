/*
 * Carries search text, an optional selected username and an optional list of usernames.
 */
namespace WSM.ViewModels.Reports;

public class UserActivityViewModel
{
    public string Search { get; set; }
    public string? Username { get; set; }
    public List<string>? Usernames { get; set; }
}
