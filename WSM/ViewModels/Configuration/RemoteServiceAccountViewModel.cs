namespace WSM.ViewModels.Configuration;

/// <summary>
/// Holds remote access settings: two switches, an MSRA string, and a user name and password.
/// </summary>
public class RemoteServiceAccountViewModel
{
    public bool DameWare { get; set; }
    public string MSRA { get; set; }
    public bool Rdp { get; set; }
    public string RemotePassword { get; set; }
    public string RemoteUser { get; set; }
}
